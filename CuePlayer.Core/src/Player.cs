using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using CuePlayer.Core.Audio;

namespace CuePlayer.Core;

public sealed partial class Player : Observable
{
    private const double OutFade = 1.0;
    public Analyzer Analyzer
    {
        get;
        set;
    }
    public PlayLog PlayLog
    {
        get;
        set;
    }
    public bool IsScrubbing
    {
        get;
        set;
    }
    public bool PadHolding => padHeldDecks.Count > 0;
    public PlaybackClock Clock { get; } = new();
    readonly AudioEngine audio;
    readonly SettingsStore settings;
    readonly List<Deck> decks = new();
    List<Track> queue = new();
    int index;
    int? cuedIndex;
    int? shuffleNext;
    // Decoded and timed one song ahead, so its start becomes a mixer
    // chain rather than a seek.
    (int Index, Track Track, Deck Deck)? prepared;
    bool autoAdvanced;
    // Loads a track paused at a position and offers it for resuming.
    public void PrepareResume(
        IReadOnlyList<Track> tracks, int i, double position, string listID)
    {
        // Resuming is offered only into an empty player, and an unreadable file is skipped
        // silently.
        if (i < 0 || i >= tracks.Count || decks.Count > 0 || Current != null) return;
        WaveStream stream;
        try { stream = Decoders.Open(tracks[i].Path); }
        catch { return; }
        queue = tracks.ToList();
        QueueListID = listID;
        index = i;
        var deck = new Deck(tracks[i], stream);
        // The paused deck is placed at the saved position without being attached. Play attaches it
        // later.
        stream.CurrentTime = TimeSpan.FromSeconds(position);
        deck.SeekBase = position;
        decks.Add(deck);
        ApplyLoudness(deck, 0);
        Current = tracks[i];
        Duration = stream.TotalTime.TotalSeconds;
        Format = FormatOf(deck);
        IsPlaying = false;
        Clock.Position = position;
        ResumeOffered = true;
        shuffleNext = PickShuffle();
        RaiseAll();
    }
    bool outHandled;
    bool endingAtOut;
    int ticks;
    readonly Dictionary<string, double[]> marks;
    readonly Dictionary<string, double> gains;
    readonly Dictionary<string, TrackTone> tones;
    readonly Dictionary<string, string> notes;
    readonly Dictionary<string, double[]> loops;
    readonly Dictionary<string, double[]> fades;
    readonly HashSet<string> stopAfter;
    bool announcing, holdForAnnouncement;
    bool padHold, padStopping;
    List<Deck> heldDecks = new List<Deck>();
    List<Deck> padHeldDecks = new List<Deck>();
    public Func<string, string, bool> SectionStop;
    bool loopReleased;

    public Player(AudioEngine audio, SettingsStore settings)
    {
        this.audio = audio;
        this.settings = settings;
        marks = new Dictionary<string, double[]>(
            settings.Get<Dictionary<string, double[]>>("trackMarks") ?? new Dictionary<string, double[]>(),
            StringComparer.OrdinalIgnoreCase);
        gains = new Dictionary<string, double>(
            settings.Get<Dictionary<string, double>>("trackGains") ?? new Dictionary<string, double>(),
            StringComparer.OrdinalIgnoreCase);
        tones = new Dictionary<string, TrackTone>(
            settings.Get<Dictionary<string, TrackTone>>("trackTones") ?? new Dictionary<string, TrackTone>(),
            StringComparer.OrdinalIgnoreCase);
        notes = new Dictionary<string, string>(
            settings.Get<Dictionary<string, string>>("trackNotes") ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);
        loops = new Dictionary<string, double[]>(
            settings.Get<Dictionary<string, double[]>>("trackLoops") ?? new Dictionary<string, double[]>(),
            StringComparer.OrdinalIgnoreCase);
        fades = new Dictionary<string, double[]>(
            settings.Get<Dictionary<string, double[]>>("trackFades") ?? new Dictionary<string, double[]>(),
            StringComparer.OrdinalIgnoreCase);
        stopAfter = new HashSet<string>(
            settings.Get<List<string>>("trackStopAfter") ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);
        backgroundDb = settings.Get("backgroundDB", -15.0);
        crossfade = settings.Get("crossfade", 3.0);
        fadeOutTime = settings.Get("fadeOutTime", 4.0);
        fadeInTime = settings.Get("fadeInTime", 0.0);
        normalize = settings.Get("normalize", false);
        loudnessTarget = SnapTarget(settings.Get("loudnessTarget", DefaultLoudnessTarget));
        loudnessRaise = settings.Get("loudnessRaise", false);
        normalizePads = settings.Get("normalizeSFX", true);
        skipLeadSilence = settings.Get("skipLeadSilence", false);
        mode = PlayModeNames.Parse(settings.Get<string>("mode"));
        audio.MixEvent += OnMixEvent;
        audio.MixerReplaced += () =>
        {
            // The old mixer is gone: its chained next track goes with it,
            // fading decks are dropped and the rest re-attach on next play.
            if (prepared is { } p)
            {
                prepared = null;
                CloseStream(p.Deck);
            }
            prepareSkip = null;
            foreach (var d in decks.ToList())
            {
                if (d.Retiring) Drop(d); else Detach(d);
            }
        };
    }

    Track current;
    public Track Current
    {
        get => current;
        private set => Set(ref current, value);
    }
    bool isPlaying;
    public bool IsPlaying
    {
        get => isPlaying;
        private set
        {
            if (!Set(ref isPlaying, value)) return;
            KeepAwake.Set("playing", value);
        }
    }
    bool isFadingOut;
    public bool IsFadingOut
    {
        get => isFadingOut;
        private set => Set(ref isFadingOut, value);
    }
    bool shuffle;
    bool resumeOffered;
    Track cued;
    double duration;
    AudioFormatInfo format;
    double crossfade, fadeOutTime, fadeInTime;
    bool normalize;
    PlayMode mode;
    PlayMode? modeBeforeRepeat;
    double loudnessTarget;
    bool loudnessRaise;
    bool normalizePads;

    public Track Cued
    {
        get => cued;
        private set => Set(ref cued, value);
    }

    public int RunSerial { get; private set; }

    public double Duration
    {
        get => duration;
        private set => Set(ref duration, value);
    }

    public AudioFormatInfo Format
    {
        get => format;
        private set => Set(ref format, value);
    }

    public bool ResumeOffered
    {
        get => resumeOffered;
        private set => Set(ref resumeOffered, value);
    }

    public int? OutputRate => audio.IsOpen ? audio.DeviceFormat?.SampleRate : null;

    public bool Shuffle
    {
        get => shuffle;
        set
        {
            if (!Set(ref shuffle, value)) return;
            shuffleNext = PickShuffle();
            Raise(nameof(Upcoming));
        }
    }

    public IReadOnlyList<Track> Queue => queue;

    public string QueueListID { get; private set; }

    public Track Upcoming => NextIndex() is { } i ? queue[i] : null;

    /// <summary>
    /// What loudness equalisation targets by default, in LUFS: the common
    /// streaming level. A listener can move this (the steps in
    /// <see cref="LoudnessTargets"/>) or allow raising quiet tracks instead
    /// of only turning hot ones down.
    /// </summary>
    public const double DefaultLoudnessTarget = -16.0;
    /// <summary>How far a track may be turned down to reach the target, in dB.</summary>
    public const double LoudnessCutMax = -12.0;
    /// <summary>How far quiet tracks may be raised, opt-in: that costs headroom.</summary>
    public const double LoudnessRaiseMax = 6.0;
    bool backgrounded;
    double backgroundDb;
    public const double LoopFromStart = -1;
    public const double LoopToEnd = -2;
    const double LoopEndMargin = 0.15; // keep a little so LoopEnd < Duration holds everywhere
    public const double LoopEndLead = 0.30; // stored and played a touch earlier, so a listener's pre-roll is heard
    public const double GainMin = -12, GainMax = 6; // dB, per track
    bool skipLeadSilence;
    public const double FadeMax = 20; // s, per fade control
    public double GainDb(string path) => gains.TryGetValue(path, out var db) ? db : 0;

    public void SetGain(string path, double db)
    {
        // Gains are clamped to -12..+6 dB and stored in half-dB steps. For example, 2.3 becomes
        // 2.5. Exactly 0 removes the entry.
        var stored = Math.Round(Math.Clamp(db, GainMin, GainMax) * 2) / 2;
        if (stored == 0) gains.Remove(path); else gains[path] = stored;
        settings.Set("trackGains", gains);
        foreach (var d in decks.Where(d => PathKey.Same(d.Track.Path, path))) ApplyTrim(d);
        if (prepared is { } p && PathKey.Same(p.Deck.Track.Path, path)) ApplyTrim(p.Deck);
        GainChanged?.Invoke();
    }

    void ApplyTrim(Deck d)
    {
        d.Trim.Gain = TrimBox.Linear(GainDb(d.Track.Path) + d.RaiseDb);
        d.Trim.Tone = Tone(d.Track.Path);
    }

    /// <summary>The tone telemetry of the track's deck; null while paused or
    /// while a pad holds the music.</summary>
    public ToneTelemetry ToneTelemetry(string path) =>
        IsPlaying && !PadHolding
            ? decks.LastOrDefault(d => PathKey.Same(d.Track.Path, path))?.Trim.Telemetry : null;

    public TrackTone Tone(string path) => tones.TryGetValue(path, out var t) ? t : TrackTone.Flat;

    public void SetTone(string path, TrackTone tone)
    {
        // A flat tone removes the entry, so only real changes are stored.
        var stored = tone.Sanitized();
        if (stored.IsFlat) tones.Remove(path); else tones[path] = stored;
        settings.Set("trackTones", tones);
        foreach (var d in decks.Where(d => PathKey.Same(d.Track.Path, path))) ApplyTrim(d);
        if (prepared is { } p && PathKey.Same(p.Deck.Track.Path, path)) ApplyTrim(p.Deck);
        GainChanged?.Invoke();
    }

    /// <summary>What a track will actually play at: its measured level, plus
    /// the equalisation gain, plus the offset the listener applies on top.</summary>
    public double OutputLevel(TrackAnalysis r, double db) => r.RmsDB + LoudnessGainDb(r) + db;
    public double InPoint(Track t) => t != null && marks.TryGetValue(t.Path, out var s) ? s[0] : 0;

