using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using NAudio.Wave;
using CuePlayer.Core.Audio;

namespace CuePlayer.Core;

/// <summary>Monitor-only analysis. None of this is written back to an audio file.</summary>
public sealed class Analyzer {
    const int Buckets = 300;
    public const int Version = 4;
    public const int MinVersion = 3;
    public event Action<string> Updated;

    /// <summary>
    /// Drops dead weak references while holding the list lock, so finalized analyzers are neither
    /// flushed nor kept listed.
    /// </summary>
    static List<Analyzer> Live() {
        lock (open) {
            open.RemoveAll(w => !w.TryGetTarget(out _));
            return open.Select(w => w.TryGetTarget(out var a) ? a : null).OfType<Analyzer>().ToList();
        }
    }
    /// <summary>Every open instance flushes, from any thread. Each copies its own dictionary, so there is no shared state to trip over.</summary>
    public static void FlushAll() { foreach (var a in Live()) a.SaveNow(); }

    static readonly List<WeakReference<Analyzer>> open = [];
    static Analyzer() { AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushAll(); }
    readonly string storePath;
    readonly HashSet<string> running = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<Action<TrackAnalysis>>> waiting = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Caller and the timer both write, so the handoff needs a gate even though the writes themselves cannot overlap.</summary>
    readonly Lock saveGate = new(), writeGate = new();
    /// <summary>Last-write times, trusted for three seconds so repeated lookups do not hit the file system each time.</summary>
    readonly ConcurrentDictionary<string, (long at, double mtime)> mtimes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Flushes every other open instance first, so pending results reach disk before this one reads the store.</summary>
    public Analyzer(string storePath = null) {
        this.storePath = storePath ?? AppPaths.Analysis;
        // Runs before this instance registers, so the flush never reaches this instance's
        // still-empty store.
        FlushAll();
        lock (open) open.Add(new WeakReference<Analyzer>(this));
        context = SynchronizationContext.Current;
        try {
            results = File.Exists(this.storePath)
                ? JsonSerializer.Deserialize<Dictionary<string, TrackAnalysis>>(File.ReadAllText(this.storePath), SettingsStore.Json) ?? []
                : [];
        } catch { results = []; }
        // Re-keyed case-insensitively because the deserialized dictionary uses the default ordinal
        // comparer.
        results = new Dictionary<string, TrackAnalysis>(results, StringComparer.OrdinalIgnoreCase);
    }
    readonly Dictionary<string, TrackAnalysis> results;

    /// <summary>Written off the render thread after every completion, debounced: a pack of many files would otherwise rewrite the whole file once per track. The dictionary is copied on the way in because it can grow mid-write.</summary>
    Dictionary<string, TrackAnalysis> pendingSave;
    Timer saveTimer;
    /// <summary>Debounced by two seconds, so a burst of completions rewrites the store once.</summary>
    void SaveSoon() {
        using (saveGate.EnterScope()) {
            pendingSave = new(results, StringComparer.OrdinalIgnoreCase);
            // The timer is created only when none is pending, so later completions refresh the
            // snapshot without pushing the deadline back.
            saveTimer ??= new Timer(_ => SaveNow(), null, 2000, Timeout.Infinite);
        }
    }
    /// <summary>Exit cannot wait out the debounce. Atomic, because the window is seconds and exit is exactly when it still matters.</summary>
    public void SaveNow() {
        using (writeGate.EnterScope()) {
            Dictionary<string, TrackAnalysis> snapshot;
            // Taking the snapshot and clearing the timer under the gate means a SaveSoon that
            // arrives afterwards starts a new timer for its newer copy.
            using (saveGate.EnterScope()) { snapshot = pendingSave; pendingSave = null; saveTimer?.Dispose(); saveTimer = null; }
            // Nothing pending means nothing has changed since the last write, so the file is left
            // untouched.
            if (snapshot is null) return;
            try { AtomicFile.WriteAllText(storePath, JsonSerializer.Serialize(snapshot, SettingsStore.Json)); } catch { }
        }
    }

