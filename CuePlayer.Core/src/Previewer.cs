/*
 * Plays private preview audio for tracks, single files, cached URL samples and announcement clip
 * sets on its own WASAPI device, feeding a Mixer's Fx bus. Play stops whatever is running, opens
 * the routed preview device, decodes each file and schedules the parts back to back. Tick must
 * then be called periodically: it drains mixer events, advances Position from the frames played,
 * and applies the track's shape (loop wrap, end stop, fades), which may seek or stop. Seek and
 * loop wrap swap the single mixer input in place. Generation rises on every play, stop and seek.
 */
using System.Security.Cryptography;
using System.Text;
using CuePlayer.Core.Audio;
using CuePlayer.Core.Cloud;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CuePlayer.Core;

/// <summary>
/// 엔지니어 개인 컷 모니터링.
/// 트랙은 공용 Mixer 에 Fx 버스로 합류한다.
/// </summary>
public sealed class Previewer : Observable
{
    private readonly OutputRouting routing;
    private WasapiOut? output;
    private Mixer? mixer;
    /// <summary>
    /// Id of the device the output was opened on; Open compares it to reuse the output, and
    /// ValidateRoute and Tick compare it to the current routing.
    /// </summary>
    private string? openDevice;
    /// <summary>
    /// Owns the decoders behind the current play; Stop disposes them. Seeking and looping need
    /// exactly one stream and one input.
    /// </summary>
    private readonly List<WaveStream> streams = new();
    private List<MixInput> inputs = new();       // 진행 중인 플레이
    /// <summary>
    /// Position is startAt plus all frames played divided by the mixer rate.
    /// </summary>
    private double startAt;
    /// <summary>
    /// True when playback began within 0.05 s of the shape's Start; only then does the fade-in
    /// apply.
    /// </summary>
    private bool fromStart;
    /// <summary>
    /// Frames from inputs that already ended, so Position keeps counting across later clips.
    /// </summary>
    private long doneFrames;
    public float Gain { get; set; } = 1f;         // 장치 모드 경로의 배수 기여
    private object? kind;                          // 재생 대상 id 그 자체. Track 이거나 "url:..."/"file:..."/"announce:..."
    /// <summary>
    /// Rebuilds the track's trim and gain chain for a stream, so SeekTo can re-wrap the moved
    /// stream the same way.
    /// </summary>
    private Func<WaveStream, ISampleProvider>? chain;
    private string title = "";
    public double ShapeGain { get; private set; } = 1d;   // 현재 모양 배수(0~1, UI 진행이 표시)
    /// <summary>
    /// Shared with the running chain; RefreshGain changes its Gain and Tone in place, so the live
    /// sound follows without a restart.
    /// </summary>
    private TrimBox trim = new();

    public Previewer(OutputRouting routing)
    {
        this.routing = routing;
        // Route changes stop a running preview at once through ValidateRoute, not only on the next
        // Tick.
        routing.PropertyChanged += RoutingChanged;
    }

    /// <summary>지정 시 트랙을 이 모양으로 듣는다(작성기 편집 중 — 파일이 아니라 지금 보는 값).</summary>
    public Func<Track, PreviewShape>? ShapeFor { get; set; }

    /// <summary>안내 발화 미리듣기 — 지금 실제로 나가는 클립 묶음.</summary>
    public void PlayAnnouncement(IReadOnlyList<string> files, string text) =>
        Play(files, "announce:" + text, "방송: " + text, 0);

    public void PlayFile(string path, string label) => Play(new[] { path }, "file:" + path, label, 0);

    /// <summary>URL 샘플을 받아(캐시) 듣는다. 같은 샘플이면 멈춘다.</summary>
    public async System.Threading.Tasks.Task ToggleUrl(string url, string label)
    {
        string id = "url:" + url;
        // A second toggle on the same URL stops before any download.
        if (IsPreviewing(id)) { Stop(); return; }
        string? file = await Samples.File(url);
        if (file is null) { Error = "샘플을 못 받았어요 (인터넷 연결 확인)"; return; }
        Play(new[] { file }, id, label, 0);
    }

    // kind/isPlaying 은 중앙이 관리하는 단일 원천이라 편집 창과 일치한다.
    public object? Kind { get => kind; private set => Set(ref kind, value); }
    public string Title { get => title; private set => Set(ref title, value); }