    public bool SkipLeadSilence
    {
        get => skipLeadSilence;
        set
        {
            if (Set(ref skipLeadSilence, value)) settings.Set("skipLeadSilence", value);
        }
    }

    /// <summary>The track's effective in-point: the marked start when one is
    /// set, else, with lead silence skipping on, just before the measured
    /// lead-in ends.</summary>
    public double StartPoint(Track t)
    {
        if (t == null) return 0;
        // Only a positive in-mark overrides lead-silence skipping. A mark of 0 falls through to
        // it.
        if (marks.TryGetValue(t.Path, out var s) && s[0] > 0) return s[0];
        if (!skipLeadSilence || Analyzer is not { } a) return 0;
        var r = a.Result(t.Path);
        // With no analysis yet, playback starts at 0 now and a quiet analysis is requested for
        // next time.
        if (r == null) { a.AnalyzeQuietly(t.Path); return 0; }
        // A lead-in under 0.3 s isn't skipped. Longer ones are capped at 15 s, and playback starts
        // 0.05 s before the sound.
        return r.Lead >= 0.3 ? Math.Max(Math.Min(r.Lead, 15) - 0.05, 0) : 0;
    }

    public double? OutPoint(Track t) =>
        t != null && marks.TryGetValue(t.Path, out var s) && s.Length > 1 && s[1] > 0 ? s[1] : null;

    public bool HasMarks(Track t) => marks.ContainsKey(t.Path);

    public void SetInPoint()
    {
        if (Current is not { } t) return;
        double[] m = marks.TryGetValue(t.Path, out var s) ? (double[])s.Clone() : [0, -1];
        m[0] = Clock.Position;
        // An out-mark within 1 s after the new in-mark is cleared, so the span stays at least 1 s.
        if (m[1] > 0 && m[1] <= m[0] + 1) m[1] = -1;
        SaveMarks(t, m);
        EditChanged(t);
    }

    public void SetOutPoint()
    {
        if (Current is not { } t) return;
        double[] m = marks.TryGetValue(t.Path, out var s) ? (double[])s.Clone() : [0, -1];
        // An out-mark must lie more than 1 s after the in-mark. Otherwise the press is ignored.
        if (Clock.Position <= m[0] + 1) return;
        m[1] = Clock.Position;
        SaveMarks(t, m);
        EditChanged(t);
    }

    public void ClearMarks(Track t)
    {
        double oldStart = StartPoint(t);
        if (!marks.Remove(t.Path)) return;
        settings.Set("trackMarks", marks);
        EditChanged(t, oldStart);
        Raise(nameof(HasMarks));
    }

    void SaveMarks(Track t, double[] m)
    {
        // An in-mark near 0 with no out-mark is the same as no marks, so the entry is removed.
        if (m[0] <= 0.05 && m[1] < 0) marks.Remove(t.Path); else marks[t.Path] = m;
        settings.Set("trackMarks", marks);
        Raise(nameof(HasMarks));
    }

    public double FadeIn(Track t) => t != null && fades.TryGetValue(t.Path, out var f) ? f[0] : 0;

    public double FadeOut(Track t)
    {
        if (t == null) return 0;
        if (fades.TryGetValue(t.Path, out var f) && f.Length > 1 && f[1] >= 0) return f[1];
        // With no stored out-fade, a track with an out-mark gets a 1 s fade, and others get none.
        return OutPoint(t).HasValue ? OutFade : 0;
    }

    /// <summary>This track's fades as played, fitted together into its span so an
    /// entry and an exit that were each valid alone can't exceed it together. The
    /// span ends at the mark-out, else at the file length when that is known:
    /// given by the caller, or from the open stream.</summary>
    public (double FadeIn, double FadeOut) FittedFades(Track t, double? fileLength = null)
    {
        if (t == null) return (0, 0);
        // The length comes from the caller first. Otherwise it comes from the current track's
        // duration, or from any open deck of the same file.
        double? total = fileLength
            ?? (Current is { } c && PathKey.Same(c.Path, t.Path) && Duration > 0 ? Duration
                : decks.FirstOrDefault(d => PathKey.Same(d.Track.Path, t.Path)) is { } d
                    ? d.Stream.TotalTime.TotalSeconds : null);
        double? outMark = OutPoint(t);
        double span = outMark is { } o && (total is not > 0 || o < total.Value)
            ? o : (total is > 0 ? total.Value : double.PositiveInfinity);
        // The span is measured from the effective start, so a skipped lead-in or in-mark shortens
        // the room the fades share.
        return EditValues.FitFades(FadeIn(t), FadeOut(t), span - StartPoint(t));
    }

    public bool HasEdit(Track t) => marks.ContainsKey(t.Path) || fades.ContainsKey(t.Path);

    void EditChanged(Track t, double? oldStart = null)
    {
        bool isCurrent = Current is { } c && PathKey.Same(c.Path, t.Path);
        // A prepared track was timed before the edit; discard it when this
        // or the prepared track is the one being changed.
        if (prepared is { } p && (isCurrent || PathKey.Same(p.Track.Path, t.Path))) DiscardPrepared(true);
        if (!isCurrent) return;
        ResetOutFade(IsPlaying);
        if (Main is not { } m) return;
        SyncLoop(m);
        // Idle at the old start: follow the start to where the edit moved it,
        // so the track is ready to play from its new in-point.
        if (!IsPlaying && oldStart is { } before
            && Math.Abs(Clock.Position - before) < 0.05
            && Math.Abs(StartPoint(t) - before) > 0.005)
            Seek(StartPoint(t));
    }

    /// <summary>
    /// Both marks at once, so dragging the in-to-out bracket can never pass
    /// through an invalid state and silently drop the other end.
    /// </summary>
    public void SetMarks(Track t, double start, double? end)
    {
        start = Math.Max(start, 0);
        double oldStart = StartPoint(t);
        // The end is pushed to at least 1 s after the start, and -1 stores no end.
        marks[t.Path] = [start, end is { } e ? Math.Max(e, start + 1) : -1];
        SaveMarks(t, marks[t.Path]);
        EditChanged(t, oldStart);
        Raise(nameof(HasEdit));
    }

    /// <summary>A null out-fade follows the track's own default.</summary>
    public void SetFades(Track t, double fadeIn, double? fadeOut)
    {
        double i = Math.Round(Math.Clamp(fadeIn, 0, FadeMax), 1);
        // -1 stores "follow the default" rather than a zero fade.
        double o = fadeOut is { } f ? Math.Round(Math.Clamp(f, 0, FadeMax), 1) : -1;
        // The entry is dropped only when both fades are at their defaults.
        if (i < 0.05 && o < 0) fades.Remove(t.Path); else fades[t.Path] = [i, o];
        settings.Set("trackFades", fades);
        EditChanged(t);
        Raise(nameof(HasEdit));
    }

    /// <summary>Sets both loop ends at once; a range too short clears the loop.</summary>
    public void SetLoop(Track t, (double Start, double End)? r)
    {
        // A range of half a second or less clears the loop instead of storing it.
        if (r is not { } range || range.End <= range.Start + 0.5)
        {
            ClearLoop(t);
            return;
        }
        if (Current is { } c && PathKey.Same(c.Path, t.Path)) LoopReleased = false;
        SaveLoop(t, [Math.Max(range.Start, 0), range.End]);
    }

    public void ClearEdit(Track t)
    {
        ClearMarks(t);
        if (fades.Remove(t.Path))
        {
            settings.Set("trackFades", fades);
            EditChanged(t);
        }
        Raise(nameof(HasEdit));
    }

    public PreviewShape PreviewShapeOf(Track t)
    {
        double? loopStart = null;
        double? loopEnd = null;
        // A loop with only a start set (end -1) draws nothing. A LoopToEnd end shows a start but
        // no fixed end.
        if (loops.TryGetValue(t.Path, out var l) && l.Length == 2 && l[1] != -1)
        {
            loopStart = l[0] < 0 ? StartPoint(t) : l[0];
            loopEnd = l[1] >= 0 ? l[1] : null;
        }
        return new PreviewShape(StartPoint(t), OutPoint(t), FadeIn(t), FadeOut(t), loopStart, loopEnd);
    }

    /// <summary>
    /// The track's loop range, or null with no loop set or one spanning half
    /// a second or less.
    /// </summary>
    public (double Start, double End)? LoopRange(Track t) => LoopRangeOf(t, null);

    (double Start, double End)? LoopRangeOf(Track t, double? fileEnd)
    {
        if (t == null || !loops.TryGetValue(t.Path, out var l) || l.Length != 2) return null;
        // A negative start (LoopFromStart) follows the track's current effective start point.
        double s = l[0] < 0 ? StartPoint(t) : l[0];
        double e = l[1];
        if (e == LoopToEnd)
        {
            double dur = fileEnd ?? (Current == t && Duration > 0 ? Duration
                : decks.FirstOrDefault(d => PathKey.Same(d.Track.Path, t.Path)) is { } d ? d.Stream.TotalTime.TotalSeconds : 0);
            // With no length known yet, a loop running to the end cannot be placed and reads as no
            // loop.
            if (dur <= 0) return null;
            // LoopToEnd resolves to the mark-out when it lies inside the file. Otherwise it
            // resolves to the file end minus LoopEndMargin, so the loop end stays strictly before
            // the duration.
            double mark = OutPoint(t) is { } m && m < dur ? m : dur - LoopEndMargin;
            e = mark;
        }
        // A range of half a second or less is treated as no loop. For example, 10 to 10.4 gives
        // null.
        return (e > s + 0.5) ? (s, e) : null;
    }

    /// <summary>The start a listener set while the loop has no end yet.</summary>
    public double? LoopStartMark(Track t) =>
        t != null && loops.TryGetValue(t.Path, out var l) && l.Length == 2
        && l[1] == -1 && l[0] >= 0 ? l[0] : null;

    /// <summary>True while a loop is set up and the player hasn't pressed
    /// past its end: UI reads this for the indicator, never the flag alone.</summary>
    public bool IsLooping => !LoopReleased && LoopRange(Current) is var r && r != null && Clock.Position < r.Value.End + 0.12;

    public bool HasLoop(Track t) => loops.ContainsKey(t.Path);

    public void SetLoopStart()
    {
        if (Current is not { } t) return;
        double[] l = loops.TryGetValue(t.Path, out var o) ? (double[])o.Clone() : [0, -1];
        l[0] = Clock.Position;
        // A loop end within 0.5 s after the new start is cleared.
        if (l[1] >= 0 && l[1] <= l[0] + 0.5) l[1] = -1;
        if (l[1] == LoopToEnd) LoopReleased = false;
        SaveLoop(t, l);
    }

