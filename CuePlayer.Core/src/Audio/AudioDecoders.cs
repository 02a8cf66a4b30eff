using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CuePlayer.Core.Audio;

/// <summary>WAV/AIFF는 NAudio 파일 리더, 그 외(mp3,m4a,flac)는 Media Foundation.</summary>
public static class Decoders
{
    /// <summary>
    /// 곡을 연다. 파일 열기가 오래 걸릴 수 있어
    /// 요청 스레드가 STA면 백그라운드에서 열고,
    /// 그 외(MTA ThreadPool)면 곧장 연다 — 위임이 낭비라서.
    /// </summary>
    public static WaveStream Open(string path)
    {
        // Opening from an STA thread runs the open on the thread pool and blocks until it
        // finishes; HangWatch marks the wait with the file name.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            using (HangWatch.Mark("곡 열기 " + Path.GetFileName(path)))
                return Task.Run(() => OpenHere(path)).GetAwaiter().GetResult();
        return OpenHere(path);
    }

    private static WaveStream OpenHere(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            if (ext == ".wav")
            {
                var wav = new WaveFileReader(path);
                var enc = wav.WaveFormat.Encoding;
                // Only PCM, float and extensible WAV are returned here; any other encoding is
                // disposed and falls through to Media Foundation.
                if (enc is WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat
                    or WaveFormatEncoding.Extensible)
                    return wav;
                wav.Dispose();
            }
            else if (ext is ".aif" or ".aiff")
            {
                return new AiffFileReader(path);
            }
        }
        catch (FormatException)
        {
            // 읽을 수 없는 형식 — Media Foundation으로 폴백.
        }
        // Anything that is neither a readable WAV nor an AIFF, including a WAV that threw
        // FormatException, is opened by Media Foundation with float output.
        return new MediaFoundationReader(path, new MediaFoundationReader.MediaFoundationReaderSettings
        {
            RequestFloatOutput = true,
            SingleReaderObject = false
        });
    }

    /// <summary>원본 파일의 길이(초). 열 수 없거나 길이가 없으면 null.</summary>
    public static double? ReadDuration(string path)
    {
        try
        {
            using var reader = OpenHere(path);
            var secs = reader.TotalTime.TotalSeconds;
            // Zero, negative, NaN or infinite lengths are reported as null rather than as a
            // duration.
            return double.IsFinite(secs) && secs > 0 ? secs : null;
        }
        catch { return null; }
    }

    public static AudioFormatInfo? ReadFormat(string path)
    {
        try
        {
            using var reader = OpenHere(path);
            var w = reader.WaveFormat;
            var codec = Path.GetExtension(path).TrimStart('.').ToUpperInvariant() switch
            {
                "M4A" or "MP4" or "AAC" => "AAC",
                "AIF" => "AIFF",
                var e => e
            };
            // Media Foundation 출력은 32 bit 실수라 원본 비트 깊이는 WAV/AIFF에서만 알 수 있다.
            var bits = reader is WaveFileReader or AiffFileReader ? w.BitsPerSample : 0;
            return new AudioFormatInfo(codec, w.SampleRate, bits, w.Channels);
        }
        catch { return null; }
    }

    /// <summary>
    /// 믹서 포맷(rate, 스테레오)에 맞춘다: 모노는 L/R 복제, 5.1 등 다채널은 앞쪽 두 채널, 샘플레이트가 다르면 WDL-Resampling.
    /// </summary>
    public static ISampleProvider ToMixer(WaveStream stream, int rate)
    {
        // Channel handling comes before resampling, so the resampler always sees stereo.
        ISampleProvider s = stream.ToSampleProvider();
        if (s.WaveFormat.Channels == 1)
            s = new MonoToStereoSampleProvider(s);
        else if (s.WaveFormat.Channels > 2)
            s = new FirstTwoChannels(s);
        if (s.WaveFormat.SampleRate != rate)
            s = new WdlResamplingSampleProvider(s, rate);
        return s;
    }

    /// <summary>곡 전체 디코딩 — 파형 계산용. (float 인터리브, 원본 포맷)</summary>
    public static (float[] Samples, WaveFormat Format) ReadAll(string path)
    {
        using var stream = OpenHere(path);
        var s = stream.ToSampleProvider();
        var list = new List<float>();
        // The read chunk holds one second of interleaved samples, for example 44100 × 2 = 88200
        // floats.
        var chunk = new float[s.WaveFormat.SampleRate * s.WaveFormat.Channels];
        int n;
        while ((n = s.Read(chunk, 0, chunk.Length)) > 0)
            list.AddRange(chunk.AsSpan(0, n));
        // The whole track is held in memory, and the format returned is the source format without
        // channel or rate conversion.
        return (list.ToArray(), s.WaveFormat);
    }
}

/// <summary>다채널(5.1 등) → 앞쪽 L/R 두 채널만 통과. (모노는 승격 경로를 쓴다)</summary>
internal sealed class FirstTwoChannels : ISampleProvider
{
    private ISampleProvider src;
    private readonly int channels;
    private float[] buf;

    public FirstTwoChannels(ISampleProvider source)
    {
        src = source;
        channels = src.WaveFormat.Channels;
        buf = System.Array.Empty<float>();
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 2);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // An odd count is rounded down to whole stereo frames.
        var frames = count / 2;
        // The scratch buffer only grows, so it is reused across reads of the same or smaller size.
        if (buf.Length < frames * channels) buf = new float[frames * channels];
        // A partial trailing frame from the source is dropped by the integer division.
        var n = src.Read(buf, 0, frames * channels) / channels;
        for (var i = 0; i < n; i++)
        {
            // Only channels 0 and 1 of each frame are copied, and the rest are discarded.
            buffer[offset + i * 2] = buf[i * channels];
            buffer[offset + i * 2 + 1] = buf[i * channels + 1];
        }
        return n * 2;
    }
}