    public bool IsPlaying { get => isPlaying; private set => Set(ref isPlaying, value); }
    private bool isPlaying;
    public double Position { get => position; private set => Set(ref position, value); }
    private double position;
    public double Duration { get => duration; private set => Set(ref duration, value); }
    private double duration;
    public string? Error { get => error; set => Set(ref error, value); }
    private string? error;

    public bool IsPreviewing(Track t) => SameTarget(Kind, t) && IsPlaying;   // 그룹 간 다른 트랙이 공유하는 Path 에도 가짜 "재생 중"이 뜨지 않도록 id+그룹으로 판정
    /// <summary>작성기 미리듣기는 편집 중인 트랙 자신이지, id 가 같은 다른 그룹의 원본 행이 아니다.</summary>
    public static bool SameTarget(object? kind, Track t) =>
        kind is Track u && u.Equals(t) && (!EffectPads.IsPadPreviewGroup(u.Group) && !EffectPads.IsPadPreviewGroup(t.Group) || u.Group == t.Group);
    /// <summary>재생/정지/이동마다 올린다.</summary>
    public int Generation { get; private set; }
    /// <summary>
    /// A string id never equals a Track kind, so track previews never match here.
    /// </summary>
    public bool IsPreviewing(string id) => id.Equals(Kind) && IsPlaying;

    /// <summary>같은 트랙이면 멈추고 아니면 지정 위치부터 재생한다.</summary>
    public void Toggle(Track t, double from = 0)
    {
        if (IsPreviewing(t)) Stop();
        else Play(new[] { t.Path }, t, t.Title, from);
    }
    public void PlayFrom(Track t, double from)
    {
        // Seeks in place only for single-file playback of the same target; otherwise restarts from
        // the given point.
        if (IsPreviewing(t) && inputs.Count == 1 && streams.Count == 1) Seek(from);
        else Play(new[] { t.Path }, t, t.Title, from);
    }
    public Func<Track, double>? GainFor { get; set; }
    public Func<Track, TrackTone>? ToneFor { get; set; }
    public ToneTelemetry? ToneTelemetry(Track track) => IsPreviewing(track) ? trim.Telemetry : null;

    public void RefreshGain()
    {
        if (Kind is Track t)
        {
            // With no GainFor, 0 is passed to Linear.
            trim.Gain = TrimBox.Linear(GainFor?.Invoke(t) ?? 0);
            trim.Tone = ToneFor?.Invoke(t) ?? TrackTone.Flat;
        }
    }

    public void Stop()
    {
        Generation++;
        if (mixer is not null) foreach (var i in inputs) mixer.Remove(i);
        inputs = new(); chain = null;
        foreach (var s in streams) s.Dispose();
        streams.Clear();
        IsPlaying = false;
        Kind = null;
        Position = 0;
    }

    /// <summary>진행 중인 곡 안에서 옮긴다(작성기 타임라인 — 정지 후 시작점에서 다시 틀지 않는다).</summary>
    public void Seek(double t)
    {
        Generation++;
        SeekTo(t, false);
    }

    private void SeekTo(double t, bool loopBack)
    {
        // No-op unless one stream and one input are live, so multi-clip announcements cannot be
        // seeked.
        if (inputs.Count != 1 || streams.Count != 1 || mixer is null) return;
        var st = streams[0]; var m = mixer; var mi = inputs[0];
        if (!mi.Ended) m.Replace(mi, () => new Silence(m.WaveFormat));   // 위치를 옮기는 동안 무음
        st.CurrentTime = TimeSpan.FromSeconds(Math.Max(0, t));
        // Non-track plays have no chain and get plain conversion to the mixer rate.
        var src = chain?.Invoke(st) ?? Decoders.ToMixer(st, m.Rate);
        // An ended input is no longer in the mixer, so a new one is added with the old gain and
        // replaces inputs[0].
        if (mi.Ended) inputs[0] = m.Add(src, Bus.Fx, m.GainOf(mi));   // 이미 끝난 입력이면 새로 등록
        else m.Replace(mi, () => src);
        doneFrames = 0; startAt = t; Position = t;
        // A loop wrap never re-arms the fade-in; a manual seek arms it only when landing within
        // 0.05 s of the shape's Start.
        if (loopBack) fromStart = false;
        else if (Kind is Track lt && ShapeFor?.Invoke(lt) is { } sh)
            fromStart = Math.Abs(t - sh.Start) < 0.05;
        ApplyShape();
    }