    public void SetLoopEnd()
    {
        if (Current is not { } t) return;
        // A new loop's start defaults to the current effective start.
        double[] l = loops.TryGetValue(t.Path, out var o) ? (double[])o.Clone() : [StartPoint(t), -1];
        // The stored end is 0.3 s later than the press, so the audio the listener heard just
        // before pressing is kept inside the loop.
        double end = Clock.Position + LoopEndLead;
        // The end must come more than 0.5 s after the loop start.
        if (Clock.Position <= (l[0] < 0 ? StartPoint(t) : l[0]) + 0.5) return;
        // The lead can carry the end past the track's real span.
        if (Duration > 0 && end >= Duration - 0.1) return;
        l[1] = end;
        SaveLoop(t, l);
        LoopReleased = false;
    }

    public void ClearLoopStart()
    {
        if (Current is not { } t || !loops.TryGetValue(t.Path, out var l) || l.Length != 2) return;
        // A loop with no end loses everything when its start is cleared.
        if (l[1] == -1) { ClearLoop(t); return; }
        // The start becomes "follow the track start".
        SaveLoop(t, [-1, l[1]]);
    }

    public void ClearLoopEnd()
    {
        if (Current is not { } t || !loops.TryGetValue(t.Path, out var l) || l.Length != 2) return;
        // Clearing the end leaves a loop that runs to the track's end.
        SaveLoop(t, [l[0], LoopToEnd]);
        LoopReleased = false;
    }

    public void ClearCurrentLoop() { if (Current is { } t) ClearLoop(t); }

    /// <summary>Whether the listener let the current loop go, so playback runs on
    /// past its end. Cleared when a loop end is set again and when the track changes.</summary>
    public bool LoopReleased
    {
        get => loopReleased;
        private set
        {
            if (!Set(ref loopReleased, value)) return;
            if (Main is { } m) SyncLoop(m);
        }
    }

    public void ToggleLoopRelease()
    {
        if (LoopRange(Current) == null) return;
        LoopReleased = !LoopReleased;
    }

    public void ClearLoop(Track t)
    {
        if (!loops.Remove(t.Path)) return;
        settings.Set("trackLoops", loops);
        // A playing loop stops catching the end; a pending seam stream is
        // dropped.
        foreach (var d in decks.Where(d => PathKey.Same(d.Track.Path, t.Path))) SyncLoop(d);
        EditChanged(t);
        Raise(nameof(HasLoop));
    }

    void SaveLoop(Track t, double[] l)
    {
        loops[t.Path] = l;
        settings.Set("trackLoops", loops);
        foreach (var d in decks.Where(d => PathKey.Same(d.Track.Path, t.Path))) SyncLoop(d);
        EditChanged(t);
        Raise(nameof(HasLoop));
    }

    void SyncLoop(Deck d)
    {
        var range = LoopRangeOf(d.Track, d.Stream.TotalTime.TotalSeconds);
        // Only the main deck honours a release. A fading or chained deck of the same file keeps
        // looping.
        bool on = range != null && !(d == Main && LoopReleased);
        // A moved range invalidates a seam stream opened for the old start.
        if (range is { } r && (d.Loop.Start != r.Start || d.Loop.End != r.End)) d.Loop.Pending = null;
        d.Loop.Start = range?.Start ?? 0;
        d.Loop.End = range?.End ?? 0;
        d.Loop.Active = on;
        if (!on) d.Loop.Pending = null;
    }

    // The loop's seam: shortly before the loop end this opens a second
    // stream at the loop start, for the loop to switch to at the seam.
    void CheckLoop(Deck m)
    {
        // The mixer counts loop jumps. A changed count means a jump took place since the last
        // tick.
        if (m.Loop.Jumps != m.LoopJumpsSeen)
        {
            // A jump happened: the streams before it are released, and the
            // track's playout handling starts over.
            m.LoopJumpsSeen = m.Loop.Jumps;
            // Only the newest seam stream is kept: it is the one now playing.
            DropLoopStreams(m, true);
            // After jumping back, the track is far from its end again, so end handling must be
            // able to fire anew.
            outHandled = autoAdvanced = false;
        }
        if (!IsPlaying || IsFadingOut || !m.Loop.Active || m.Loop.Pending != null
            || m.Loop.Fading || m.Mixer == null) return;
        double gap = m.Loop.End - Clock.Position;
        // The seam opens between 0.06 s and 1.5 s before the loop end. Any later and the decoder
        // might not be ready in time.
        if (gap > 0.06 && gap <= 1.5)
        {
            try
            {
                var stream = Decoders.Open(m.Track.Path);
                // Opened slightly before the loop start.
                stream.CurrentTime = TimeSpan.FromSeconds(Math.Max(m.Loop.Start - 0.06, 0));
                var prefetch = new Prefetch(Decoders.ToMixer(stream, m.Mixer.Rate), stream);
                m.LoopStreams.Add(prefetch);
                m.Loop.Pending = prefetch;
            }
            catch (Exception e) { Log.Write($"반복 준비 실패 {m.Track.Path}: {e.Message}"); }
        }
    }

    /// <summary>Releases a deck's loop streams, optionally keeping the newest;
    /// with a list given they are handed over to be disposed later.</summary>
    static void DropLoopStreams(Deck d, bool keepCurrent,
        List<IDisposable> later = null)
    {
        // keepCurrent holds on to only the most recently added stream. All the others are
        // released.
        var keep = keepCurrent && d.LoopStreams.Count > 0
            ? d.LoopStreams[^1] : null;
        foreach (var s in d.LoopStreams)
        {
            if (ReferenceEquals(s, keep)) continue;
            // With a list given, disposal is left to the caller, who runs it after the mixer swap.
            if (later == null) s.Dispose(); else later.Add(s);
        }
        d.LoopStreams.Clear();
        if (keep != null) d.LoopStreams.Add(keep);
    }

    public event Action GainChanged;

    /// <summary>
    /// Ducks or pauses the music for an announcement; returns whether the
    /// music was taken down.
    /// </summary>
    public bool BeginAnnouncement(MusicDuck duck)
    {
        announcing = true;
        if (!IsPlaying || duck == MusicDuck.Keep) return false;
        holdForAnnouncement = duck == MusicDuck.Pause;
        // Pause ducks to silence and a plain duck to 0.2, both over 0.45 s. Announcements still
        // mark "announcing" when nothing is playing, so the end call restores things.
        audio.Mixer.RampDuck(Duck.Announce, duck == MusicDuck.Pause ? 0f : 0.2f, 0.45);
        return true;
    }

    public void EndAnnouncement()
    {
        if (!announcing) return;
        announcing = false;
        holdForAnnouncement = false;
        // Decks held paused for the announcement resume only if playback is still on.
        if (IsPlaying) foreach (var d in heldDecks) Pause(d, false);
        heldDecks = new();
        audio.Mixer.RampDuck(Duck.Announce, 1f, 1.2);
    }

    /// <summary>
    /// The pad's music behaviour: take the music down for a pad that pauses
    /// or stops it, and bring it back up with null.
    /// </summary>
    public void PadDuck(PadMusic? padMode)
    {
        switch (padMode)
        {
            case PadMusic.Pause:
                if (!IsPlaying) return;
                padHold = true;
                audio.Mixer.RampDuck(Duck.Pad, 0f, LoopEndMargin);
                break;
            case PadMusic.Stop:
                if (!IsPlaying) return;
                padStopping = true;
                audio.Mixer.RampDuck(Duck.Pad, 0f, LoopEndMargin);
                break;
            case null:
                // Decks held for the pad resume only while the player is playing.
                if (IsPlaying) foreach (var d in padHeldDecks) Pause(d, false);
                padHeldDecks = new();
                padHold = false;
                audio.Mixer.RampDuck(Duck.Pad, 1f, 0.8);
                break;
        }
    }

    /// <summary>
    /// Music started by the listener's own action: play, resume, next or
    /// previous.
    /// </summary>
    public event Action UserMusicStart;

    void MusicTakesOver()
    {
        padHold = padStopping = false;
        padHeldDecks = new();
        // A listener's action takes the pad duck back to full at once.
        audio.Mixer.RampDuck(Duck.Pad, 1f, 0);
        UserMusicStart?.Invoke();
    }

    /// <summary>The level the pad duck is applying right now.</summary>
    public float PadDuckLevel => audio.Mixer.DuckGain(Duck.Pad);

    /// <summary>The fade envelope's own gain, relative to the deck's base level;
    /// -1 with nothing attached.</summary>
    public float FadeLevel =>
        Main is { Input: { } input, Mixer: { } mixer } m && m.Base > 0
            ? mixer.GainOf(input) / m.Base : -1;

    /// <summary>Plays from the supplied queue snapshot (display order).</summary>
    public void Play(IReadOnlyList<Track> tracks, int startAt, string listID = null)
    {
        if (startAt < 0 || startAt >= tracks.Count) return;
        // While playing, a file that can't be opened leaves the current song untouched.
        if (BlockedWhilePlaying(tracks[startAt], out var startNow)) return;
        queue = tracks.ToList();
        QueueListID = listID;
        index = startAt;
        MusicTakesOver();
        // When starting over a playing track, a short crossfade (at most 1.5 s) is used. From
        // silence, the configured fade-in is used.
        Start(IsPlaying ? QuickFade : FadeInTime, startNow);
    }

    /// <summary>The output is gone (another app took the card, the device
    /// changed, or something else failed mid-play): one stop instead of a
    /// crash, the position kept so Play resumes where it cut.</summary>
    public void OutputLost()
    {
        if (!IsPlaying && decks.Count == 0) return;
        PlayLog?.Paused();
        DiscardPrepared();
        var m = Main;
        // Every deck but the main one is dropped. The main one is paused so its position survives.
        foreach (var d in decks.ToList().Where(d => d != m)) Drop(d);
        if (m != null) Pause(m, true);
        ResetOutFade(false);
        IsFadingOut = false;
        IsPlaying = false;
        SaveResume();
        NowPlayingChanged?.Invoke();
    }

