using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CuePlayer.Core.Audio;

/// <summary>
/// 메인(행사장) 출력 — 장치를 잡고 풀며, 그 장치로 나가는 하나뿐인 <see cref="Audio.Mixer"/>를 가진다.
/// 윈도우에서는 WASAPI(공유 또는 독점)로 열고, <see cref="NullOutput"/>이면 장치 없이
/// 시계 스레드가 믹서를 실제 속도로 읽어 버린다(끝·크로스페이드·이벤트는 장치와 같게 일어난다).
/// 어느 장치를 언제 잡을지는 <see cref="OutputRouting"/>이 정한다.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    const int DefaultRate = 48000;
    const int LatencyMs = 80;

    readonly Lock gate = new();
    WasapiOut? output;
    Thread? clock;
    volatile bool clockStop;
    bool heldExclusive;

    /// <summary>장치 없이 돈다 — 믹서는 시계 스레드가 읽는다.</summary>
    public bool NullOutput { get; init; }

    /// <summary>믹서가 낸 소리의 꼬리 — 믹서가 바뀌어도 같은 것.</summary>
    public OutputTap Tap { get; } = new();

    public Mixer Mixer { get; private set; }

    /// <summary>믹서의 끝·넘김 알림 — <see cref="Pump"/>가 부르는 스레드에서.</summary>
    public event Action<MixEvent>? MixEvent;
    /// <summary>믹서를 새로 만들었다 — 옛 믹서의 소리는 알림 없이 모두 사라졌다.</summary>
    public event Action? MixerReplaced;
    /// <summary>잡고 있음(<see cref="Holding"/>)이 바뀌었다. 소리 스레드에서 올 수도 있다.</summary>
    public event Action? StateChanged;
    /// <summary>열린 장치가 멈췄다(이유). 소리 스레드에서 온다.</summary>
    public event Action<string>? Failed;

    /// <summary>열어도 되는지 — 메인 장치가 정해질 때만.</summary>
    public Func<bool>? CanOpen { get; set; }

    /// <summary>null = 시스템 기본 장치.</summary>
    public string? DeviceId { get; private set; }
    /// <summary>독점(원음) 모드로 설정됐는지.</summary>
    public bool Exclusive { get; private set; }
    /// <summary>독점으로 열지 못해 공유로 열었는지.</summary>
    public bool ExclusiveFailed { get; private set; }

    public bool IsOpen { get { lock (gate) return output != null || clock != null; } }
    /// <summary>장치를 독점으로 잡아 다른 앱 소리를 막고 있는지.</summary>
    public bool Holding { get { lock (gate) return IsOpen && heldExclusive; } }
    /// <summary>열려 있고, 독점으로 설정됐으면 독점으로 잡고 있다.</summary>
    public bool ReadyForSound => IsOpen && (!Exclusive || Holding || ExclusiveFailed);
    /// <summary>메인 출력이 있는지(장치 없는 출력은 늘 있음).</summary>
    public bool MainAvailable => NullOutput || (CanOpen?.Invoke() ?? true);
    public WaveFormat? DeviceFormat => IsOpen ? Mixer.WaveFormat : null;

    public AudioEngine() => Mixer = new Mixer(DefaultRate) { Tap = Tap };

    /// <summary>그 샘플레이트의 파일이 열면 받을 믹서 rate — 독점은 파일 그대로, 공유는 장치의 것.</summary>
    public int ResolveRate(int fileRate) => Exclusive && !ExclusiveFailed ? fileRate : SharedRate();

    /// <summary>장치를 연다(이미 알맞게 열려 있으면 그대로). shared면 독점 설정이어도 공유로.</summary>
    public bool Open(int sampleRate, bool shared = false)
    {
        if (!MainAvailable) return false;
        bool exclusive = Exclusive && !shared;
        int rate = exclusive ? sampleRate : SharedRate();
        lock (gate)
        {
            if (IsOpen && heldExclusive == exclusive && Mixer.Rate == rate && (!exclusive || !ExclusiveFailed)) return true;
        }
        Stop();
        if (Mixer.Rate != rate) ReplaceMixer(rate);
        bool ok = NullOutput ? StartClock(exclusive) : StartDevice(exclusive);
        StateChanged?.Invoke();
        return ok;
    }

    /// <summary>소리가 다 멈췄을 때 — 독점을 풀고 공유로 열어 둔다(close면 닫는다).</summary>
    public void Rest(bool close)
    {
        if (close) { Close(); return; }
        if (!MainAvailable) return;
        Open(SharedRate(), shared: true);
    }

    public void Close()
    {
        bool was = IsOpen;
        Stop();
        if (was) StateChanged?.Invoke();
    }

    /// <summary>쓸 장치와 독점 여부 — 바뀌면 닫는다(다음 소리가 새로 연다).</summary>
    public void Configure(string? deviceId, bool exclusive)
    {
        if (DeviceId == deviceId && Exclusive == exclusive) return;
        Close();
        DeviceId = deviceId;
        Exclusive = exclusive;
        ExclusiveFailed = false;
    }

    /// <summary>같은 장치에서 독점 여부만 바꾼다 — 열려 있으면 새 모드로 다시 연다.</summary>
    public void SetExclusive(bool exclusive)
    {
        if (Exclusive == exclusive) return;
        Exclusive = exclusive;
        ExclusiveFailed = false;
        if (IsOpen) Open(Mixer.Rate, shared: !exclusive);
    }

    /// <summary>믹서가 알린 일을 꺼내 <see cref="MixEvent"/>로 넘긴다 — 틱마다.</summary>
    public void Pump()
    {
        var mixer = Mixer;
        while (mixer.Events.TryDequeue(out var e)) MixEvent?.Invoke(e);
    }

    public void Dispose() => Stop();

    void ReplaceMixer(int rate)
    {
        var old = Mixer;
        var fresh = new Mixer(rate) { Tap = Tap, MasterGain = old.MasterGain };
        foreach (var duck in Enum.GetValues<Duck>()) fresh.RampDuck(duck, old.DuckTarget(duck), 0);
        Mixer = fresh;
        MixerReplaced?.Invoke();
    }

    int SharedRate()
    {
        if (NullOutput || !OperatingSystem.IsWindows()) return DefaultRate;
        try
        {
            using var device = Device();
            return device.AudioClient.MixFormat.SampleRate;
        }
        catch { return Mixer.Rate; }
    }

    MMDevice Device()
    {
        using var enumerator = new MMDeviceEnumerator();
        return DeviceId == null
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(DeviceId);
    }

    bool StartDevice(bool exclusive)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var feed = new RealtimeWaveProvider(Mixer.ToWaveProvider());
        WasapiOut? w = null;
        if (exclusive)
        {
            try
            {
                w = new WasapiOut(Device(), AudioClientShareMode.Exclusive, true, LatencyMs);
                w.Init(feed);
            }
            catch (Exception e)
            {
                Log.Write("독점 출력 실패 → 공유로: " + e.Message);
                w?.Dispose();
                w = null;
                ExclusiveFailed = true;
                // Shared mode mixes at the device's own rate.
                if (Mixer.Rate != SharedRate()) ReplaceMixer(SharedRate());
                feed = new RealtimeWaveProvider(Mixer.ToWaveProvider());
            }
        }
        try
        {
            if (w == null)
            {
                w = new WasapiOut(Device(), AudioClientShareMode.Shared, true, LatencyMs);
                w.Init(feed);
            }
            w.PlaybackStopped += (_, e) =>
            {
                if (e.Exception != null) Failed?.Invoke(e.Exception.Message);
            };
            w.Play();
        }
        catch (Exception e)
        {
            Log.Write("메인 출력 열기 실패: " + e.Message);
            w?.Dispose();
            return false;
        }
        lock (gate) { output = w; heldExclusive = exclusive && !ExclusiveFailed; }
        return true;
    }

    bool StartClock(bool exclusive)
    {
        clockStop = false;
        var t = new Thread(RunClock) { IsBackground = true, Name = "CuePlayer null output" };
        lock (gate) { clock = t; heldExclusive = exclusive; }
        t.Start();
        return true;
    }

    // 장치 없는 출력: 흐른 시간만큼 믹서를 읽어 버린다.
    void RunClock()
    {
        var buffer = new float[2048 * 2];
        var watch = Stopwatch.StartNew();
        long done = 0;
        while (!clockStop)
        {
            var mixer = Mixer;
            long due = (long)(watch.Elapsed.TotalSeconds * mixer.Rate);
            while (done < due && !clockStop)
            {
                int n = (int)Math.Min(due - done, 2048);
                mixer.Read(buffer, 0, n * 2);
                done += n;
            }
            Thread.Sleep(5);
        }
    }

    void Stop()
    {
        WasapiOut? w;
        Thread? t;
        lock (gate)
        {
            w = output; t = clock;
            output = null; clock = null; heldExclusive = false;
        }
        if (t != null) { clockStop = true; t.Join(); }
        if (w != null)
        {
            try { w.Stop(); } catch { }
            w.Dispose();
        }
    }
}