    /// <summary>루프 구간(시작, 끝). 없거나 너무 짧으면 null.</summary>
    private (double Start, double End)? LoopOf(PreviewShape shape)
    {
        double eff = shape.End ?? (Duration > 0 ? Duration : double.PositiveInfinity);   // 끝 비면 파일 끝
        // Example: LoopStart 10, no LoopEnd, no End, Duration 30 gives (10, 30); LoopEnd 10.4
        // gives null because it must exceed LoopStart by more than 0.5 s. With no End, no LoopEnd
        // and unknown Duration, there is no loop.
        return shape.LoopStart is not null && (shape.LoopEnd ?? (double.IsFinite(eff) ? eff : null)) is { } e &&
               e > shape.LoopStart + 0.5 ? (shape.LoopStart.Value, e) : null;
    }

    /// <summary>모양(루프·끝·페이드)을 현재 위치에 적용한다.</summary>
    private void ApplyShape()
    {
        if (Kind is not Track t || ShapeFor?.Invoke(t) is not { } shape || mixer is null || inputs.Count != 1) return;
        double p = Position;
        double endEff = shape.End ?? (Duration > 0 ? Duration : double.PositiveInfinity);
        // Wraps once the position is within 0.02 s of the loop end.
        if (LoopOf(shape) is { } L && p >= L.End - 0.02) { SeekTo(L.Start, true); return; }   // 루프는 경계에서 되돌아간다
        // 루프 중엔 끝이 스쳐도 멈추지 않는다
        bool loops = LoopOf(shape) is { } l && p < l.End;
        if (shape.End is { } end && p >= end && !loops) { Stop(); return; }
        var (fi, fo) = shape.Fades(Duration);
        double want = 1;
        // Example: Start 5, fade-in 2, position 6 gives 0.5. Fade-out 3, end 30, position 28.5
        // gives 0.5. The lower of the two wins.
        if (fromStart && fi > 0) want = Math.Min(want, Math.Max(0, (p - shape.Start) / fi));
        if (fo > 0 && double.IsFinite(endEff) && !loops && p >= endEff - fo)
            want = Math.Min(want, Math.Max(0, (endEff - p) / fo));
        ShapeGain = want;
        // Ramps over 0.05 s instead of jumping, so each Tick's new target changes smoothly.
        mixer.RampTo(inputs[0], (float)want, 0.05);
    }

    private void Play(IReadOnlyList<string> files, object id, string label, double from)
    {
        Generation++;
        Stop();
        var device = routing.PreviewDevice;
        if (device is null) { Error = "미리듣기 장치가 없어요 (설정 → 출력에서 고르기)"; return; }
        // Refuses a preview device that is also the main output.
        if (routing.PreviewConflict) { Error = "미리듣기 장치가 메인 출력과 같아서 막았어요 (행사장으로 나감)"; return; }
        if (!Open(device.Id)) return;
        Error = null;
        var parts = new List<(ISampleProvider Src, double Start)>();
        double at = 0, dur0 = 0;
        PreviewShape? shape;
        foreach (var f in files)
        {
            WaveStream stream;
            // Files that fail to open are skipped silently; an error is shown only if none opens.
            try { stream = Decoders.Open(f); }
            catch
            {
                continue;
            }
            // Only the first part honours the start offset; later clips play from their beginning.
            if (parts.Count == 0 && from > 0) stream.CurrentTime = TimeSpan.FromSeconds(from);
            double dur = Math.Max(0, stream.TotalTime.TotalSeconds - (parts.Count == 0 ? from : 0));
            if (parts.Count == 0) dur0 = dur;
            streams.Add(stream);
            ISampleProvider src;
            if (parts.Count == 0 && id is Track t)
            {
                // A fresh trim per track play; the chain captures it with the current rate and
                // Gain, so later Gain changes do not affect this play.
                trim = new() { Gain = TrimBox.Linear(GainFor?.Invoke(t) ?? 0), Tone = ToneFor?.Invoke(t) ?? TrackTone.Flat };
                var tb = trim; int rate = mixer!.Rate; var gain = Gain;
                chain = st => new VolumeSampleProvider(new TrimProvider(Decoders.ToMixer(st, rate), tb)) { Volume = gain };
                src = chain(stream);
            }
            else src = new VolumeSampleProvider(Decoders.ToMixer(stream, mixer!.Rate)) { Volume = Gain };
            parts.Add((src, at));
            // Parts start back to back: clips of 2 s and 3 s start at 0 and 2, giving Duration 5.
            at += dur;
        }
        if (parts.Count == 0) { Error = "파일을 열지 못했어요"; return; }
        fromStart = (shape = id is Track tt ? ShapeFor?.Invoke(tt) : null) is not null && Math.Abs(from - shape.Start) < 0.05;
        // Starts silent when a fade-in will apply, so ApplyShape ramps up from zero instead of
        // clicking.
        inputs = mixer!.AddScheduled(parts, Bus.Fx, fromStart && shape!.Fades(streams[0].TotalTime.TotalSeconds).In > 0 ? 0 : 1);
        doneFrames = 0; startAt = from; Kind = id; Title = label;
        // 단일 파일이면 남은 길이가 아니라 파일 전체 — 시작점으로 옮겨도 총 길이·남음이 맞게
        Duration = files.Count == 1 ? dur0 + from : at;
        Position = from;
        IsPlaying = true;
        ShapeGain = 1d;
        ApplyShape();
    }