    /// <summary>Closes the current track and leaves the player empty.</summary>
    public void EjectCurrent()
    {
        // A track still open paused keeps its pause. Otherwise it ends as a stop.
        PlayLog?.Ended(PlayLog.OpenPaused ? PlayLogEnd.Pause : PlayLogEnd.Stop);
        DiscardPrepared();
        foreach (var d in decks.ToList()) Drop(d);
        IsFadingOut = false;
        IsPlaying = false;
        ResumeOffered = false;
        Cued = null;
        cuedIndex = null;
        Current = null;
        Clock.Position = 0;
        SaveResume();
        NowPlayingChanged?.Invoke();
    }

    public void TogglePlayPause()
    {
        // Paused with a song cued: play starts it, exactly as Next or
        // Previous would.
        if (cuedIndex is { } pickIndex)
        {
            index = pickIndex;
            MusicTakesOver();
            Start(FadeInTime);
            return;
        }
        // No audio in the mixer (a resume offered across a restart, say):
        // play the current track through the normal start path instead of
        // toggling nothing.
        if (Main == null && Current is { } cur
            && index < queue.Count && queue[index].Path == cur.Path)
        {
            if (Open(cur) is { } stream)
            {
                MusicTakesOver();
                Start(FadeInTime, stream);
            }
            else Problem?.Invoke($"‘{cur.Title}’ {Unreadable(cur)} · 재생하지 않고 멈췄어요");
            return;
        }
        if (Main is not { } m) return;
        if (IsPlaying)
        {
            // A pause during a crossfade leaves the last song alone; the
            // other deck is dropped.
            foreach (var d in decks.ToList().Where(d => d != m)) Drop(d);
            Pause(m, true);
            ResetOutFade(false);
            IsFadingOut = false;
            IsPlaying = false;
            PlayLog?.Paused();
            SaveResume();
        }
        else
        {
            // Paused at or within 0.2 s of the end: play restarts from the start point.
            if (Duration > 0 && Clock.Position >= PlayEnd - 0.2)
                Seek(StartPoint(Current));
            // The level the still-attached input had, so resuming inside the
            // out-fade doesn't come back louder than it left.
            float keep = m.Input is { Ended: false } at && m.Mixer is { } am && ReferenceEquals(am, audio.Mixer)
                ? am.GainOf(at) : float.PositiveInfinity;
            if (!Attach(m, Clock.Position, 0, true)) return;
            ResumeOffered = false;
            Cued = null;
            MusicTakesOver();
            var mixer = m.Mixer;
            var node = m.Input;
            // The track's own fade-in applies only when resuming at its start. Elsewhere only the
            // global fade-in does.
            bool playFromStart = Math.Abs(Clock.Position - StartPoint(Current)) < 0.05;
            float full = m.Base;
            double fadeIn = Math.Max(FadeInTime, playFromStart ? FittedFades(Current).FadeIn : 0);
            var entryCap = OutLevel(Clock.Position);
            if (entryCap is { } ecap)
                // Resuming inside the out-fade: come back at the fade's level
                // for this position.
                mixer.RampTo(node, Math.Min(keep, (float)ecap * m.Base), 0);
            else if (fadeIn > 0)
            {
                mixer.RampTo(node, 0, 0);
                mixer.RampTo(node, full, fadeIn);
            }
            else mixer.RampTo(node, full, 0);
            Pause(m, false);
            IsPlaying = true;
            if (Current is { } resumedCurrent)
                PlayLog?.Resumed(resumedCurrent, Clock.Position, QueueListID, Note(resumedCurrent.Path));
        }
        NowPlayingChanged?.Invoke();
    }

    /// <summary>Back to the start of the current track, honouring its in-point.</summary>
    public void RestartCurrent()
    {
        if (Current is not { } t) return;
        // A track that had entered its fade-out is brought back to full.
        if (IsFadingOut && Main is { } m && m.Input is { } input && m.Mixer is { } mixer)
        {
            IsFadingOut = false;
            mixer.RampTo(input, m.Base, 0);
        }
        Seek(StartPoint(t));
        if (!IsPlaying) TogglePlayPause();
    }

    /// <summary>
    /// Fade the current track over the configured time. Tapping again puts
    /// it back.
    /// </summary>
    public void FadeOut()
    {
        if (!IsPlaying || Main is not { } m || m.Input is not { } input || m.Mixer is not { } mixer) return;
        if (IsFadingOut)
        {
            IsFadingOut = false;
            mixer.RampTo(input, m.Base, 0.4);
            // The reprieve re-arms end handling, since the fade had taken it over.
            outHandled = false;
            endingAtOut = false;
            return;
        }
        IsFadingOut = true;
        // Other decks are cleared quickly so only the faded track remains.
        foreach (var d in decks.Where(d => d != m)) Retire(d, LoopEndLead);
        mixer.RampTo(input, 0, FadeOutTime);
    }

    /// <summary>
    /// After a stop: cues the current track again from its start when it is
    /// still in the queue, else seeks the playhead back to its start.
    /// </summary>
    bool CueAfterEnding()
    {
        // The current track is cued again only when it still sits at its queue slot. Otherwise the
        // playhead is just moved to its start.
        if (index >= 0 && index < queue.Count && Current is { } c
            && PathKey.Same(queue[index].Path, c.Path) && CueUp(index)) return true;
        Seek(StartPoint(Current));
        NowPlayingChanged?.Invoke();
        return false;
    }

    Track endingTrack;
    public Track EndingTrack { get => endingTrack; private set => Set(ref endingTrack, value); }

    /// <summary>The fading-out track closest to its end and the seconds it has
    /// left; null with none ending within the crossfade.</summary>
    public (Track Track, double Seconds)? Outgoing
    {
        get
        {
            (Track Track, double Seconds)? best = null;
            foreach (var d in decks.Where(d => d.Retiring))
            {
                double total = d.Stream.TotalTime.TotalSeconds;
                double end = OutPoint(d.Track) is { } o && o < total ? o : total;
                double left = end - PositionOf(d);
                // Only ends from 0.05 s up to the crossfade plus 0.6 s count.
                if (!double.IsFinite(left) || left <= 0.05 || left > Crossfade + 0.6) continue;
                if (best == null || left < best.Value.Seconds) best = (d.Track, left);
            }
            return best;
        }
    }

    /// <summary>Stops playback and cues the current track again from its start.</summary>
    public void StopAndEnd()
    {
        if (Current == null) return;
        PlayLog?.Ended(PlayLogEnd.Stop);
        if (IsPlaying)
        {
            var m = Main;
            foreach (var d in decks.ToList().Where(d => d != m)) Drop(d);
            if (m != null)
            {
                Pause(m, true);
                ResetOutFade(false);
                if (m.Input is { } i && m.Mixer is { } mix) mix.RampTo(i, m.Base, 0);
            }
            IsFadingOut = false;
            IsPlaying = false;
        }
        CueAfterEnding();
        SaveResume();
    }

    public void Next()
    {
        if (queue.Count == 0) return;
        // With no next track, Next wraps to the start of the queue.
        int i = NextIndex() ?? (index + 1) % queue.Count;
        // Paused: the skip is a pick, not a jump; play then offers exactly
        // this track.
        if (!IsPlaying && Current != null && CueUp(i)) return;
        // A skip onto a file the device can no longer read would cut the
        // playing track for silence; report and hold instead.
        if (BlockedWhilePlaying(queue[i], out var skipNow)) return;
        index = i;
        MusicTakesOver();
        Start(IsPlaying ? QuickFade : 0, skipNow);
    }

    public void Previous()
    {
        if (queue.Count == 0) return;
        // More than 3 s into a track, Previous restarts it instead of going back.
        if (Clock.Position > StartPoint(Current) + 3) { Seek(StartPoint(Current)); return; }
        // At the first track, Previous wraps only under repeat-all. Otherwise it stays on index 0.
        int i = index > 0 ? index - 1 : Mode == PlayMode.RepeatAll ? queue.Count - 1 : 0;
        if (!IsPlaying && Current != null && CueUp(i)) return;
        if (BlockedWhilePlaying(queue[i], out var backNow)) return;
        index = i;
        MusicTakesOver();
        Start(IsPlaying ? QuickFade : 0, backNow);
    }

    public void Seek(double t)
    {
        if (Main is not { } m) return;
        DiscardPrepared();
        t = Math.Max(0, t);
        // Through the mixer, so a seek never touches a stream the
        // playback thread may be reading at that moment. On a paused deck
        // the position is all that matters.
        if (m.Input is { } input && m.Mixer is { } mixer)
        {
            // A read that never answered can't be handed to a new stream;
            // the seek stops there.
            if (!StopAhead(m)) return;
            m.Stream.CurrentTime = TimeSpan.FromSeconds(t);
            // The read-ahead is built here rather than inside the replace callback, so the stream
            // is already seeked and opened before the swap.
            var ahead = new Prefetch(Decoders.ToMixer(m.Stream, mixer.Rate), null);
            var later = new List<IDisposable>();
            // Streams released during the swap are only collected in the callback and disposed
            // below, once Replace has returned.
            mixer.Replace(input, () => Source(m, m.Stream, mixer.Rate, t, ahead, later));
            foreach (var s in later) s.Dispose();
        }
        else if (!StopAhead(m)) return;
        else m.Stream.CurrentTime = TimeSpan.FromSeconds(t);
        m.SeekBase = t;
        Clock.Position = t;
        // Re-arm auto-advance only when the seek lands farther from the end than a crossfade plus
        // half a second.
        if (PlayEnd - t > Crossfade + 0.5) autoAdvanced = false;
        ResetOutFade(IsPlaying);
        // Landing inside the out-fade: the position's own fade level is the
        // ceiling.
        if (!IsFadingOut && OutLevel(t) is { } to && m is { Input: { } oi, Mixer: { } om })
            om.RampTo(oi, om.RampingUp(oi) ? (float)to * m.Base : Math.Min(om.GainOf(oi), (float)to * m.Base), 0);
        NowPlayingChanged?.Invoke();
    }

    public void Skip(double seconds)
    {
        if (Main == null) return;
        // Skips never land closer than 0.5 s to the end, so a skip can't finish the track by
        // itself.
        Seek(Math.Min(Math.Max(Clock.Position + seconds, 0), Math.Max(PlayEnd - 0.5, 0)));
    }

    public double Crossfade
    {
        get => crossfade;
        set
        {
            if (Set(ref crossfade, value)) settings.Set("crossfade", value);
        }
    }

    public double FadeOutTime
    {
        get => fadeOutTime;
        set
        {
            if (Set(ref fadeOutTime, value)) settings.Set("fadeOutTime", value);
        }
    }

