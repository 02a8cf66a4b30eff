using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CuePlayer.Core.Audio;

/// <summary>
/// 방송(로비·대기실) 출력 — 방송 한 건의 소리(시작 차임·음성·끝 차임)를 다채널일 수 있는
/// 두 번째 장치의 한 단자 쌍으로 낸다.
/// </summary>
public sealed class BroadcastOut
{
    WasapiOut? output;

    /// <summary>다 나갔다 — 소리 스레드에서 온다.</summary>
    public event Action? Ended;

    /// <summary>지금(또는 마지막) 방송의 버퍼 — 미터가 읽는다.</summary>
    public ChannelRouter Router { get; private set; } = new([], 48000, 2, 0);

    /// <summary>
    /// cues(파일, 시작 초)를 head 초 뒤부터 deviceId 의 channelPair 번째 단자 쌍(0 = Out 1-2)으로.
    /// 장치를 열지 못하면 false.
    /// </summary>
    public bool Play(List<(string Path, double At)> cues, string deviceId, int channelPair, double head, float gain)
    {
        Stop();
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(deviceId);
            var mix = device.AudioClient.MixFormat;
            if (channelPair * 2 + 1 >= mix.Channels) return false;
            var router = new ChannelRouter(Render(cues, mix.SampleRate, head), mix.SampleRate, mix.Channels, channelPair)
                { Volume = gain };
            router.Finished += () => Ended?.Invoke();
            var w = new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
            w.Init(new RealtimeWaveProvider(router.ToWaveProvider()));
            w.Play();
            Router = router;
            output = w;
            return true;
        }
        catch (Exception e)
        {
            Log.Write("방송 출력 열기 실패: " + e.Message);
            return false;
        }
    }

    public void Stop()
    {
        var w = output;
        output = null;
        if (w == null) return;
        try { w.Stop(); } catch { }
        w.Dispose();
    }

    /// <summary>장치의 출력 채널 수 — 알 수 없으면 2.</summary>
    public static int ChannelCount(string deviceId)
    {
        if (!OperatingSystem.IsWindows()) return 2;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(deviceId);
            return device.AudioClient.MixFormat.Channels;
        }
        catch { return 2; }
    }

    // 방송 한 건을 스테레오 한 줄로 미리 그려 둔다 — 맨 앞 head 초는 무음.
    static float[] Render(List<(string Path, double At)> cues, int rate, double head)
    {
        var parts = new List<(float[] Samples, long At)>();
        long frames = 0;
        foreach (var (path, at) in cues)
        {
            using var stream = Decoders.Open(path);
            var source = Decoders.ToMixer(stream, rate);
            var samples = new List<float>();
            var chunk = new float[rate * 2];
            int n;
            while ((n = source.Read(chunk, 0, chunk.Length)) > 0) samples.AddRange(chunk.AsSpan(0, n));
            long start = (long)Math.Round((head + at) * rate);
            parts.Add((samples.ToArray(), start));
            frames = Math.Max(frames, start + samples.Count / 2);
        }
        var stereo = new float[frames * 2];
        foreach (var (samples, at) in parts)
            for (int i = 0; i < samples.Length; i++) stereo[at * 2 + i] += samples[i];
        return stereo;
    }
}

/// <summary>
/// 방송 출력의 단자 배치 — 미리 그린 스테레오를 장치의 한 단자 쌍에 놓고 나머지는 무음.
/// 미터는 <see cref="Stereo"/>의 <see cref="Position"/> 앞부분을 <see cref="Volume"/>으로 읽는다.
/// </summary>
public sealed class ChannelRouter : ISampleProvider
{
    readonly int channels, pair;
    int position;

    public ChannelRouter(float[] stereo, int rate, int channels, int pair)
    {
        Stereo = stereo;
        Rate = rate;
        this.channels = channels;
        this.pair = pair;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
    }

    /// <summary>방송 소리(L/R 인터리브).</summary>
    public float[] Stereo { get; }
    public int Rate { get; }
    public float Volume { get; set; } = 1f;
    /// <summary>내보낸 프레임 수.</summary>
    public int Position => Volatile.Read(ref position);
    public WaveFormat WaveFormat { get; }

    /// <summary>끝까지 내보냈다(한 번).</summary>
    public event Action? Finished;

    public int Read(float[] buffer, int offset, int count)
    {
        Array.Clear(buffer, offset, count);
        int total = Stereo.Length / 2, frames = count / channels, at = position;
        int n = Math.Clamp(total - at, 0, frames);
        float gain = Volume;
        for (int i = 0; i < n; i++)
        {
            int k = offset + i * channels + pair * 2;
            buffer[k] = Stereo[(at + i) * 2] * gain;
            buffer[k + 1] = Stereo[(at + i) * 2 + 1] * gain;
        }
        Volatile.Write(ref position, at + n);
        if (n > 0 && at + n >= total) Finished?.Invoke();
        return count;
    }
}