    /// <summary>Mtime is re-checked so an editor session replacing a file never serves the old result.</summary>
    public TrackAnalysis Result(string path) =>
        results.TryGetValue(path, out var r) && r.V is >= MinVersion and <= Version && r.Modified == ModifiedCached(path) ? r : null;
    /// <summary>Only at exactly <see cref="Version"/>. Everything that wants a value to show uses this, because stale numbers were already on the strip once and nothing upgraded them in this session.</summary>
    public TrackAnalysis Fresh(string path) {
        var r = Result(path);
        // Results at MinVersion up to below Version pass Result but not this, so they are measured
        // again.
        return r?.V == Version ? r : null;
    }
    /// <summary>Disk only. This runs on the list's initial build and on the gap after it, when the user is looking straight at the row and the result just is not there.</summary>
    public double? Lufs(string path) => Fresh(path)?.Lufs;

    double ModifiedCached(string path) {
        long now = Environment.TickCount64;
        // A cached time older than three seconds, or a missing one, falls through to a fresh
        // file-system read.
        if (mtimes.TryGetValue(path, out var hit) && now - hit.at < 3000) return hit.mtime;
        double m = Modified(path);
        // Clearing the whole cache past 500 entries keeps it bounded; the cost is one extra read
        // per path afterwards.
        if (mtimes.Count > 500) mtimes.Clear();
        mtimes[path] = (now, m);
        return m;
    }