    public double FadeInTime
    {
        get => fadeInTime;
        set
        {
            if (Set(ref fadeInTime, value)) settings.Set("fadeInTime", value);
        }
    }

    public PlayMode Mode
    {
        get => mode;
        set
        {
            if (!Set(ref mode, value)) return;
            settings.Set("mode", PlayModeNames.Raw(value));
            // Remember the last mode other than repeat-one.
            if (value != PlayMode.RepeatOne) modeBeforeRepeat = value;
            Raise(nameof(Upcoming));
        }
    }

    /// <summary>
    /// The mode repeat-one puts aside and brings back: the last other mode
    /// set, else the current one, else Continuous.
    /// </summary>
    public PlayMode ModeBeforeRepeat => modeBeforeRepeat ?? (mode == PlayMode.RepeatOne ? PlayMode.Continuous : mode);

    public bool Normalize
    {
        get => normalize;
        set
        {
            if (!Set(ref normalize, value)) return;
            settings.Set("normalize", value);
            ReapplyLoudness();
        }
    }

    /// <summary>Only the offered steps are accepted; any other value falls back
    /// to the default target.</summary>
    static double SnapTarget(double v) =>
        Array.Exists(LoudnessTargets, t => t == v) ? v : DefaultLoudnessTarget;

    public double LoudnessTarget
    {
        get => loudnessTarget;
        set
        {
            if (!Set(ref loudnessTarget, SnapTarget(value))) return;
            settings.Set("loudnessTarget", loudnessTarget);
            ReapplyLoudness();
        }
    }

    /// <summary>
    /// Whether equalisation may also raise quiet tracks, up to
    /// <see cref="LoudnessRaiseMax"/>.
    /// </summary>
    public bool LoudnessRaise
    {
        get => loudnessRaise;
        set
        {
            if (!Set(ref loudnessRaise, value)) return;
            settings.Set("loudnessRaise", value);
            ReapplyLoudness();
        }
    }

    /// <summary>
    /// Whether pads are normalized at all.
    /// </summary>
    public bool NormalizePads
    {
        get => normalizePads;
        set
        {
            if (!Set(ref normalizePads, value)) return;
            settings.Set("normalizeSFX", value);
        }
    }

    /// <summary>
    /// Recomputes every equalisation level after a settings change, for the
    /// playing decks and the prepared one.
    /// </summary>
    void ReapplyLoudness()
    {
        // Retiring decks keep fading, so only live decks and the prepared one are re-levelled.
        foreach (var d in decks.Where(d => !d.Retiring)) ApplyLoudness(d, LoopEndLead);
        if (prepared is { } p) ApplyLoudness(p.Deck, 0);
        GainChanged?.Invoke();
    }

    double QuickFade => Math.Min(Crossfade, 1.5);

    Deck Main => decks.LastOrDefault(d => !d.Retiring);

    string prepareSkip;

    /// <summary>Where playback ends for the current item: its mark-out, else
    /// its natural end.</summary>
    public double PlayEnd => Math.Min(OutPoint(Current) ?? Duration, Duration > 0 ? Duration : double.PositiveInfinity);

    /// <summary>The out-fade's level at a position of the current track, from 1
    /// down to 0 at the play end; null outside the out-fade or while looping.</summary>
    double? OutLevel(double pos)
    {
        double fadeOut = FittedFades(Current).FadeOut;
        double end = PlayEnd;
        // With no mark-out, an out-fade applies only when there is both a positive fade and a
        // known duration. An infinite end or an active loop has no out-fade.
        if ((!OutPoint(Current).HasValue && (!(fadeOut > 0) || !(Duration > 0)))
            || !double.IsFinite(end) || IsLooping || pos < end - fadeOut) return null;
        // Linear from 1 to 0 across the fade. For example, end 200, fade 4, pos 198 gives 0.5. The
        // floor of 0.1 s stops a zero fade from dividing by zero.
        return Math.Clamp((end - pos) / Math.Max(fadeOut, 0.1), 0, 1);
    }

    /// <summary>
    /// The gain that puts a measured track at the target, in dB: positive means
    /// it is amplified, negative that it is turned down. Zero when off or
    /// unmeasured. By default equalisation only turns a track down (letting a
    /// quiet one up is <see cref="LoudnessRaise"/>).
    /// </summary>
    public double LoudnessGainDb(TrackAnalysis r)
    {
        if (!Normalize || r == null) return 0;
        // An older measurement has no LUFS. Its estimate is used only to turn the track down,
        // never to raise it.
        if (r.V != 4)
            return Math.Min(0, LoudnessGainDb(ApproxLufs(r), LoudnessTarget, false));
        if (r.Lufs is not { } lufs) return 0;
        return LoudnessGainDb(lufs, LoudnessTarget, LoudnessRaise);
    }

    /// <summary>The pure rule: <see cref="Player.LoudnessGainDb(TrackAnalysis)"/>
    /// is this applied to a measurement, so the two can't say different things.</summary>
    public static double LoudnessGainDb(double lufs, double target, bool raise)
    {
        if (!double.IsFinite(lufs)) return 0;
        // The result is clamped to -12 dB down and, when raising is on, +6 dB up. For example,
        // target -16 against -8 LUFS gives -8, and against -30 LUFS with raising on gives +6.
        return Math.Clamp(target - lufs,
            LoudnessCutMax, raise ? LoudnessRaiseMax : 0);
    }

    /// <summary>An estimate of loudness for a measurement made by an older
    /// analysis version: its RMS level plus 2 dB.</summary>
    public static double ApproxLufs(TrackAnalysis r) => r.RmsDB + 2.0;

    /// <summary>Sets a deck's equalisation level, asking for an analysis when
    /// none is fresh, and ramps an attached deck to the new level.</summary>
    void ApplyLoudness(Deck d, double ramp)
    {
        double db = 0;
        if (Normalize && Analyzer is { } a)
        {
            // A fresh result is used directly. Otherwise the stale result serves now and a new
            // analysis follows.
            if (a.Fresh(d.Track.Path) is { } fresh) db = LoudnessGainDb(fresh);
            else
            {
                db = LoudnessGainDb(a.Result(d.Track.Path));
                a.Analyze(d.Track.Path, r =>
                {
                    // Only for a deck still playing or still prepared.
                    if (!Normalize || d.Retiring
                        || (!decks.Contains(d) && !(prepared is { } p && p.Deck == d))) return;
                    SetLoudness(d, LoudnessGainDb(r));
                    // No ramp is applied during a manual fade or the end fade, which own the gain
                    // then.
                    if (d.Input is { } i && d.Mixer is { } mx && !IsFadingOut && !endingAtOut
                        && !mx.Retarget(i, d.Base))
                        mx.RampTo(i, d.Base, 0.5);
                });
            }
        }
        SetLoudness(d, db);
        // Retiring decks and any fade in progress keep their own ramp, so only the stored level
        // changes.
        if (d.Input is not { } input || d.Mixer is not { } mixer
            || d.Retiring || IsFadingOut || endingAtOut) return;
        // A deck whose source is still ramping carries its own target; only a
        // plain one is ramped to the new value.
        if (!mixer.Retarget(input, d.Base)) mixer.RampTo(input, d.Base, ramp);
    }

    /// <summary>Splits a deck's level into a cut on its base gain and a raise
    /// carried by its trim.</summary>
    void SetLoudness(Deck d, double db)
    {
        // The negative part of the level goes on the base gain as linear amplitude, 10^(dB/20): -6
        // dB gives about 0.50, -12 dB about 0.25. Any positive part is left for the trim, so Base
        // never exceeds 1.
        d.Base = (float)Math.Pow(10, Math.Min(db, 0) / FadeMax);
        // A raise is carried by the trim's gain rather than the base. For example, +3 dB gives
        // Base 1 and RaiseDb 3.
        double raise = Math.Max(db, 0);
        // The trim is rebuilt only when the raise actually moves, so repeated equal levels cost
        // nothing.
        if (d.RaiseDb != raise) { d.RaiseDb = raise; ApplyTrim(d); }
    }

    public bool StopsAfter(Track t) => t != null && stopAfter.Contains(t.Path);

    public bool StopsAfter(string path) => stopAfter.Contains(path);

    public void ToggleStopAfter(IReadOnlyCollection<string> paths)
    {
        if (paths.Count == 0) return;
        // One decision for the whole selection: off only when every track
        // already carries the mark.
        bool mark = !paths.All(stopAfter.Contains);
        foreach (var p in paths)
            if (mark) stopAfter.Add(p); else stopAfter.Remove(p);
        settings.Set("trackStopAfter",
            stopAfter.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList());
        // The current track now stops: a prepared next track is discarded.
        if (mark && prepared.HasValue
            && Current is { } c && paths.Contains(c.Path, StringComparer.OrdinalIgnoreCase)) DiscardPrepared();
        Raise(nameof(StopsAfter));
    }

    /// <summary>
    /// Whether playback stops after <paramref name="t"/>: a per-track stop
    /// mark, or a list's section end. Under shuffle a section end is not
    /// reported.
    /// </summary>
    public bool EndsHere(Track t)
    {
        if (t == null) return false;
        if (stopAfter.Contains(t.Path)) return true;
        // Section ends follow list order, which shuffle doesn't have.
        if (Shuffle) return false;
        return SectionStop?.Invoke(t.Path, QueueListID) ?? false;
    }

    /// <summary>
    /// The section ends moved: a prepared next track is discarded when the
    /// current track now ends its run.
    /// </summary>
    public void SectionsChanged()
    {
        if (prepared is { } p && EndsHere(Current)) DiscardPrepared();
        Raise(nameof(StopsAfter));
    }

    /// <summary>
    /// The mode a song's own end acts on: continuous and repeat-all stop
    /// after a track that ends its run.
    /// </summary>
    PlayMode FinishMode =>
        Mode is PlayMode.Continuous or PlayMode.RepeatAll && EndsHere(Current)
        ? PlayMode.StopAfterEach : Mode;

    /// <summary>The seconds a track plays for: from its start point to its
    /// mark-out or file end. Null without a known length.</summary>
    public double? PlayLength(Track t, double? duration)
    {
        if (duration is not > 0) return null;
        double? limit = OutPoint(t);
        // The length is clipped to the file and measured from the effective start, never below 0.
        // For example, start 5, out 95, file 100 gives 90.
        return Math.Max(Math.Min(limit ?? duration.Value, duration.Value) - StartPoint(t), 0);
    }