    // 장치 모드 미리듣기 메터 — 행사장으로 나가는 경로(LevelAccumulator)와 분리된 자기 축적.
    private PeakTap? peakTap;
    /// <summary>
    /// All zeros when no device is open.
    /// </summary>
    public (float l, float r, float rmsL, float rmsR) TakePeak() =>
        peakTap?.Take() ?? (0, 0, 0, 0);

    private bool Open(string deviceId)
    {
        if (output is not null && openDevice == deviceId) return true;
        Close();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var device = enumerator.GetDevice(deviceId);
            // The mixer runs at the device mix rate; decoders are converted to it.
            mixer = new Mixer(device.AudioClient.MixFormat.SampleRate);
            // Shared mode with event sync and 80 ms latency.
            var w = new WasapiOut(device, AudioClientShareMode.Shared, true, 80);
            peakTap = new PeakTap(mixer);
            w.Init(new RealtimeWaveProvider(peakTap.ToWaveProvider()));
            w.Play();
            output = w; openDevice = deviceId;
            return true;
        }
        catch (Exception e)
        {
            Error = $"미리듣기 장치를 열지 못했어요 ({e.Message})";
            // Clears any half-built mixer or tap after the failure.
            Close();
            return false;
        }
    }

    private void Close()
    {
        // A failing Stop is ignored so disposal and the field reset still run.
        try { output?.Stop(); } catch { }
        output?.Dispose();
        output = null; mixer = null; peakTap = null; openDevice = null;
    }

    private void RoutingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => ValidateRoute();

    /// <summary>미리듣기 장치가 바뀌었거나 메인 출력과 같아지면 미리듣기를 끊는다. 에디터 주기(Tick) 또는 RoutingChanged 가 호출한다.</summary>
    public void ValidateRoute()
    {
        // While idle there is nothing to stop: Tick releases the device quietly.
        if (output is null || !IsPlaying) return;
        if (openDevice != routing.PreviewDevice?.Id || openDevice == routing.MainDeviceId)
        {
            // Closing too makes the next Play reopen on the newly routed device.
            Stop(); Close();
            Error = "출력 장치가 바뀌어 미리듣기를 멈췄어요";
        }
    }

    public void Tick()
    {
        ValidateRoute();
        if (mixer is null) return;
        while (mixer.Events.TryDequeue(out var ev))
        {
            // When the single input ends naturally and the shape has a loop, playback restarts at
            // the loop start; failed inputs are not looped.
            if (ev is MixEnded && IsPlaying && inputs.Count == 1 && ev.Input == inputs[0] && !ev.Input.Failed
                && Kind is Track lt && ShapeFor?.Invoke(lt) is { } lsh && LoopOf(lsh) is { } ll)
                SeekTo(ll.Start, true);   // 루프 구간이 있으면 끝나도 되감는다
            else if (ev is MixEnded && inputs.Remove(ev.Input)) doneFrames += ev.Input.FramesPlayed;
        }
        // While idle, the device stays open unless routing now points elsewhere.
        if (!IsPlaying) { if (openDevice != routing.PreviewDevice?.Id) Close(); return; }
        // Every scheduled part has ended, so the play is over.
        if (inputs.Count == 0) { Stop(); return; }
        // Example: startAt 10, rate 48000, 96000 frames played gives 12 s.
        Position = startAt + (doneFrames + inputs.Sum(i => i.FramesPlayed)) / (double)mixer.Rate;
        ApplyShape();
    }

    public void Dispose()
    {
        routing.PropertyChanged -= RoutingChanged;
        Stop();
        Close();
    }

    /// <summary>위치를 옮기는 동안 잠깐 끼우는 무음.</summary>
    private sealed class Silence(WaveFormat format) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = format;
        /// <summary>
        /// Always returns the full count, so the mixer never treats it as ended.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        { buffer.AsSpan(offset, count).Clear(); return count; }
    }

    /// <summary>URL 샘플 음을 내려받아 캐시한다.</summary>
    public static class Samples
    {
        public static string LocalPath(string url)
        {
            // The file name is the SHA-256 hex of the URL plus the path's extension, or .m4a, so
            // the same URL always maps to the same file.
            string ext = Path.GetExtension(new Uri(url).AbsolutePath); if (ext.Length == 0) ext = ".m4a";
            return Path.Combine(AppPaths.Cache("samples"), Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))) + ext);
        }
        // 같은 음을 두 번 다운받지 않도록 진행 중 작업도 모은다
        private static readonly Dictionary<string, System.Threading.Tasks.Task<string?>> inflight = new();
        public static System.Threading.Tasks.Task<string?> File(string url)
        {
            string local = LocalPath(url);
            if (System.IO.File.Exists(local)) return System.Threading.Tasks.Task.FromResult<string?>(local);
            lock (inflight)
            {
                // Concurrent calls for the same URL share one download task.
                if (inflight.TryGetValue(url, out var existing)) return existing;
                var task = System.Threading.Tasks.Task.Run(async () =>
                {
                    byte[]? data = await DrariRiaHttp.GetBytes(new Uri(url));
                    if (data is null || data.Length == 0) return null;
                    // Writing to .tmp and then moving means File.Exists only sees complete files.
                    await System.IO.File.WriteAllBytesAsync(local + ".tmp", data);
                    System.IO.File.Move(local + ".tmp", local, true);
                    return local;
                });
                inflight[url] = task;
                // The entry is removed on any completion, so a failed download (null) is retried
                // on the next call.
                task.ContinueWith(_ => { lock (inflight) inflight.Remove(url); });
                return task;
            }
        }
        /// <summary>캐시만 미리 채운다.</summary>
        public static void Prefetch(IEnumerable<string?> urls)
        {
            // Null URLs are skipped and the tasks are not awaited.
            foreach (var u in urls.OfType<string>())
                _ = File(u);
        }
    }
}

