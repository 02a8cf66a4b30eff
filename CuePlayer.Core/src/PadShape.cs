/*
 * Plays one pad's region of length seconds from start, multiplying each sample frame by the level
 * and by any fade gain, and repeats the region when looping. Frames read are counted in done
 * against total. At the end of each looped pass the stream is rewound to start, and the fade-in
 * applies only to the first pass. Fade-out is dropped when looping, so repeats join without a dip.
 */
using NAudio.Wave;

namespace CuePlayer.Core;

/// <summary>
/// 효과음 하나를 그어진 만큼만 재생한다 — 필요하면 반복하고, 앞·뒤를 자연스럽게 잇는다.
/// 레벨도 샘플마다 같은 자리에서 곱한다.
/// </summary>
internal sealed class PadShape : ISampleProvider
{
    private ISampleProvider source;
    private WaveStream stream;
    private double start, length;
    private PadEdit edit;
    private float level;
    private readonly long total;
    private readonly (double In, double Out) fades;
    private long done;
    private bool firstPass;

    public PadShape(ISampleProvider source, WaveStream stream, double start, double length, PadEdit edit, float gain)
    {
        this.source = source;
        this.stream = stream;
        this.start = start;
        this.length = length;
        this.edit = edit;
        this.level = gain;
        // total is counted in frames and is at least 1. For example, 2.5 s at 44100 Hz gives
        // 110250 frames.
        total = Math.Max(1, (long)(this.length * this.source.WaveFormat.SampleRate));
        fades = EditValues.FitFades(this.edit.FadeIn, this.edit.Loop ? 0 : this.edit.FadeOut, this.length);
        firstPass = true;
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int ch = WaveFormat.Channels, rate = WaveFormat.SampleRate;
        int filled = 0;
        while (filled < count)
        {
            if (done >= total)
            {
                if (!edit.Loop) break;
                stream.CurrentTime = TimeSpan.FromSeconds(start);
                done = 0;
                firstPass = false;
            }
            // count is in samples, so the frames left are multiplied by channels so a read never
            // passes the region's end.
            int wanted = (int)Math.Min(count - filled, (total - done) * ch);
            int got = source.Read(buffer, offset + filled, wanted);
            if (got <= 0)
            {
                // When the source runs out early, non-looping playback stops. An empty pass also
                // stops, so the loop never spins; otherwise the pass ends and rewinds.
                if (!edit.Loop || done == 0) break;
                done = total;
                continue;
            }
            for (int i = 0; i < got; i += ch)
            {
                double t = (double)(done + i / ch) / rate;
                float gain = level;
                if (firstPass && fades.In > 0 && t < fades.In) gain *= (float)(t / fades.In);
                // The fade-out ramps from the full level at length minus Out down to zero at
                // length.
                if (fades.Out > 0 && t > length - fades.Out) gain *= (float)Math.Max(0, (length - t) / fades.Out);
                for (int c = 0; c < ch && i + c < got; c++) buffer[offset + filled + i + c] *= gain;
            }
            filled += got;
            done += got / ch;
        }
        return filled;
    }
}