    /// <summary>Seconds until playback stops on its own, following the queue
    /// through the crossfades. Null when paused, fading, looping, shuffling,
    /// or when a length is unknown.</summary>
    public double? SecondsUntilStop(System.Func<string, double?> durationOf)
    {
        if (!IsPlaying || IsFadingOut || Current == null || Duration <= 0) return null;
        if (Mode is PlayMode.RepeatOne || IsLooping) return null; // never ends on its own
        double ownEnd = Math.Max(PlayEnd - Clock.Position, 0);
        if (FinishMode == PlayMode.StopAfterEach) return ownEnd;
        // Shuffle has no ordered end.
        if (Shuffle) return null;
        int i = index;
        int guard = queue.Count;
        while (guard-- > 0)
        {
            if (++i >= queue.Count)
            {
                if (Mode != PlayMode.RepeatAll) return ownEnd;
                i = 0;
            }
            if (i == index) return null;
            var t = queue[i];
            if (t.Missing) continue;
            // A looping track never ends on its own.
            if (loops.TryGetValue(t.Path, out var lr) && lr.Length == 2 && lr[1] != -1) return null;
            var len = PlayLength(t, durationOf(t.Path));
            if (len == null) return null;
            // Each following track overlaps the one before by a crossfade. For example, lengths
            // 180 and 200 with a 3 s crossfade add 177 and 197.
            ownEnd += Math.Max(len.Value - Crossfade, 0);
            if (EndsHere(t)) return ownEnd; // a stop mark or a section end
        }
        return null;
    }

    /// <summary>The run ahead as blocks on a timeline, each entered a crossfade
    /// before the one before it ends, with where playback will stop, up to the
    /// horizon.</summary>
    public CueTimeline Timeline(Func<string, double?> durationOf,
        Func<string, string> section, double horizon = 1800)
    {
        var t = new CueTimeline();
        if (Current is not { } cur || index < 0 || index >= queue.Count)
            return t;
        bool cued = !IsPlaying && Cued is { } c && c.Equals(cur);
        t.State = cued ? "대기" : IsPlaying ? "" : "일시정지";
        bool looping = Mode == PlayMode.RepeatOne || IsLooping;
        // A cued track shows its whole play length. A playing or paused one shows only what
        // remains.
        double dt = cued
            ? PlayLength(cur, durationOf(cur.Path) ?? (Duration > 0 ? Duration : null)) ?? 0
            : Math.Max((double.IsFinite(PlayEnd) ? PlayEnd : Duration) - Clock.Position, 0);
        bool end = !looping && (EndsHere(cur) || Mode == PlayMode.StopAfterEach);
        t.Blocks.Add(new(cur.Title, 0, looping ? horizon : dt, section(cur.Path), true, cued, end, looping));
        if (looping) return t;
        bool shown = cued;
        if (end && !shown) { t.StopIn = dt; t.StopLabel = "정지"; }
        shown |= end;
        double cursor = dt;
        if (Shuffle)
        {
            // Under shuffle only the pick already made is shown.
            if (NextIndex() is { } k && k >= 0 && k < queue.Count
                && PlayLength(queue[k], durationOf(queue[k].Path)) is { } dk)
                t.Blocks.Add(new(queue[k].Title, shown ? cursor : Math.Max(cursor - Crossfade, 0), dk,
                    section(queue[k].Path), false, shown, false, false));
            return t;
        }
        int j = index;
        bool overtaken = false;
        for (int g = 0; g < queue.Count; g++)
        {
            if (cursor >= horizon) break;
            if (++j >= queue.Count)
            {
                // Running off the end without repeat-all means the queue itself ends the run.
                if (Mode != PlayMode.RepeatAll) { overtaken = true; break; }
                j = 0;
            }
            if (j == index) break;
            var tk = queue[j];
            if (tk.Missing) continue;
            if (PlayLength(tk, durationOf(tk.Path)) is not { } d) continue;
            // A looping track keeps on playing: it is the last, open block.
            bool tkLoops = loops.TryGetValue(tk.Path, out var lt) && lt.Length == 2 && lt[1] != -1;
            bool fin = EndsHere(tk) || Mode == PlayMode.StopAfterEach;
            // Once a stop is shown, later blocks start after it without overlap. Before that, each
            // block begins a crossfade before the previous one ends, never before 0.
            double start = shown ? cursor : Math.Max(cursor - Crossfade, 0);
            t.Blocks.Add(new(tk.Title, start, tkLoops ? horizon : d, section(tk.Path),
                false, shown, fin && !tkLoops, tkLoops));
            if (tkLoops) break;
            cursor = start + d;
            if (fin && !shown) { t.StopIn = cursor; t.StopLabel = "정지"; }
            shown |= fin;
        }
        // The queue runs out within the horizon: that is where it stops.
        if (overtaken && !shown)
        {
            if (t.StopIn is null && cursor <= horizon)
            {
                t.StopIn = cursor;
                t.StopLabel = "목록 끝";
            }
        }
        return t;
    }

    public string Note(string path) => notes.TryGetValue(path, out var n) ? n : null;