/// <summary>
/// Passes audio through unchanged while recording, for interleaved stereo, each channel's peak and
/// sum of squares; Take reads and resets them.
/// </summary>
public sealed class PeakTap : ISampleProvider
{
    private readonly ISampleProvider source;
    private float peakL, peakR, sumL, sumR, frames;
    public PeakTap(ISampleProvider source) => this.source = source;
    public WaveFormat WaveFormat => source.WaveFormat;
    public int Read(float[] buffer, int offset, int count)
    {
        int n = source.Read(buffer, offset, count);
        float l = 0, r = 0, sl = 0, sr = 0;
        // Samples are taken as left/right pairs; an odd trailing sample is not measured.
        for (int i = 0; i + 1 < n; i += 2)
        {
            float a = buffer[offset + i], b = buffer[offset + i + 1];
            l = Math.Max(l, Math.Abs(a)); r = Math.Max(r, Math.Abs(b));
            sl += a * a; sr += b * b;
        }
        if (l > Volatile.Read(ref peakL)) Volatile.Write(ref peakL, l);
        if (r > Volatile.Read(ref peakR)) Volatile.Write(ref peakR, r);
        Volatile.Write(ref sumL, Volatile.Read(ref sumL) + sl);
        Volatile.Write(ref sumR, Volatile.Read(ref sumR) + sr);
        Volatile.Write(ref frames, Volatile.Read(ref frames) + n / 2);
        return n;
    }
    public (float l, float r, float rmsL, float rmsR) Take()
    {
        // Each accumulator is swapped to zero. The last two values are sums of squares divided by
        // frames (mean square), or 0 when no frames were read.
        float f = Interlocked.Exchange(ref frames, 0);
        float sl = Interlocked.Exchange(ref sumL, 0), sr = Interlocked.Exchange(ref sumR, 0);
        return (Interlocked.Exchange(ref peakL, 0), Interlocked.Exchange(ref peakR, 0),
                f > 0 ? sl / f : 0, f > 0 ? sr / f : 0);
    }
}
