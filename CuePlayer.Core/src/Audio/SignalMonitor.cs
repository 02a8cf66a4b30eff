namespace CuePlayer.Core.Audio;

/// <summary>
/// Measures what is currently leaving the output. Each frame reads the span of the
/// <see cref="OutputTap"/> ring written since the previous one, which makes all metering
/// independent of the engines.
/// </summary>
public sealed class SignalMonitor
{
    readonly AudioEngine audio;
    /// <summary>
    /// Set by CompareExchange in Request and cleared in its finally, so a failing computation does
    /// not leave monitoring stuck.
    /// </summary>
    int busy;                         // 0/1 — drop requests rather than queue a backlog
    int resetRequested;               // set by the control thread; consumed under dsp's lock
    readonly MonitorDsp dsp = new MonitorDsp(true, true);
    /// <summary>
    /// -1 means no previous read, so the first frame is computed from silence of dt length instead
    /// of the whole tap.
    /// </summary>
    long lastRead = -1;               // output-tap position of the previous read
    float[] l = new float[MonitorDsp.Size], r = new float[MonitorDsp.Size];

    /// <summary>Called when the track changes: the meters and integrated loudness are
    /// measurements of <em>this</em> track. The reset is applied before the next frame.</summary>
    public void ResetTrack()
    {
        Interlocked.Exchange(ref resetRequested, 1);
    }

    public SignalMonitor(AudioEngine audio)
    {
        this.audio = audio;
        audio.Tap.Active = true;
    }

    public bool Running { get; private set; }
    public void Start() { if (!Running) { Running = true; audio.Tap.Active = true; } }
    public void Stop() { if (!Running) return; Running = false; }

    /// <summary>Latest computed frame.</summary>
    public MonitorFrame? Latest { get; private set; }

    /// <summary>Live preview of the seeked-away track: its peaks, and its loudness over the
    /// span the crossfade will play it.</summary>
    public Func<(float l, float r, float lMs, float rMs)?>? PreviewPeak { get; set; }
    public int Processed { get; private set; }            // number of computed frames

    /// <summary>Computes the next frame on a thread-pool thread and hands it to <paramref name="done"/>.
    /// At most one in flight: while a computation is still running further requests
    /// are dropped rather than queued.</summary>
    public void Request(double dt, bool showLobby, ChannelRouter? lobby, Action<MonitorFrame> done, bool background = false)
    {
        if ((!Running && !background) || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        int rate = audio.Mixer.Rate;
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            try
            {
                var frame = Compute(dt, rate, showLobby, lobby, spectrum: !background);
                Latest = frame;
                done(frame);
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        }, null);
    }

    /// <param name="spectrum">Skip the FFT and Lissajous passes — the lean path
    /// for background hearing, which wants loudness, not a band display.</param>
    public MonitorFrame Compute(double dt, int rate, bool showLobby, ChannelRouter? lobby, bool spectrum = true)
    {
        var tap = audio.Tap;
        long written = tap.Written;
        // Capped at 32768 frames, so after a long stall only the newest span is read and older
        // audio is skipped.
        int avail = lastRead < 0 ? 0 : (int)Math.Min(written - lastRead, 32768);
        // With nothing new written, a block of silence the length of dt keeps the meters falling
        // and the clocks advancing.
        int n = avail > 0 ? avail : (int)(dt * rate);
        lastRead = written;
        // The buffers only grow, and they start at the FFT size.
        if (l.Length < n) { l = new float[n]; r = new float[n]; }
        if (avail > 0) tap.Read(written, n, l, r);
        else { Array.Clear(l, 0, n); Array.Clear(r, 0, n); }

        (float L, float R)? lobbyPeak = null;
        (float L, float R)? lobbyMs = null;
        if (showLobby)
        {
            float pl = 0, pr = 0;
            double el = 0, er = 0;
            int cnt = 0;
            // The lobby channel is metered from its own buffer: the last dt seconds before its
            // play position, scaled by its volume.
            if (lobby is not null)
            {
                int pos = lobby.Position, take = (int)(dt * lobby.Rate);
                float[] pcm = lobby.Stereo;
                float gain = lobby.Volume;
                // Stereo is interleaved, so the frame count is half its length; near the start of
                // playback fewer than take frames are metered.
                for (int i = Math.Max(pos - take, 0); i < Math.Min(pos, pcm.Length / 2); i++)
                {
                    float a = pcm[i * 2] * gain, b = pcm[i * 2 + 1] * gain;
                    pl = Math.Max(pl, Math.Abs(a));
                    pr = Math.Max(pr, Math.Abs(b));
                    el += a * a;
                    er += b * b;
                    cnt++;
                }
            }
            lobbyPeak = (pl, pr);
            // The mean square is taken over the frames actually read, with zero when none were, so
            // a lobby without audio shows silence.
            lobbyMs = cnt > 0 ? ((float)(el / cnt), (float)(er / cnt)) : (0, 0);
        }
        MonitorFrame frame;
        lock (dsp)
        {
            // Consumed under the same lock as Process, so a reset asked for mid-frame lands
            // cleanly before the next frame.
            if (Interlocked.Exchange(ref resetRequested, 0) != 0) dsp.Reset();
            var prev = PreviewPeak?.Invoke();
            frame = dsp.Process(l, r, n, rate, dt, lobbyPeak, spectrum,
                prev is { } p ? (p.l, p.r) : null, lobbyMs,
                prev is { } q ? (q.lMs, q.rMs) : null);
        }
        Processed++;
        return frame;
    }
}

/// <summary>
/// One sample of what the program engine did during a tick, recorded for DSP probes.
/// </summary>
/// <param name="L">Mixed output this tick, left channel.</param>
/// <param name="R">Mixed output this tick, right channel.</param>
/// <param name="Input">Detector input level.</param>
/// <param name="Comp">Compressor gain reduction.</param>
/// <param name="Gate">Gate gain over the same span.</param>
/// <param name="CompInput">Compressor input level; -90 when absent.</param>
public readonly record struct ToneSample(float L, float R, float Input, float Comp, float Gate, float CompInput = -90f);

public sealed class ToneTelemetry
{
    /// <summary>Single-producer/single-consumer ring; when it is full, new samples are dropped
    /// until the reader drains it.</summary>
    readonly ToneSample[] data = new ToneSample[65536];
    /// <summary>
    /// Only Write advances writeIndex and only Drain advances readIndex; one slot is always left
    /// empty so that full and empty differ.
    /// </summary>
    int writeIndex, readIndex;

    /// <summary>The render callback's rate, so a reader can place a tick in file time.</summary>
    public int Rate = 44100;
    public volatile bool Enabled;

    public void Write(ToneSample sample)
    {
        if (!Enabled) return;
        // The mask requires the capacity of 65536 to stay a power of two; the ring holds at most
        // 65535 samples.
        int w = writeIndex, next = (w + 1) & 65535;
        if (next == Volatile.Read(ref readIndex)) return; // full: drop rather than overwrite
        data[w] = sample;
        Volatile.Write(ref writeIndex, next);
    }

    public ToneSample[] Drain()
    {
        // The wrap-safe difference gives the count of unread samples; the volatile read ensures
        // their data was stored before the index.
        int r = readIndex, n = (Volatile.Read(ref writeIndex) - r) & 65535;
        var all = new ToneSample[n];
        for (int i = 0; i < n; i++) { all[i] = data[r]; r = (r + 1) & 65535; }
        Volatile.Write(ref readIndex, r);
        return all;
    }
}