    /// <summary>`done` sees a completion the caller did not start, which a bare bool cannot show.</summary>
    public void Analyze(string path, Action<TrackAnalysis> done = null) {
        var current = Fresh(path);
        if (current is not null) { done?.Invoke(current); return; }
        /// <summary>Concurrent misses for the same path used to measure it twice and invoke `done` twice. One waiter list per file is what makes a second request safe rather than a second decode.</summary>
        if (done is not null) {
            if (!waiting.TryGetValue(path, out var w)) waiting[path] = w = new();
            w.Add(done);
        }
        // A path already being measured just gains a waiter; the one running task serves every
        // waiter.
        if (!running.Add(path)) return;
        /// <summary>Own thread, not the pool, so this file's own decode can spread its blocks out without starving whatever else the pool is doing.</summary>
        Task.Factory.StartNew(() => Compute(path), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
            .ContinueWith(t => Post(() => Finish(path, t.IsCompletedSuccessfully ? t.Result : null)));
    }

    /// <summary>Awaited path for whoever does want the loudness value, as an auxiliary after the placement that brought the file is already on screen.</summary>
    public async Task<TrackAnalysis> MeasureAsync(string path) {
        var current = Fresh(path);
        if (current is not null) return current;
        var r = await Task.Run(() => { try { return Compute(path); } catch { return null; } });
        if (r is null) return null;
        results[path] = r;
        mtimes[path] = (Environment.TickCount64, r.Modified);
        SaveSoon();
        Updated?.Invoke(path);
        return r;
    }

    /// <summary>A whole layout queued off the reveal, in arrival order, one at a time.</summary>
    readonly Queue<string> backlog = new();
    readonly HashSet<string> queued = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Called for every caption request on the UI thread, so it costs a result-map hit and an enqueue and nothing else.</summary>
    public void AnalyzeQuietly(string path) {
        if (Fresh(path) is not null || running.Contains(path) || !queued.Add(path)) return;
        backlog.Enqueue(path);
        if (draining is null) NextQuiet();
    }
    string draining;
    void NextQuiet() {
        draining = null;
        // Entries measured or started elsewhere after they were queued are skipped rather than
        // decoded again.
        while (backlog.Count > 0) { var p = backlog.Dequeue(); queued.Remove(p); if (Fresh(p) is null && !running.Contains(p)) { draining = p; Analyze(p); return; } }
    }

    void Finish(string path, TrackAnalysis r) {
        running.Remove(path);
        // Only the completion of the path being drained advances the backlog, posted so the next
        // decode begins after this callback returns.
        if (draining is not null && PathKey.Same(draining, path)) Post(NextQuiet);
        // Waiters are dropped on failure too, so a later request can start over.
        waiting.Remove(path, out var callbacks);
        if (r is null) return;
        results[path] = r;
        mtimes[path] = (Environment.TickCount64, r.Modified);
        SaveSoon();
        foreach (var cb in callbacks ?? []) cb(r);
        Updated?.Invoke(path);
    }
    /// <summary>Captured at construction so it is the window's loop even when the constructor runs off it.</summary>
    readonly SynchronizationContext context;
    /// <summary>
    /// Without a captured context the action runs inline on the calling thread.
    /// </summary>
    void Post(Action a) { if (context is null) a(); else context.Post(_ => a(), null); }

    /// <summary>
    /// Seconds to three decimal places, matching the stored Modified so that equality holds; an
    /// unreadable file gives 0.
    /// </summary>
    public static double Modified(string path) { try { var u = new DateTimeOffset(File.GetLastWriteTimeUtc(path)); return Math.Round(u.ToUnixTimeMilliseconds() / 1000d, 3); } catch { return 0; } }

    public static TrackAnalysis Compute(string path) {
        /// <summary>Runs on a caption getter under the dispatcher and another file's waveform decode, so it yields the core to both rather than competing for it.</summary>
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        WaveStream w;
        try { w = Decoders.Open(path); } catch { return null; }
        using (w) {
            var sp = w.ToSampleProvider();
            int ch = sp.WaveFormat.Channels;
            // The expected frame count comes from the stream's reported duration; it only sizes
            // the buckets, while the read loop counts the frames actually decoded.
            long total = (long)(w.TotalTime.TotalSeconds * sp.WaveFormat.SampleRate);
            if (total <= 0) return null;

            // Each of the Buckets slots covers total/Buckets frames, at least one; a
            // 300-frame-or-shorter file gives one frame per slot and the last slot takes any
            // remainder, since the index is capped at Buckets - 1.
            long per = Math.Max(total / Buckets, 1);
            var bucketSq = new double[Buckets];
            var bucketN = new long[Buckets];
            double sumSq = 0; long n = 0, first = -1;
            var lufs = new IntegratedLoudness(sp.WaveFormat.SampleRate, ch);
            var buf = new float[65536 * ch];
            int got;
            while ((got = sp.Read(buf, 0, buf.Length)) > 0) {
                int frames = got / ch;
                /// <summary>Before the per-frame loop rather than inside it: the block needs the raw interleaved buffer it was just read into, and the loop below is already the hot path.</summary>
                lufs.Add(buf.AsSpan(0, frames * ch), frames);
                for (int f = 0; f < frames; f++) {
                    float peak = 0;
                    for (int c = 0; c < ch; c++) peak = Math.Max(peak, Math.Abs(buf[f * ch + c]));
                    // The onset is the first frame whose loudest channel passes 0.00316, about -50
                    // dBFS; if no frame does, the start is reported as zero.
                    if (first < 0 && peak > 0.00316f) first = n + f;
                    int bi = (int)Math.Min((n + f) / per, Buckets - 1);
                    bucketSq[bi] += peak * peak;
                    bucketN[bi]++;
                    // Average level uses the first channel only, unlike the strip, which takes the
                    // peak across all channels.
                    double m = buf[f * ch]; sumSq += m * m;
                }
                n += frames;
            }
            // A stream that claimed a length but yielded no samples gives no result, and Analyze
            // then reports failure to nobody.
            if (n == 0) return null;

            double rmsDb = Math.Sqrt(sumSq / n);
            // A file of pure zeros reports -90 dB instead of negative infinity.
            double rmsAvg = rmsDb > 0 ? 20 * Math.Log10(rmsDb) : -90;

            var db = Enumerable.Range(0, Buckets).Select(i => {
                double mean = bucketN[i] > 0 ? bucketSq[i] / bucketN[i] : 0;
                return mean > 0 ? 10 * Math.Log10(mean) : -90;
            }).ToArray();
            var sorted = db.Order().ToArray();
            // The floor sits at the sixteenth-quietest bucket less 1 dB, but never closer than 6
            // dB under the loudest, so a few silent buckets cannot stretch the scale and a flat
            // track still has some range.
            double top = sorted[^1], floor = Math.Min(sorted[15] - 1, top - 6);
            /// <summary>Compressed toward but off both ends, so the gradient reads as a waveform rather than a level meter.</summary>
            byte[] eq = [.. db.Select(d => {
                double t = Math.Clamp((d - floor) / Math.Max(top - floor, 0.1), 0, 1);
                // Every byte falls between 0.12 × 255 = 30 and 255; a bucket halfway up the range
                // maps to (0.12 + 0.88 × 0.5^1.8) × 255, about 97.
                return (byte)((0.12 + 0.88 * Math.Pow(t, 1.8)) * 255);
            })];

            /// <summary>JSON has no token for infinity, so a silent file fails to serialize and is then re-measured on every pass.</summary>
            var lufsValue = lufs.Result() is double v && double.IsFinite(v) ? Math.Round(v, 2) : null as double?;
            return new TrackAnalysis(eq, Math.Round(rmsAvg, 2), Modified(path), Version,
                (first < 0 ? 0 : first) / (double)sp.WaveFormat.SampleRate, lufsValue);
        }
    }
}