    public void SetNote(string path, string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) notes.Remove(path);
        else notes[path] = trimmed.Length > 120 ? trimmed.Substring(0, 120) : trimmed;
        settings.Set("trackNotes", notes);
        Raise(nameof(Note));
    }

    public bool Backgrounded
    {
        get => backgrounded;
        private set => Set(ref backgrounded, value);
    }

    /// <summary>
    /// The Effects view assigns itself so the voiceover can ask about
    /// running pads. Null until then, which counts as no pads.
    /// </summary>
    public EffectPads EffectPads { get; set; }

    /// <summary>
    /// Whether the music is ducked: the pads' voiceover while pads play,
    /// else the background duck.
    /// </summary>
    public bool VoiceoverActive => EffectPads is { AnyPlaying: true } effects
        ? effects.Voiceover
        : Backgrounded;

    public double BackgroundDb
    {
        get => backgroundDb;
        // If a mark-out lies beyond the known file length, the file length is used as the span
        // instead. With neither known, the span is unbounded, so only the individual fade limits
        // apply.
        set
        {
            if (!Set(ref backgroundDb, value)) return;
            settings.Set("backgroundDB", value);
            if (Backgrounded)
                audio.Mixer.RampDuck(Duck.Background, TrimBox.Linear(value), 0.4);
            EffectPads?.RefreshVoiceoverLevel();
        }
    }

    /// <summary>
    /// The background duck's level in dB while it is on or still moving;
    /// null while it is at rest.
    /// </summary>
    public double? VoiceoverDb
    {
        get
        {
            float g = audio.Mixer.DuckGain(Duck.Background);
            // The level is reported while backgrounded or while the duck is still recovering (gain
            // below 0.999). The floor on the gain keeps the log finite.
            return Backgrounded || g < 0.999f
                ? 20 * Math.Log10(Math.Max(g, 0.0001)) : null;
        }
    }

    /// <summary>
    /// While pads are playing, toggles their voiceover instead; otherwise
    /// this is the standalone background duck.
    /// </summary>
    public void ToggleBackground()
    {
        if (EffectPads is { AnyPlaying: true } effects)
        {
            effects.ToggleVoiceover();
            return;
        }
        Backgrounded = !Backgrounded;
        audio.Mixer.RampDuck(Duck.Background,
            Backgrounded ? TrimBox.Linear(BackgroundDb) : 1, 1.0);
    }

    bool CueUp(int n)
    {
        if (n < 0 || n >= queue.Count) return false;
        var track = queue[n];
        WaveStream stream;
        try { stream = Decoders.Open(track.Path); }
        catch { return false; }
        PlayLog?.Ended(PlayLogEnd.Pause);
        DiscardPrepared();
        // Cueing replaces everything that was loaded with a single paused deck.
        foreach (var d in decks.ToList()) Drop(d);
        index = n;
        double startAt = StartPoint(track);
        var deck = new Deck(track, stream);
        stream.CurrentTime = TimeSpan.FromSeconds(startAt);
        deck.SeekBase = startAt;
        decks.Add(deck);
        ApplyLoudness(deck, 0);
        Current = track;
        Cued = track;
        // RunSerial changes whenever a new song run begins, including cues.
        RunSerial++;
        cuedIndex = null;
        IsPlaying = false;
        IsFadingOut = false;
        ResumeOffered = false;
        LoopReleased = false;
        autoAdvanced = outHandled = endingAtOut = false;
        Duration = stream.TotalTime.TotalSeconds;
        Format = FormatOf(deck);
        Clock.Position = startAt;
        shuffleNext = PickShuffle();
        Analyzer?.Analyze(track.Path, null);
        SaveResume();
        Raise(nameof(Upcoming));
        NowPlayingChanged?.Invoke();
        return true;
    }

    public ResumeState SavedResume => settings.Get<ResumeState>("resume");

    public void RemoveFromQueue(IEnumerable<string> paths, bool stopCurrent = false)
    {
        var set = paths.Select(PathKey.Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool Removed(Track t) => set.Contains(PathKey.Normalize(t.Path));
        if (stopCurrent && Current is { } playing && Removed(playing)) EjectCurrent();
        if (queue.Count == 0) return;
        // Kept tracks are counted before the removal so the index can be rebuilt afterwards.
        int keptBefore = queue.Take(Math.Min(index, queue.Count)).Count(t => !Removed(t));
        bool currentGone = Current is { } cur && Removed(cur);
        queue.RemoveAll(Removed);
        int at = Current is { } now ? queue.IndexOf(now) : -1;
        // If the current track stays, its new position is used. If it was removed, the index
        // points at the last kept track before it (-1 when none was). Otherwise the old index is
        // clamped into the shorter queue.
        index = at >= 0 ? at : currentGone ? keptBefore - 1 : Math.Min(index, Math.Max(queue.Count - 1, 0));
        if (Cued is { } c && Removed(c))
        {
            Cued = null;
            cuedIndex = null;
        }
        shuffleNext = PickShuffle();
        Raise(nameof(Upcoming));
    }

    public void SyncQueue(IReadOnlyList<Track> tracks)
    {
        var playable = tracks.Where(t => !t.Missing).ToList();
        if (Current is not { } cur) return;
        int at = playable.IndexOf(cur);
        if (at < 0) return;
        if (playable.SequenceEqual(queue) && at == index) return;
        // These are captured before the queue changes, since Upcoming reads the old order.
        bool cuedWasNext = !Shuffle && Cued != null && Cued.Equals(Upcoming);
        bool cuedIsCurrent = Cued != null && Cued.Equals(Current);
        queue = playable;
        index = at;
        shuffleNext = PickShuffle();
        if (Cued is { } c && !cuedIsCurrent)
        {
            int k = playable.IndexOf(c);
            // A cued "next" track follows the new next track rather than staying on the old file.
            if (cuedWasNext && NextIndex() is { } next)
            {
                cuedIndex = next;
                Cued = queue[next];
            }
            else if (k >= 0) cuedIndex = k;
            else
            {
                Cued = null;
                cuedIndex = null;
            }
        }
        // A prepared track no longer next, or no longer at its recorded slot, is discarded.
        if (prepared is { } p
            && (NextIndex() != p.Index || p.Index >= queue.Count || !queue[p.Index].Equals(p.Track)))
            DiscardPrepared();
        Raise(nameof(Upcoming));
    }

    public event Action NowPlayingChanged;

    bool FadeStopDone(Deck m)
    {
        Pause(m, true);
        if (m.Input is { } input && m.Mixer is { } mixer) mixer.RampTo(input, m.Base, 0);
        IsFadingOut = false;
        IsPlaying = false;
        endingAtOut = false;
        PlayLog?.Ended(PlayLogEnd.Fade);
        return CueAfterEnding();
    }

    void OnMixEvent(MixEvent e)
    {
        if (e is MixAdvanced adv)
        {
            // The mixer moved on to the chained next track by itself.
            if (adv.NextInput is not { } nextInput || nextInput.Tag is not Deck next) return;
            if (adv.Input.Tag is not Deck old || old != Main) return;
            var was = prepared;
            prepared = null;
            // The prepared record normally gives the index. If not, the track's place in the queue
            // is used, falling back to 0.
            index = was is { } p && p.Deck == next ? p.Index : Math.Max(0, queue.IndexOf(next.Track));
            decks.Remove(old);
            CloseStream(old);
            DropLoopStreams(old, false);
            PlayLog?.Ended(PlayLogEnd.Natural);
            Began(next, next.SeekBase);
        }
        else if (e is MixEnded ended && ended.Input?.Tag is Deck d && ended.Input == d.Input)
        {
            // Only the main deck ending during playback drives state. Any other deck that finishes
            // is simply dropped.
            bool main = d == Main && IsPlaying;
            // A read failure stops everything rather than advancing, so the failure is visible.
            if (main && ended.Input.Failed) { TrackFailed(d); return; }
            if (main && IsFadingOut) { FadeStopDone(d); return; }
            if (main)
            {
                endingAtOut = false;
                TrackFinished(d);
                return;
            }
            if (d.Retiring || d != Main) Drop(d);
        }
    }

    void TrackFailed(Deck d)
    {
        OutputLost();
        Problem?.Invoke($"‘{d.Track.Title}’ 파일을 읽지 못해 멈췄어요 · 다음 곡으로 넘어가지 않아요");
    }

    void TrackFinished(Deck m)
    {
        PlayLog?.Ended(PlayLogEnd.Natural);
        PlayMode finishMode = FinishMode;
        if (finishMode == PlayMode.StopAfterEach)
        {
            // Stop-after-each cues the next track paused. If that can't be opened, the finished
            // one stays loaded at its end.
            if (NextIndex() is { } next && CueUp(next)) return;
            // Paused at the song's end, so Play has something loaded.
            Pause(m, true);
            if (m.Input is { } input) m.Mixer.RampTo(input, m.Base, 0);
            IsPlaying = false;
            NowPlayingChanged?.Invoke();
            return;
        }
        if (finishMode == PlayMode.RepeatOne)
        {
            // Play the track again from its own start point.
            outHandled = false;
            double restart = StartPoint(Current);
            double fadeIn = FittedFades(Current).FadeIn;
            // A fade-in restarts from silence. Otherwise the track restarts at its base level.
            float gain = fadeIn > 0 ? 0 : m.Base;
            // A deck that has left the current mixer, or whose input has ended, must be attached
            // afresh at the restart point. A live one is silenced, then seeked in place.
            bool detached = m.Input == null || m.Mixer != audio.Mixer || m.Input.Ended;
            if (!detached) m.Mixer.RampTo(m.Input, 0, 0);
            if (!Attach(m, restart, gain, false)) return;
            if (detached)
            {
                Clock.Position = restart;
                NowPlayingChanged?.Invoke();
            }
            else
            {
                Seek(restart);
                m.Mixer.RampTo(m.Input, gain, 0);
            }
            if (fadeIn > 0) m.Mixer.RampTo(m.Input, m.Base, fadeIn);
            RunSerial++;
            if (Current is { } cur) PlayLog?.SongStarted(cur, restart, QueueListID, Note(cur.Path));
            return;
        }
        if (NextIndex() is { } n)
        {
            index = n;
            Start(0);
            return;
        }
        // At the end of the queue with nothing next, the player empties and the resume record is
        // cleared.
        Drop(m);
        IsPlaying = false;
        Current = null;
        SaveResume();
        NowPlayingChanged?.Invoke();
    }

    public event Action<string> Problem;

    static WaveStream Open(Track t)
    {
        if (!File.Exists(t.Path)) return null;
        try { return Decoders.Open(t.Path); }
        catch (Exception e)
        {
            Log.Write($"못 여는 곡 {t.Path}: {e.Message}");
            return null;
        }
    }

    static string Unreadable(Track t) =>
        !File.Exists(t.Path) ? "파일을 찾을 수 없어요" : "파일을 열 수 없어요";

    /// <summary>While playing, a track that can't be opened is reported and
    /// the current song keeps playing.</summary>
    bool BlockedWhilePlaying(Track t, out WaveStream opened)
    {
        opened = IsPlaying ? Open(t) : null;
        // When not playing, the unopened track is left for Start to handle through MissingStop.
        if (!IsPlaying || opened != null) return false;
        Problem?.Invoke($"‘{t.Title}’ {Unreadable(t)} · 지금 곡은 그대로 나와요");
        return true;
    }

    void MissingStop(int i)
    {
        var track = queue[i];
        PlayLog?.Ended(PlayLogEnd.Pause);
        DiscardPrepared();
        foreach (var d in decks.ToList()) Drop(d);
        index = i;
        Current = track;
        Cued = track;
        RunSerial++;
        cuedIndex = null;
        IsPlaying = false;
        IsFadingOut = false;
        ResumeOffered = false;
        LoopReleased = false;
        autoAdvanced = outHandled = endingAtOut = false;
        // A missing track is shown as current with no length, so the failure is visible where it
        // stopped.
        Duration = 0;
        Format = null;
        Clock.Position = 0;
        SaveResume();
        Raise(nameof(Upcoming));
        NowPlayingChanged?.Invoke();
        Problem?.Invoke($"‘{track.Title}’ {Unreadable(track)} · 재생하지 않고 멈췄어요");
    }

    void Start(double fade, WaveStream opened = null)
    {
        LoopReleased = false;
        prepareSkip = null;
        var track = queue[index];
        DiscardPrepared();
        var stream = opened ?? Open(track);
        if (stream == null)
        {
            MissingStop(index);
            return;
        }
        var deck = new Deck(track, stream);
        double startAt = StartPoint(track);
        // The start is solo when there is no fade, or when nothing else is sounding. Only a solo
        // start may reopen the device at the new file's rate.
        bool solo = fade == 0 || decks.All(d => d.Input == null || IsPaused(d));
        // The longer of the requested fade and the track's own fitted fade-in wins.
        double fadeIn = Math.Max(fade, FittedFades(track, stream.TotalTime.TotalSeconds).FadeIn);
        ApplyLoudness(deck, 0);
        // With a fade-in, the deck joins at gain 0 and is ramped up below. Otherwise it joins at
        // its base level.
        if (!Attach(deck, startAt, fadeIn > 0 ? 0 : deck.Base, solo))
        {
            // If the output can't be opened, the new stream is closed and the player stops,
            // keeping its place.
            stream.Dispose();
            OutputLost();
            return;
        }
        // Every earlier deck fades out over the crossfade, with at least 0.08 s so a cut doesn't
        // click.
        foreach (var d in decks.ToList()) Retire(d, Math.Max(fade, 0.08));
        decks.Add(deck);
        if (fadeIn > 0) deck.Mixer.RampTo(deck.Input, deck.Base, fadeIn);
        Began(deck, startAt);
    }

    void Began(Deck deck, double startAt)
    {
        var track = deck.Track;
        // A chained deck arrives here without having been added by Start.
        if (!decks.Contains(deck)) decks.Add(deck);
        Analyzer?.Analyze(track.Path, null);
        Current = track;
        IsPlaying = true;
        ResumeOffered = false;
        IsFadingOut = false;
        Cued = null;
        cuedIndex = null;
        autoAdvanced = false;
        outHandled = false;
        endingAtOut = false;
        Duration = deck.Stream.TotalTime.TotalSeconds;
        Format = FormatOf(deck);
        Clock.Position = startAt;
        shuffleNext = PickShuffle();
        // The next track is analysed ahead, so its level is known by the time it starts.
        if (NextIndex() is { } next) Analyzer?.Analyze(queue[next].Path, null);
        Raise(nameof(Upcoming));
        Raise(nameof(OutputRate));
        NowPlayingChanged?.Invoke();
        RunSerial++;
        PlayLog?.SongStarted(track, startAt, QueueListID, Note(track.Path));
    }

    /// <summary>Puts a deck into the mixer at a position, opening the output
    /// first when needed; a solo start may reopen it at the file's rate.</summary>
    bool Attach(Deck deck, double position, float gain, bool solo)
    {
        bool fxSounding = audio.IsOpen && audio.Mixer.HasSound(i => i.Bus == Bus.Fx);
        // The output is (re)opened when it isn't ready, or for a solo start whose file rate
        // differs from the mixer. It is not reopened while pads sound on the effects bus, since
        // reopening would cut them.
        if (!audio.ReadyForSound || solo && !fxSounding && audio.ResolveRate(deck.FileRate) != audio.Mixer.Rate)
        {
            if (!audio.Open(deck.FileRate, false)) return false;
        }
        // A deck already live in the current mixer is reused rather than added twice.
        if (deck.Input != null && deck.Mixer == audio.Mixer && !deck.Input.Ended) return true;
        var mixer = audio.Mixer;
        // A stuck read-ahead must be stopped or swapped before the stream is seeked. If the file
        // can't be reopened, the attach fails.
        if (!StopAhead(deck)) return false;
        deck.Stream.CurrentTime = TimeSpan.FromSeconds(position);
        deck.SeekBase = position;
        ApplyTrim(deck);
        deck.Input = mixer.Add(Source(deck, deck.Stream, mixer.Rate, position), Bus.Music, gain, 0);
        deck.Input.Tag = deck;
        deck.Mixer = mixer;
        return true;
    }

    void Detach(Deck d)
    {
        // The position is frozen before the mixer links go, since PositionOf falls back to
        // SeekBase once Input is null.
        d.SeekBase = PositionOf(d);
        d.Input = null;
        d.Mixer = null;
    }

    void Drop(Deck d)
    {
        if (d.Input is { } input) d.Mixer?.Remove(input);
        decks.Remove(d);
        if (prepared?.Deck == d) prepared = null;
        CloseStream(d);
        DropLoopStreams(d, false);
    }

    void Retire(Deck d, double seconds)
    {
        d.Retiring = true;
        // A paused deck has nothing to fade and is let go at once.
        if (d.Input is { } input && d.Mixer is { } mixer && !IsPaused(d))
        {
            mixer.RampTo(input, 0, seconds);
            return;
        }
        Drop(d);
    }

    void Pause(Deck d, bool paused)
    {
        if (d.Input is { } input) d.Mixer?.SetPaused(input, paused);
    }

    bool IsPaused(Deck d) =>
        d.Input == null || d.Mixer == null || !d.Mixer.HasSound(i => i == d.Input);

    /// <summary>
    /// Playhead = where the source was last seeked, plus frames played at the mixer's rate, minus
    /// the time the loop has jumped back. For example, SeekBase 10, 96000 frames at 48000 Hz and
    /// Shift 0 gives 12 s. A detached deck reports its SeekBase unchanged.
    /// </summary>
    double PositionOf(Deck d) =>
        d.Input is { } input && d.Mixer is { } mixer
            ? d.SeekBase + (double)input.FramesPlayed / mixer.Rate - d.Loop.Shift
            : d.SeekBase;

    ISampleProvider Source(Deck d, WaveStream stream, int rate, double position,
        Prefetch ahead = null, List<IDisposable> later = null)
    {
        // Rebuilding a source starts the loop afresh: no shift, no pending seam, no fade. Old seam
        // streams are disposed now, or passed to "later" when the caller must dispose them outside
        // the mixer swap.
        DropLoopStreams(d, false, later);
        d.Loop.Shift = 0;
        d.Loop.Pending = null;
        d.Loop.Fading = false;
        SyncLoop(d);
        if (ahead == null)
        {
            // Remember whether the deck's own stream was passed in, because StopAhead may swap
            // d.Stream for a fresh one.
            bool own = stream == d.Stream;
            // Throwing here aborts the mixer's replacement build. It is thrown only when the
            // reopen fails.
            if (!StopAhead(d)) throw new IOException("파일 읽기가 걸려 다시 열지 못함");
            // A stuck stream was swapped for a fresh one.
            if (own) stream = d.Stream;
            ahead = new Prefetch(Decoders.ToMixer(stream, rate), null);
        }
        d.Ahead = ahead;
        // Order of the chain: read-ahead, then loop switching, then per-track trim (gain and
        // tone).
        return new TrimProvider(new LoopProvider(d.Ahead, d.Loop, position), d.Trim);
    }

    /// <summary>Stops a deck's read-ahead. When its read is stuck, the deck gets
    /// a freshly opened stream and the stuck one is closed once it returns;
    /// false when the file can't be opened again.</summary>
    static bool StopAhead(Deck d)
    {
        var ahead = d.Ahead;
        if (ahead == null) return true;
        // Disposing asks the read-ahead to stop. Stopped tells whether its read actually returned.
        ahead.Dispose();
        if (ahead.Stopped)
        {
            d.Ahead = null;
            return true;
        }
        WaveStream fresh;
        try { fresh = Decoders.Open(d.Track.Path); }
        catch (Exception e)
        {
            Log.Write($"걸린 원본 대신 새로 열기 실패: {e.Message}");
            return false;
        }
        // The stuck stream may still be inside a read on the playback thread, so it is handed to
        // the read-ahead to close only after that read returns.
        var stuck = d.Stream;
        d.Stream = fresh;
        d.Ahead = null;
        try { ahead.DisposeWhenStopped(stuck); }
        catch (Exception e) { Log.Write($"걸린 원본 닫기 실패: {e.Message}"); }
        return true;
    }

    static void CloseStream(Deck d)
    {
        var ahead = d.Ahead;
        d.Ahead = null;
        try
        {
            if (ahead != null)
            {
                ahead.Dispose();
                // A read-ahead still inside a read owns the stream's closing. Disposing it here
                // would pull it out from under that read.
                if (!ahead.Stopped)
                {
                    ahead.DisposeWhenStopped(d.Stream);
                    return;
                }
            }
            // The close is timed, because a decoder close can block.
            using (HangWatch.Mark("곡 닫기"))
            {
                d.Stream.Dispose();
            }
        }
        catch (Exception e) { Log.Write($"곡 닫기 실패: {e.Message}"); }
    }

    static AudioFormatInfo FormatOf(Deck d)
    {
        var wf = d.Stream.WaveFormat;
        string ext = Path.GetExtension(d.Track.Path).TrimStart('.').ToUpperInvariant();
        string codec = ext switch
        {
            "M4A" or "MP4" or "AAC" => "AAC",
            "AIF" => "AIFF",
            _ => ext,
        };
        // Bit depth is reported only for PCM containers. Compressed formats report 0.
        int bits = d.Stream is WaveFileReader or AiffFileReader ? wf.BitsPerSample : 0;
        return new AudioFormatInfo(codec, wf.SampleRate, bits, wf.Channels);
    }

    /// <summary>Without crossfade, chains the next track onto the current one
    /// shortly before its end, so the two play gaplessly.</summary>
    void PrepareNextIfNeeded()
    {
        // Gapless chaining is used only with no crossfade and a plain ending: no mark-out, no
        // out-fade, no loop, no manual fade. Any of those needs the ending handled by the engine,
        // not the mixer.
        bool skip = prepared.HasValue || Crossfade != 0 || !IsPlaying || IsFadingOut
            || OutPoint(Current).HasValue || FadeOut(Current) > 0 || IsLooping;
        if (skip || FinishMode is not (PlayMode.Continuous or PlayMode.RepeatAll)
            || NextIndex() is not { } next || PlayEnd - Clock.Position >= 2
            || Main is not { Input: { } input, Mixer: { } mixer }) return;
        // A next track with its own fade-in needs the normal start path, which ramps it.
        if (FadeIn(queue[next]) > 0) return;
        var track = queue[next];
        // This key records a failed preparation so the attempt isn't retried every tick. A
        // different track, rate or output mode makes a new key.
        string key = $"{next}|{track.Path}|{mixer.Rate}|{audio.Exclusive}";
        if (key == prepareSkip) return;
        if (!File.Exists(track.Path))
        {
            prepareSkip = key;
            return;
        }
        WaveStream stream;
        try { stream = Decoders.Open(track.Path); }
        catch
        {
            prepareSkip = key;
            return;
        }
        // Exclusive output cannot resample, so a track at another rate can't be chained. It starts
        // through the normal path, which reopens the device.
        if (audio.ResolveRate(stream.WaveFormat.SampleRate) != mixer.Rate && audio.Exclusive)
        {
            stream.Dispose();
            prepareSkip = key;
            return;
        }
        var deck = new Deck(track, stream);
        double startAt = StartPoint(track);
        // Seeking only when needed keeps a zero start from touching the stream.
        if (startAt > 0) stream.CurrentTime = TimeSpan.FromSeconds(startAt);
        deck.SeekBase = startAt;
        ApplyLoudness(deck, 0);
        ApplyTrim(deck);
        // The chained input starts at full base gain, since a chained start has no fade.
        deck.Input = mixer.Chain(input, Source(deck, stream, mixer.Rate, startAt), deck.Base);
        deck.Input.Tag = deck;
        deck.Mixer = mixer;
        prepared = (next, track, deck);
    }

    void DiscardPrepared(bool keepIfStarted = false)
    {
        if (prepared is not { } p) return;
        // Unchain returns false once the mixer has already moved onto the chained track. In that
        // case it has started and may be kept.
        bool started = Main is { Input: { } input, Mixer: { } mixer } && !mixer.Unchain(input);
        // An edit to a chained track that is already sounding leaves it in place rather than
        // cutting the audio.
        if (started && keepIfStarted) return;
        prepared = null;
        CloseStream(p.Deck);
    }

    int? NextIndex()
    {
        if (queue.Count == 0) return null;
        if (Shuffle) return shuffleNext;
        if (index + 1 < queue.Count) return index + 1;
        return Mode == PlayMode.RepeatAll ? 0 : null;
    }

    int? PickShuffle()
    {
        // Shuffle needs at least two tracks and never picks the current one.
        if (!Shuffle || queue.Count <= 1) return null;
        var others = Enumerable.Range(0, queue.Count).Where(i => i != index).ToList();
        return others[Random.Shared.Next(others.Count)];
    }

    void SaveResume()
    {
        if (Current is not { } t)
        {
            settings.Remove("resume");
            return;
        }
        // The position is rounded to 10 ms for storage.
        settings.Set("resume", new ResumeState(t.Path, Math.Round(Clock.Position, 2),
            queue.Select(q => q.Path).ToList(), index, QueueListID));
    }

    public static readonly double[] LoudnessTargets = [-14, -16, -18, -20];

    sealed class Deck
    {
        public MixInput Input;
        public Mixer Mixer;
        public double SeekBase;
        public float Base;
        public double RaiseDb;
        public readonly TrimBox Trim;
        public readonly LoopState Loop;
        public readonly List<Prefetch> LoopStreams;
        public Prefetch Ahead;
        public int LoopJumpsSeen;
        public bool Retiring;

        public Deck(Track track, WaveStream stream)
        {
            Track = track;
            Stream = stream;
            Base = 1f;
            Trim = new TrimBox();
            Loop = new LoopState();
            LoopStreams = new List<Prefetch>();
        }

        public Track Track { get; }
        public WaveStream Stream { get; set; }
        public int FileRate => Stream.WaveFormat.SampleRate;
    }
}
