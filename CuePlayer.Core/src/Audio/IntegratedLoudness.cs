/*
 * Measures integrated loudness in LUFS. Each channel is K-weighted sample by sample, squared,
 * scaled by its channel weight and summed. The sum is banked once per 100 ms step. Result joins
 * four consecutive steps into 400 ms blocks, applies the −70 LUFS absolute gate, then a relative
 * gate 10 LU below the mean of the surviving blocks. Measure runs the whole process on one buffer.
 */
namespace CuePlayer.Core.Audio;

/// <summary>
/// BS.1770-4 통합 라우드니스 (LUFS) — K-가중 필터 + 400 ms/75 % 겹침 블록 게이팅.
/// </summary>
public sealed class IntegratedLoudness
{
    public const double AbsoluteGate = -70;
    public const double RelativeGate = -10;

    private readonly int channels;
    private readonly KWeighting[] filters;
    private readonly double[] weights;
    private readonly int step;
    private readonly List<double> steps = new();
    /// <summary>
    /// Weighted sum of the step still being filled; partialN counts its frames.
    /// </summary>
    private double partial;
    private int partialN;
    private long frames;

    public IntegratedLoudness(int sampleRate, int channels)
    {
        this.channels = Math.Max(1, channels);
        filters = new KWeighting[this.channels];
        for (var c = 0; c < this.channels; c++) filters[c] = new KWeighting(sampleRate);
        weights = new double[this.channels];
        for (var c = 0; c < this.channels; c++) weights[c] = Weight(c, this.channels);
        // Frames per 100 ms step, at least 1; for example, 48000 Hz gives 4800.
        step = Math.Max(1, (int)Math.Round(sampleRate * 0.1));
    }

    /// <summary>인터리브 오디오 블록을 흘려 넣는다 (frameCount = 블록에 든 프레임 수).</summary>
    public void Add(ReadOnlySpan<float> interleaved, int frameCount)
    {
        var ch = channels;
        for (var f = 0; f < frameCount; f++)
        {
            double sum = 0;
            // The span must hold frameCount × channels samples in interleaved order.
            var at = f * ch;
            for (var c = 0; c < ch; c++)
            {
                // A zero weight skips the channel entirely, so its filter state never advances.
                if (weights[c] == 0) continue;
                var v = filters[c].Run(interleaved[at + c]);
                sum += weights[c] * v * v;
            }
            partial += sum;
            if (++partialN == step)
            {
                steps.Add(partial);
                partial = 0;
                partialN = 0;
            }
        }
        frames += frameCount;
    }

    /// <summary>
    /// 통합 라우드니스(LUFS). 400 ms 블록을 하나도 못 모았으면(짧은 곡) 전체 평균으로 계산, 게이트에서 전부 걸러지면 null.
    /// </summary>
    public double? Result()
    {
        var blocks = new List<double>();
        var full = 4 * step;
        // A block starts at every step, giving 75% overlap; 10 steps yield 7 blocks, each averaged
        // over 4 × step frames.
        for (var i = 0; i + 4 <= steps.Count; i++)
            blocks.Add((steps[i] + steps[i + 1] + steps[i + 2] + steps[i + 3]) / full);
        if (blocks.Count == 0)
        {
            // With fewer than four steps, all banked and partial energy is averaged over every
            // frame added.
            var q = steps.Sum() + partial;
            if (frames <= 0) return null;
            blocks.Add(q / frames);
        }
        var live = blocks.Where(b => Loudness(b) > AbsoluteGate).ToList();
        if (live.Count == 0) return null;
        // The relative threshold comes from the mean of the blocks that passed the absolute gate.
        var gate = Loudness(live.Average()) + RelativeGate;
        var gated = live.Where(b => Loudness(b) > gate).ToList();
        return gated.Count == 0 ? null : Loudness(gated.Average());
    }

    /// <summary>인터리브 샘플 전체의 통합 라우드니스(LUFS).</summary>
    public static double? Measure(float[] interleaved, int sampleRate, int channels)
    {
        var meter = new IntegratedLoudness(sampleRate, channels);
        meter.Add(interleaved, interleaved.Length / Math.Max(1, channels));
        return meter.Result();
    }

    public static double Weight(int channel, int channels)
    {
        if (channels == 1) return 2;               // 모노는 양쪽으로 복제 (= 2.0)
        if (channels < 6) return 1;                // 스테레오 계열은 BS.1770-4의 Gi = 1
        return channel == 3 ? 0 : (channel == 4 || channel == 5 ? 1.41 : 1);  // 서라운드: LFE 제외, 서라운드 좌·우 1.41
    }

    /// <summary>LUFS = −0.691 + 10·log10(평균 제곱), 0 이하면 −∞.</summary>
    internal static double Loudness(double meanSquare) =>
        meanSquare <= 0 ? double.NegativeInfinity : -0.691 + 10 * Math.Log10(meanSquare);
}
