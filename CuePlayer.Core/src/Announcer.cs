/*
 * Turns text into spoken announcements and plays them with optional start and end chimes on the
 * main mixer, on a separate lobby output, or on both. Text is split into sentence chunks, and each
 * chunk is synthesized by the DrariRia service or the TestSpeak hook. The chunk audio files are
 * cached under hashed names, then joined and loudness-normalized into one WAV. Background work
 * hands results back through the synchronization context captured at construction, and a
 * cancellation source plus a per-broadcast Guid let stale completions and mixer events be ignored.
 * Favorites, scheduled announcements and a broadcast log are persisted alongside, and Tick fires
 * due schedules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CuePlayer.Core.Audio;
using CuePlayer.Core.Cloud;

namespace CuePlayer.Core;

public sealed class Announcer : Observable
{
    private readonly AudioEngine audio;
    private readonly SettingsStore settings;
    private readonly System.Threading.SynchronizationContext? context;
    private readonly string logFile;
    private readonly string schedulesFile;
    private readonly string broadcastLogFile;
    /// <summary>
    /// Identifies the broadcast currently on air; mixer inputs are tagged with it, and end events
    /// carrying any other token are ignored. Finish clears it.
    /// </summary>
    private Guid? onAirToken;
    /// <summary>
    /// Cancellation source of the latest Broadcast call; generation callbacks compare their own
    /// source against it and drop their result when a newer call or Stop replaced it.
    /// </summary>
    private CancellationTokenSource? job;
    /// <summary>
    /// Throttles Tick so its schedule scan runs at most once every half second.
    /// </summary>
    private DateTime lastScheduleCheck;
    private AnnounceStatus status;
    private string? failure;
    private string? notice;
    private string voiceID;
    private string chimeSetID;
    private double tempo;
    private TtsStyle style;
    private MusicDuck musicMode;
    private bool chime;
    private bool previewPreparing;
    private AnnounceTab tab;
    /// <summary>
    /// Newest first and capped at eight entries by Remember; not persisted, so it starts empty each
    /// run.
    /// </summary>
    private List<Announcement> recent;
    private List<Announcement> favorites;
    private List<ScheduledAnnouncement> schedules;
    /// <summary>
    /// Broadcast history, newest first, capped at 300 entries by AppendLog and mirrored to the JSON
    /// file at broadcastLogFile.
    /// </summary>
    private List<BroadcastLog> log;
    /// <summary>
    /// Set only when the current broadcast goes to the lobby output alone; then the lobby's Ended
    /// event, not mixer events, decides when the broadcast finishes.
    /// </summary>
    private Guid? lobbyOnlyToken;

    public const string NoSpeechMessage = "읽을 글자가 없어요 (기호·이모지만으로는 방송할 수 없어요)";
    public const string MembersOnlyMessage = "방송은 valritia 회원 전용이에요 · 설정 → valritia 계정에서 로그인해 주세요";
    /// <summary>
    /// Used as the token when CloudToken is null but TestSpeak is set; SynthesizeUnshared compares
    /// against it to call TestSpeak instead of the HTTP service.
    /// </summary>
    private const string TestToken = "smoke-test-voice";

    public static string? CloudToken { get; set; }

    /// <summary>
    /// Receives the remaining balance reported by each successful service call. It is invoked
    /// directly from the synthesis continuation, not through Post, so handlers may run off the UI
    /// thread.
    /// </summary>
    public static event Action<int>? BalanceChanged;

    public Player? Player { get; set; }

    public Previewer? Previewer { get; set; }

    /// <summary>
    /// Mixer inputs of the broadcast on air; OnMixEvent removes each one as it ends and calls
    /// Finish when the list becomes empty.
    /// </summary>
    private List<MixInput> airing = new();
    private string draft = "";
    private string scheduleDraft = "";
    private string scheduleHour = "";
    private string scheduleMinute = "";
    private readonly BroadcastOut lobby = new();
    /// <summary>
    /// Decoded streams feeding the scheduled mixer inputs; they must stay open while the mixer
    /// reads them and are disposed only in Finish.
    /// </summary>
    private List<NAudio.Wave.WaveStream> streams = new();
    /// <summary>
    /// Generation counter per favorite. A synthesized file may replace the favorite's stored voice
    /// only if it carries the latest ticket, so an older, slower synthesis cannot overwrite a newer
    /// one.
    /// </summary>
    private readonly Dictionary<Announcement, int> favoriteGen = new();

    public Announcer(AudioEngine audio, SettingsStore settings)
    {
        this.audio = audio;
        this.settings = settings;
        // Captured once; Post marshals background results to this context, so the instance should
        // be built on the thread that owns the bound properties.
        context = SynchronizationContext.Current;
        lobby.Ended += OnLobbyEnded;
        logFile = Path.Combine(AppPaths.Logs, "CuePlayer-방송기록.log");
        schedulesFile = Path.Combine(AppPaths.Roaming, "schedules.json");
        broadcastLogFile = Path.Combine(AppPaths.Roaming, "broadcast-log.json");
        // Falls back to the first entry of Voices when no voice was saved.
        voiceID = settings.Get<string>("ttsVoice") ?? Voices[0].Id;
        double savedTempo = settings.Get<double>("ttsTempo2", 0.92);
        // A saved tempo outside 0.7–1.25 is discarded; for example, a stored 1.5 loads as 0.92.
        tempo = savedTempo >= 0.7 && savedTempo <= 1.25 ? savedTempo : 0.92;
        style = TtsStyleNames.Parse(settings.Get<string>("ttsStyle"));
        musicMode = ModeNames.ParseDuck(settings.Get<string>("ttsMusic"));
        chime = settings.Get<bool>("ttsChimeOn", true);
        chimeSetID = settings.Get<string>("ttsChimeSet") ?? "dingdong-vibraphone";
        recent = new();
        favorites = settings.Get<List<Announcement>>("ttsFavorites") ?? new();
        schedules = LoadFile<List<ScheduledAnnouncement>>(schedulesFile) ?? new();
        log = LoadFile<List<BroadcastLog>>(broadcastLogFile) ?? new();
        audio.MixEvent += OnMixEvent;
        // If the mixer is swapped mid-broadcast, the broadcast state is ended at once instead of
        // waiting for end events from inputs added to the earlier mixer.
        audio.MixerReplaced += () =>
        {
            if (Status == AnnounceStatus.OnAir) Finish();
        };
        // Pending schedules left Preparing or Failed by an earlier run get a fresh synthesis
        // attempt.
        foreach (var item in schedules.Where(s => s.IsPending && s.State != ScheduleState.Ready).ToList())
            Prepare(item.Id);
        UpdateKeepAwake();
    }

    public string Draft
    {
        get => draft;
        set => Set(ref draft, value, nameof(Draft));
    }

    public AnnounceStatus Status
    {
        get => status;
        private set
        {
            // IsBusy is derived from Status, so listeners are told it may have changed too.
            if (Set(ref status, value, nameof(Status))) Raise(nameof(IsBusy));
        }
    }

    public string? Failure
    {
        get => failure;
        private set
        {
            // Only a new, non-empty failure text is written to the log; clearing it or setting the
            // same text again is not logged.
            if (!string.IsNullOrEmpty(value) && value != failure) Log.Write("방송 실패: " + value);
            Set(ref failure, value, nameof(Failure));
        }
    }

    public string? Notice
    {
        get => notice;
        set => Set(ref notice, value, nameof(Notice));
    }

    public bool IsBusy => Status is AnnounceStatus.Generating or AnnounceStatus.OnAir;

    public bool PreviewPreparing
    {
        get => previewPreparing;
        private set => Set(ref previewPreparing, value, nameof(PreviewPreparing));
    }

    public AnnounceTab Tab
    {
        get => tab;
        set => Set(ref tab, value, nameof(Tab));
    }

    public string VoiceID
    {
        get => voiceID;
        set
        {
            if (Set(ref voiceID, value, nameof(VoiceID))) settings.Set("ttsVoice", value);
        }
    }

    public double Tempo
    {
        get => tempo;
        set
        {
            // The value is rounded to three decimals before comparison and storage (0.92049
            // becomes 0.92). Tempo is formatted into the synthesis cache keys, so this also limits
            // how many distinct keys arise.
            if (Set(ref tempo, Math.Round(value, 3), nameof(Tempo))) settings.Set("ttsTempo2", tempo);
        }
    }

    public TtsStyle Style
    {
        get => style;
        set
        {
            if (Set(ref style, value, nameof(Style))) settings.Set("ttsStyle", TtsStyleNames.Raw(value));
        }
    }

    public MusicDuck MusicMode
    {
        get => musicMode;
        set
        {
            if (Set(ref musicMode, value, nameof(MusicMode))) settings.Set("ttsMusic", ModeNames.Raw(value));
        }
    }

    public bool Chime
    {
        get => chime;
        set
        {
            if (Set(ref chime, value, nameof(Chime))) settings.Set("ttsChimeOn", value);
        }
    }

    public string ChimeSetID
    {
        get => chimeSetID;
        set
        {
            if (Set(ref chimeSetID, value, nameof(ChimeSetID))) settings.Set("ttsChimeSet", value);
        }
    }

    /// <summary>
    /// An unknown stored chime id falls back to the first chime set.
    /// </summary>
    public ChimeSet CurrentChimeSet => ChimeSet.All.FirstOrDefault(c => c.Id == ChimeSetID) ?? ChimeSet.All[0];

    public IReadOnlyList<Announcement> Recent => recent;

    public IReadOnlyList<Announcement> Favorites => favorites;

    public IReadOnlyList<ScheduledAnnouncement> Schedules => schedules;

    public IReadOnlyList<BroadcastLog> BroadcastLogs => log;

    public string LogFilePath => logFile;

    /// <summary>
    /// Earliest pending schedule, or null when none is pending.
    /// </summary>
    public ScheduledAnnouncement? NextSchedule => schedules.Where(s => s.IsPending).MinBy(s => s.Date);

    public string ScheduleDraft
    {
        get => scheduleDraft;
        set => Set(ref scheduleDraft, value, nameof(ScheduleDraft));
    }

    public string ScheduleHour
    {
        get => scheduleHour;
        set
        {
            // ScheduleDate is computed from hour and minute, so its change is announced here.
            if (Set(ref scheduleHour, value, nameof(ScheduleHour))) Raise(nameof(ScheduleDate));
        }
    }

    public string ScheduleMinute
    {
        get => scheduleMinute;
        set
        {
            if (Set(ref scheduleMinute, value, nameof(ScheduleMinute))) Raise(nameof(ScheduleDate));
        }
    }

    public DateTime? ScheduleDate
    {
        get
        {
            // Returns null unless both fields parse as whole numbers within 0–23 and 0–59.
            if (!int.TryParse(ScheduleHour, out var hour) || !int.TryParse(ScheduleMinute, out var minute)
                || hour < 0 || hour > 23 || minute < 0 || minute > 59)
                return null;
            return Resolve(DateTime.Today.AddHours(hour).AddMinutes(minute), DateTime.Now);
        }
    }

    /// <summary>
    /// Places the hour and minute of time onto today's date and moves the result to tomorrow unless
    /// it is strictly later than now. With now at 14:30:20, a time of 14:30 or 09:00 resolves to
    /// tomorrow, and 15:00 resolves to today.
    /// </summary>
    public static DateTime Resolve(DateTime time, DateTime now)
    {
        var at = now.Date.AddHours(time.Hour).AddMinutes(time.Minute);
        return at <= now ? at.AddDays(1) : at;
    }

    /// <summary>
    /// Returns the text before the first space of the matching voice's Name; "system" and unknown
    /// ids get fixed labels.
    /// </summary>
    public static string VoiceName(string id)
    {
        if (id == "system") return "기본 음성";
        return Voices.FirstOrDefault(v => v.Id == id)?.Name.Split(' ')[0] ?? "목소리";
    }

    /// <summary>
    /// Tabs other than Instant and Scheduled do nothing.
    /// </summary>
    public void Submit()
    {
        switch (Tab)
        {
            case AnnounceTab.Instant:
                Broadcast();
                return;
            case AnnounceTab.Scheduled:
                ScheduleFromDraft();
                return;
        }
    }

    /// <summary>
    /// text and voice default to the draft and the selected voice. scheduledTempo and
    /// scheduledStyle override the current settings, and chime is an id passed to ChimeFor. The
    /// checks run in order: output device, empty text or generation already running (silently
    /// ignored), no speakable characters, then membership.
    /// </summary>
    public void Broadcast(string? text = null, string? voice = null, BroadcastKind kind = BroadcastKind.Instant,
        double? scheduledTempo = null, TtsStyle? scheduledStyle = null, string? chime = null)
    {
        if (ToHall && !audio.MainAvailable)
        {
            Failure = "출력 장치를 연결한 뒤 다시 방송해 주세요";
            Status = AnnounceStatus.Failed;
            return;
        }
        var t = (text ?? Draft).Trim();
        if (t.Length == 0 || Status == AnnounceStatus.Generating) return;
        if (!HasSpeech(t))
        {
            // While something is on air, a rejected request only sets Notice, so the running
            // broadcast keeps its OnAir status instead of turning Failed.
            if (Status == AnnounceStatus.OnAir)
            {
                Notice = NoSpeechMessage;
                return;
            }
            Failure = NoSpeechMessage;
            Status = AnnounceStatus.Failed;
            return;
        }
        if (!IsMember)
        {
            if (Status == AnnounceStatus.OnAir)
            {
                Notice = MembersOnlyMessage;
                return;
            }
            Failure = MembersOnlyMessage;
            Status = AnnounceStatus.Failed;
            return;
        }
        // A new broadcast replaces the one on air. The old audio stops now, before the new speech
        // has been synthesized.
        if (Status == AnnounceStatus.OnAir) Stop();
        var v = voice ?? VoiceID;
        // The draft is cleared afterwards only when the spoken text equals the trimmed draft,
        // including when the caller passed that same text explicitly.
        bool fromDraft = t == Draft.Trim();
        double tm = scheduledTempo ?? Tempo;
        TtsStyle st = scheduledStyle ?? Style;
        // A ticket is taken now so this synthesis may refresh the favorite's stored voice, and any
        // earlier synthesis still in flight for the same favorite loses.
        int? favTicket = favorites.Contains(new Announcement(t, v)) ? FavoriteTicket(new Announcement(t, v)) : null;
        Status = AnnounceStatus.Generating;
        Failure = null;
        Notice = null;
        var cts = new CancellationTokenSource();
        job = cts;
        // Runs synchronously up to the first await inside Synthesize, then continues in the
        // background; results come back only through Post.
        _ = Generate();

        async Task Generate()
        {
            string path;
            try
            {
                path = await Synthesize(t, v, tm, st);
            }
            catch (Exception e)
            {
                // Cancellation by Stop or by a newer broadcast ends quietly with no failure shown.
                if (cts.IsCancellationRequested) return;
                // Service, HTTP and timeout errors get a user-facing reason from Reason; any other
                // exception shows its own message.
                var reason = e is DrariRiaException or System.Net.Http.HttpRequestException or TaskCanceledException
                    ? Reason(e) : e.Message;
                Post(() =>
                {
                    // A newer Broadcast or a Stop replaced job meanwhile, so this result is
                    // dropped.
                    if (job != cts) return;
                    Failure = reason;
                    Status = AnnounceStatus.Failed;
                });
                return;
            }
            // The synthesized file stays in the cache even though this cancelled broadcast does
            // not play it.
            if (cts.IsCancellationRequested) return;
            Post(() =>
            {
                if (job != cts) return;
                Remember(new Announcement(t, v));
                if (favTicket is int ticket) KeepIfLatest(path, new Announcement(t, v), ticket);
                if (fromDraft) Draft = "";
                PlayWithChime(path, t, v, kind, chime);
            });
        }
    }

    /// <summary>
    /// TaskCanceledException is what an HTTP timeout surfaces as, hence the no-response message;
    /// other transport errors are reported as lost connectivity.
    /// </summary>
    private static string Reason(Exception e) => e switch
    {
        DrariRiaException cloud => cloud.Message,
        TaskCanceledException => "valritia 음성 서버가 응답하지 않아요",
        _ => "인터넷 연결이 안 돼요",
    };

    /// <summary>
    /// Cancels a pending generation, pulls this broadcast's inputs from the mixer and stops the
    /// lobby output. Finish runs for both Generating and OnAir and returns Status to Idle.
    /// </summary>
    public void Stop()
    {
        job?.Cancel();
        job = null;
        foreach (var input in airing) audio.Mixer.Remove(input);
        airing = new();
        lobby.Stop();
        if (IsBusy) Finish();
    }

    /// <summary>
    /// The log entry is written before playback is attempted, so it exists even if OnAir then fails
    /// to open a file or device.
    /// </summary>
    private void PlayWithChime(string voicePath, string text, string voice, BroadcastKind kind, string? chimeID = null)
    {
        AppendLog(text, voice, kind);
        Player?.PlayLog?.Announce(text, BroadcastLog.KindName(kind), Player.QueueListID);
        var set = ChimeFor(chimeID, Chime, CurrentChimeSet);
        OnAir(set == null ? null : ChimeSet.File(set.Start), voicePath, set == null ? null : ChimeSet.File(set.End));
    }

    /// <summary>
    /// "none" forces no chime. A known id wins over the settings. A null or unknown id falls back
    /// to the current set, but only when chimes are enabled; an unknown id with enabled false gives
    /// null.
    /// </summary>
    public static ChimeSet? ChimeFor(string? id, bool enabled, ChimeSet current)
    {
        if (id == "none") return null;
        if (id != null)
        {
            var found = ChimeSet.All.FirstOrDefault(c => c.Id == id);
            if (found != null) return found;
        }
        return enabled ? current : null;
    }

    public OutputRouting? Output { get; set; }

    public ChannelRouter LobbyRouter => lobby.Router;

    /// <summary>
    /// Null when there is no routing, no broadcast split, or a routing conflict. Otherwise it holds
    /// the lobby device id (which may be null), its name, its channel, and whether the broadcast
    /// goes to the lobby only.
    /// </summary>
    private System.Nullable<System.ValueTuple<string, string, int, bool>> Split
    {
        get
        {
            var o = Output;
            if (o == null || !o.IsBroadcastSplit || o.BroadcastConflict) return null;
            return (o.BroadcastDevice?.Id, o.BroadcastDevice?.Name,
                o.BroadcastChannel, o.BroadcastOnly);
        }
    }

    private bool ToHall
    {
        get {
            var split = Split;
            // Without a split, or with a split that is not lobby-only, announcements play in the
            // main hall.
            return split is null || !split.Value.Item4;
        }
    }

    /// <summary>방송이 행사장에 실려 있는지 — 지금 나가는 중인지와는 달라요.</summary>
    public bool OnAirToHall => Status == AnnounceStatus.OnAir && airing.Count > 0;

    private void OnAir(string? start, string voice, string? end)
    {
        var s = Split;
        bool toHall = ToHall;
        // A lobby-only broadcast without a lobby device has nowhere to play, so it fails before
        // any file is opened.
        if (s != null && s.Value.Item4 && s.Value.Item1 == null)
        {
            Failure = "방송 출력(로비) 장치가 연결되어 있지 않아요 · 설정 → 출력";
            Status = AnnounceStatus.Failed;
            return;
        }
        NAudio.Wave.WaveStream? startChime = null, speech = null, endChime = null;
        try
        {
            speech = Decoders.Open(voice);
            if (start != null) startChime = Decoders.Open(start);
            if (end != null) endChime = Decoders.Open(end);
        }
        catch
        {
            startChime?.Dispose();
            speech?.Dispose();
            Failure = "음성 파일을 열지 못했어요";
            Status = AnnounceStatus.Failed;
            return;
        }
        // The main device is opened at the speech file's sample rate when it is not ready yet.
        if (toHall && !audio.ReadyForSound && !audio.Open(speech.WaveFormat.SampleRate, false))
        {
            startChime?.Dispose(); speech.Dispose(); endChime?.Dispose();
            Failure = "출력 장치를 열지 못했어요";
            Status = AnnounceStatus.Failed;
            return;
        }

        // The speech starts 0.35 s before the start chime ends, but never earlier than 0.3 s in. A
        // 1.2 s chime puts the speech at 0.85 s; a 0.5 s chime gives max(0.15, 0.3) = 0.3 s.
        double intro = startChime == null ? 0 : System.Math.Max(startChime.TotalTime.TotalSeconds - 0.35, 0.3);
        // The end chime follows the speech after a 0.25 s pause; with intro 0.85 and 4.0 s of
        // speech it starts at 5.1 s.
        double outroAt = intro + speech.TotalTime.TotalSeconds + 0.25;
        Status = AnnounceStatus.OnAir;

        // 음악 에이전트에게 우리가 말하고 있음을 알려요.
        double head = toHall && (this.Player?.BeginAnnouncement(MusicMode) ?? false) ? 0.5 : 0.05;
        // With a lobby device the lead-in is at least 0.25 s; the same head value is passed to
        // lobby.Play, so both outputs start at the same offset.
        if (s?.Item1 != null) head = System.Math.Max(head, 0.25);
        var token = System.Guid.NewGuid();
        onAirToken = token;
        lobbyOnlyToken = toHall ? null : token;
        if (toHall)
        {
        // 행사장 출력은 ‘정확한 시각’으로 걸어요.
        var cuts = new System.Collections.Generic.List<(NAudio.Wave.ISampleProvider, double)>();
        if (startChime != null) cuts.Add((Decoders.ToMixer(startChime, audio.Mixer.Rate), head));
        cuts.Add((Decoders.ToMixer(speech, audio.Mixer.Rate), head + intro));
        if (endChime != null) cuts.Add((Decoders.ToMixer(endChime, audio.Mixer.Rate), head + outroAt));

        // Each cut starts at its offset after scheduling. The returned inputs are tagged with the
        // token so OnMixEvent can tell them from inputs of other broadcasts.
        airing = audio.Mixer.AddScheduled(cuts, Bus.Fx, 1f);
        foreach (var input in airing) input.Tag = new AnnounceTag(token);
        streams = new[] { startChime, speech, endChime }.OfType<NAudio.Wave.WaveStream>().ToList();
        }
        else
        {
            // A lobby-only broadcast does not need the decoded streams, because the lobby output
            // plays from the file paths.
            startChime?.Dispose(); speech.Dispose(); endChime?.Dispose();
            airing = new();
        }

        if (s != null)
        {
            var (id, name, channel, _) = s.Value;
            if (id != null)
            {
                // Lobby cues use the same relative times as the mixer cuts, measured from the
                // shared head.
                var cuesL = new System.Collections.Generic.List<(string, double)>();
                if (start != null) cuesL.Add((start, 0));
                cuesL.Add((voice, intro));
                if (end != null) cuesL.Add((end, outroAt));
                if (lobby.Play(cuesL, id, channel, head, 1f))
                    return;
                // When the lobby was the only target, failing to open it fails the broadcast;
                // lobbyOnlyToken is cleared so a later lobby Ended event cannot finish it.
                if (!toHall) { lobbyOnlyToken = null; Failure = "방송 출력(" + name + ")을 열지 못했어요"; Status = AnnounceStatus.Failed; return; }
                // The hall audio is already scheduled, so the broadcast continues there and only a
                // notice is shown.
                Notice = "로비 출력(" + name + ")을 열지 못해서 행사장으로만 나갔어요";
                return;
            }
            if (toHall) Notice = "방송 출력(로비) 장치가 없어서 행사장으로만 나갔어요";
        }
    }

    /// <summary>
    /// The event is marshalled through Post and finishes only a lobby-only broadcast whose token is
    /// still current. When the hall also plays, mixer end events decide instead.
    /// </summary>
    private void OnLobbyEnded() => Post(() =>
    {
        if (lobbyOnlyToken is Guid token && token == onAirToken && Status == AnnounceStatus.OnAir)
            Finish();
    });

    /// <summary>
    /// Handled directly without Post. Each ending input tagged with the current token is dropped
    /// from airing, and the broadcast finishes when the last one ends.
    /// </summary>
    private void OnMixEvent(CuePlayer.Core.Audio.MixEvent e)
    {
        if (e is CuePlayer.Core.Audio.MixEnded end && end.Input?.Tag is AnnounceTag tag && tag.Token == onAirToken)
        {
            airing.Remove(end.Input);
            if (airing.Count == 0 && Status == AnnounceStatus.OnAir) Finish();
        }
    }

    /// <summary>
    /// Disposes the decoded streams, clears both tokens, stops the lobby and sets Status to Idle
    /// before telling the player the announcement ended.
    /// </summary>
    private void Finish()
    {
        foreach (var s in streams) s.Dispose();
        streams = new();
        airing = new();
        onAirToken = lobbyOnlyToken = null;
        lobby.Stop();
        Status = AnnounceStatus.Idle;
        Player?.EndAnnouncement();
    }

    /// <summary>
    /// Applies the same output-device check as Broadcast. Empty text, text without speech and
    /// duplicate favorites are ignored. The list is replaced rather than mutated and then
    /// persisted. Its voice is synthesized in the background with the current tempo and style; a
    /// synthesis failure is swallowed, leaving the favorite without a stored voice.
    /// </summary>
    public void AddFavorite(string? text = null, string? voice = null)
    {
        if (ToHall && !audio.MainAvailable)
        {
            Failure = "출력 장치를 연결한 뒤 다시 방송해 주세요";
            Status = AnnounceStatus.Failed;
            return;
        }
        var t = (text ?? Draft).Trim();
        if (t.Length == 0 || !HasSpeech(t)) return;
        var a = new Announcement(t, voice ?? VoiceID);
        if (favorites.Contains(a)) return;
        favorites = [.. favorites, a];
        settings.Set("ttsFavorites", favorites);
        Raise(nameof(Favorites));
        double tm = Tempo;
        TtsStyle st = Style;
        int ticket = FavoriteTicket(a);
        Task.Run(async () =>
        {
            try
            {
                var made = await Synthesize(a.Text, a.VoiceID, tm, st);
                Post(() => KeepIfLatest(made, a, ticket));
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Increments the announcement's counter and returns it, starting at 1. If AddFavorite took 1
    /// and a Broadcast then took 2, AddFavorite's later result no longer matches and is not kept.
    /// </summary>
    private int FavoriteTicket(Announcement a) => favoriteGen[a] = favoriteGen.GetValueOrDefault(a) + 1;

    /// <summary>
    /// Runs on the captured context via Post, where favoriteGen is read and written. It checks that
    /// the announcement is still a favorite and that the ticket is the latest.
    /// </summary>
    private void KeepIfLatest(string path, Announcement a, int ticket)
    {
        if (favorites.Contains(a) && favoriteGen.GetValueOrDefault(a) == ticket)
            EnqueueFavoriteIO(() => KeepFavoriteVoice(path, a));
    }

    /// <summary>
    /// Chains the work after the previous item, so favorite file operations run one at a time on
    /// the thread pool. Exceptions are swallowed so one failure never faults the chain. The lock
    /// guards reassigning the shared tail.
    /// </summary>
    private static void EnqueueFavoriteIO(Action work)
    {
        lock (favoriteIOGate)
        {
            favoriteIO = favoriteIO.ContinueWith(_ =>
            {
                try
                {
                    work();
                }
                catch
                {
                }
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Returns the queue's tail at this moment; work enqueued afterwards is not covered.
    /// </summary>
    public static Task FlushFavoriteIO()
    {
        lock (favoriteIOGate)
        {
            return favoriteIO;
        }
    }

    /// <summary>
    /// Removes every equal entry, then prunes stored voices against a snapshot of the remaining
    /// list.
    /// </summary>
    public void RemoveFavorite(Announcement a)
    {
        favorites = favorites.Where(f => f != a).ToList();
        settings.Set("ttsFavorites", favorites);
        Raise(nameof(Favorites));
        var keep = favorites;
        EnqueueFavoriteIO(() => PruneFavoriteVoices(keep));
    }

    /// <summary>
    /// Returns null on success or the error message on failure, and shows the same outcome as a
    /// Notice. Tempo and style are captured before the first await, and a favorite also gets its
    /// stored voice refreshed.
    /// </summary>
    public async Task<string?> SaveVoice(Announcement a, string dest)
    {
        double tm = Tempo;
        TtsStyle st = Style;
        int? ticket = favorites.Contains(a) ? FavoriteTicket(a) : null;
        try
        {
            var path = await Synthesize(a.Text, a.VoiceID, tm, st);
            if (ticket is int tk) Post(() => KeepIfLatest(path, a, tk));
            await Task.Run(() => CopyAtomic(path, dest));
            Post(() => Notice = "파일로 저장했어요 · " + Path.GetFileName(dest));
            return null;
        }
        catch (Exception e)
        {
            var reason = e is DrariRiaException or System.Net.Http.HttpRequestException or TaskCanceledException
                ? Reason(e) : e.Message;
            var message = "파일로 저장하지 못했어요 · " + reason;
            Post(() => Notice = message);
            return message;
        }
    }

    /// <summary>
    /// Copies to a uniquely named hidden temp file in the destination's own directory, then moves
    /// it over dest, so dest is never left half written. The finally removes the temp file if the
    /// copy or move failed; the exception still propagates.
    /// </summary>
    public static void CopyAtomic(string source, string dest)
    {
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dest))!,
            "." + Path.GetFileName(dest) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.Copy(source, tmp);
            File.Move(tmp, dest, true);
        }
        finally
        {
            if (File.Exists(tmp))
            {
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Newlines become spaces, forbidden and control characters are dropped, runs of spaces
    /// collapse, and the result is cut to 24 runes and trimmed of dots and spaces. "Hello:
    /// world?\nNext" becomes "Hello world Next.wav"; an empty result gets a fixed default name.
    /// </summary>
    public static string VoiceFileName(string text)
    {
        var bad = new HashSet<char>("/\\:*?\"<>|");
        var cleaned = new string(text
            .Select(c => c is '\n' or '\r' ? ' ' : c)
            .Where(c => !bad.Contains(c) && !char.IsControl(c))
            .ToArray());
        var name = new string(string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .EnumerateRunes()
            .Take(24)
            .SelectMany(r => r.ToString())
            .ToArray()).Trim().Trim('.').Trim();
        return (name.Length == 0 ? "방송 멘트" : name) + ".wav";
    }

    /// <summary>
    /// Matches on text alone, whatever the voice.
    /// </summary>
    public bool IsFavorite(string text) => favorites.Any(f => f.Text == text.Trim());

    public void Forget(Announcement a)
    {
        recent = recent.Where(r => r != a).ToList();
        Raise(nameof(Recent));
    }

    /// <summary>
    /// Moves the announcement to the front without duplicates and keeps at most eight entries.
    /// </summary>
    private void Remember(Announcement a)
    {
        recent = [a, .. recent.Where(r => r != a).Take(7)];
        Raise(nameof(Recent));
    }

    private static string ScheduledDir => Path.Combine(CacheDir, "scheduled");

    /// <summary>
    /// Deletes every file directly in the tts cache (whole texts, segments and request files).
    /// Subfolders are not entered, so stored favorite voices stay. Prepared scheduled audio
    /// survives only while a pending schedule points to it, compared case-insensitively. Errors
    /// while listing are ignored.
    /// </summary>
    public void ClearSessionVoices()
    {
        var keep = schedules
            .Where(s => s.IsPending && s.AudioPath != null)
            .Select(s => s.AudioPath!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var file in Directory.GetFiles(CacheDir)) TryDelete(file);
            if (Directory.Exists(ScheduledDir))
            {
                foreach (var file in Directory.GetFiles(ScheduledDir))
                {
                    if (!keep.Contains(file)) TryDelete(file);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Schedules marked Ready whose audio file is gone, for example after clearing the cache, are
    /// synthesized again.
    /// </summary>
    public void BeginSession()
    {
        ClearSessionVoices();
        var keepFavs = favorites;
        EnqueueFavoriteIO(() => PruneFavoriteVoices(keepFavs));
        foreach (var item in schedules.Where(s => s.IsPending && s.State == ScheduleState.Ready
                     && (s.AudioPath == null || !File.Exists(s.AudioPath))).ToList())
            Prepare(item.Id);
    }

    /// <summary>
    /// Returns false instead of throwing on IO or access errors.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when there was nothing to delete or the deletion succeeded. Files outside the
    /// scheduled folder are never deleted but still count as dropped.
    /// </summary>
    private static bool DropScheduledAudio(ScheduledAnnouncement item)
    {
        var path = item.AudioPath;
        return path == null || !path.StartsWith(ScheduledDir, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(path) || TryDelete(path);
    }

    /// <summary>
    /// The JSON history is saved first, and then one line is appended to the text log; a failure in
    /// that append is ignored.
    /// </summary>
    private void AppendLog(string text, string voice, BroadcastKind kind)
    {
        var entry = new BroadcastLog(Guid.NewGuid(), DateTime.Now, text, VoiceName(voice), kind);
        log = [entry, .. log.Take(299)];
        SaveFile(broadcastLogFile, log);
        Raise(nameof(BroadcastLogs));
        try
        {
            File.AppendAllText(logFile, entry.Line + Environment.NewLine);
        }
        catch
        {
        }
    }

    public string LogText => string.Join(Environment.NewLine, log.Select(l => l.Line));

    /// <summary>
    /// Empties only the JSON history; the text log file is left as is.
    /// </summary>
    public void ClearLog()
    {
        log = new();
        SaveFile(broadcastLogFile, log);
        Raise(nameof(BroadcastLogs));
    }

    /// <summary>
    /// Plays through Previewer, not through the mixer or lobby, and requires the main device even
    /// when routing is split. Only one preview is prepared at a time. Chime and synthesis settings
    /// are captured before the background work starts, and chime files that ChimeSet.File cannot
    /// supply are left out.
    /// </summary>
    public void PreviewDraft(string? text = null, string? voice = null)
    {
        if (!audio.MainAvailable)
        {
            Failure = "출력 장치를 연결한 뒤 다시 방송해 주세요";
            Status = AnnounceStatus.Failed;
            return;
        }
        var t = (text ?? Draft).Trim();
        if (t.Length == 0 || !HasSpeech(t) || PreviewPreparing || Previewer == null) return;
        var v = voice ?? VoiceID;
        double tm = Tempo;
        TtsStyle st = Style;
        var set = CurrentChimeSet;
        bool ch = Chime;
        PreviewPreparing = true;
        Task.Run(async () =>
        {
            string made;
            try
            {
                made = await Synthesize(t, v, tm, st);
            }
            catch (Exception e)
            {
                Post(() =>
                {
                    PreviewPreparing = false;
                    Previewer!.Error = e is DrariRiaException or System.Net.Http.HttpRequestException or TaskCanceledException
                        ? Reason(e) : e.Message;
                });
                return;
            }
            var files = ch
                ? new[] { ChimeSet.File(set.Start), made, ChimeSet.File(set.End) }.OfType<string>().ToList()
                : new List<string> { made };
            Post(() =>
            {
                PreviewPreparing = false;
                Previewer!.PlayAnnouncement(files, t);
            });
        });
    }

    /// <summary>
    /// Plays only the start chime, and not while an announcement is generating or on air.
    /// </summary>
    public void PreviewChime(ChimeSet set)
    {
        if (IsBusy || Previewer == null) return;
        var file = ChimeSet.File(set.Start);
        if (file == null) return;
        Previewer.PlayFile(file, "알림음 · " + set.Name);
    }

    /// <summary>
    /// The item snapshots the current voice, tempo and style, so later setting changes do not alter
    /// it. The list stays sorted by date, and synthesis starts right away so the audio is ready
    /// before the time arrives.
    /// </summary>
    public void ScheduleFromDraft()
    {
        var text = ScheduleDraft.Trim();
        if (text.Length == 0 || !HasSpeech(text) || ScheduleDate is not DateTime date) return;
        var item = new ScheduledAnnouncement
        {
            Date = date,
            Text = text,
            VoiceID = VoiceID,
            Tempo = Tempo,
            Style = Style,
        };
        schedules = [.. schedules, item];
        schedules.Sort((a, b) => a.Date.CompareTo(b.Date));
        ScheduleDraft = "";
        SaveSchedules();
        Prepare(item.Id);
    }

    public void CancelSchedule(Guid id)
    {
        // The item's prepared audio is deleted before the item leaves the list.
        foreach (var item in schedules.Where(s => s.Id == id)) DropScheduledAudio(item);
        schedules = schedules.Where(s => s.Id != id).ToList();
        SaveSchedules();
    }

    public void ClearFinishedSchedules()
    {
        foreach (var item in schedules.Where(s => !s.IsPending)) DropScheduledAudio(item);
        schedules = schedules.Where(s => s.IsPending).ToList();
        SaveSchedules();
    }

    public void RetrySchedule(Guid id) => Prepare(id);

    /// <summary>
    /// A busy announcer or a missing main device leaves the item untouched for a later Tick.
    /// Otherwise the item is marked Done before playing, so it fires only once even if playback
    /// fails. Prepared audio plays directly with the current chime settings; without it, the text
    /// is synthesized live with the item's tempo and style.
    /// </summary>
    public void BroadcastScheduleNow(Guid id)
    {
        var item = schedules.FirstOrDefault(s => s.Id == id);
        if (item == null) return;
        if (IsBusy || ToHall && !audio.MainAvailable) return;
        Update(id, s => s.State = ScheduleState.Done);
        var path = item.AudioPath;
        if (path != null && File.Exists(path))
        {
            PlayWithChime(path, item.Text, item.VoiceID, BroadcastKind.Scheduled);
            return;
        }
        Broadcast(item.Text, item.VoiceID, BroadcastKind.Scheduled, item.Tempo, item.Style);
    }

    /// <summary>
    /// Marks the item Preparing, synthesizes in the background, and copies the result into the
    /// scheduled folder under the item's id. A null style falls back to the current Style at this
    /// moment. The state becomes Ready, or Failed with a reason, only if the item is still pending
    /// when the result arrives.
    /// </summary>
    private void Prepare(Guid id)
    {
        var item = schedules.FirstOrDefault(s => s.Id == id);
        if (item == null) return;
        Update(id, s =>
        {
            s.State = ScheduleState.Preparing;
            s.Error = null;
        });
        var t = item.Text;
        var v = item.VoiceID;
        double tm = item.Tempo;
        TtsStyle st = item.Style ?? Style;
        Task.Run(async () =>
        {
            try
            {
                var made = await Synthesize(t, v, tm, st);
                Directory.CreateDirectory(ScheduledDir);
                var path = Path.Combine(ScheduledDir, id.ToString("N") + ".wav");
                File.Copy(made, path, true);
                Post(() => Update(id, s =>
                {
                    s.AudioPath = path;
                    if (s.IsPending) s.State = ScheduleState.Ready;
                }));
            }
            catch (Exception e)
            {
                var reason = e is DrariRiaException or System.Net.Http.HttpRequestException or TaskCanceledException
                    ? Reason(e) : e.Message;
                Post(() => Update(id, s =>
                {
                    if (s.IsPending)
                    {
                        s.State = ScheduleState.Failed;
                        s.Error = reason;
                    }
                }));
            }
        });
    }

    /// <summary>
    /// Mutates the item in place and saves. An id removed meanwhile, such as a schedule cancelled
    /// during synthesis, is ignored.
    /// </summary>
    private void Update(Guid id, Action<ScheduledAnnouncement> change)
    {
        var item = schedules.FirstOrDefault(s => s.Id == id);
        if (item == null) return;
        change(item);
        SaveSchedules();
    }

    private void SaveSchedules()
    {
        SaveFile(schedulesFile, schedules);
        Raise(nameof(Schedules));
        Raise(nameof(NextSchedule));
        UpdateKeepAwake();
    }

    /// <summary>
    /// Meant to be called often. Audio of finished items is cleaned up first. A due item more than
    /// 60 s late becomes Missed; otherwise at most one item is broadcast per call. An item due at
    /// 10:00:00 while busy until 10:01:30 is marked Missed.
    /// </summary>
    public void Tick()
    {
        var now = DateTime.Now;
        if ((now - lastScheduleCheck).TotalSeconds < 0.5) return;
        lastScheduleCheck = now;
        foreach (var item in schedules.Where(s => !s.IsPending && s.AudioPath != null).ToList())
        {
            if (DropScheduledAudio(item)) item.AudioPath = null;
        }
        foreach (var item in schedules.Where(s => s.IsPending && s.Date <= now).ToList())
        {
            if ((now - item.Date).TotalSeconds > 60)
            {
                Update(item.Id, s => s.State = ScheduleState.Missed);
            }
            else if (!IsBusy)
            {
                BroadcastScheduleNow(item.Id);
                return;
            }
        }
    }

    private void UpdateKeepAwake() => KeepAwake.Set("schedules", schedules.Any(s => s.IsPending));

    /// <summary>
    /// Concurrent callers with the same key await one shared task. Lazy makes build run once even
    /// when GetOrAdd races and creates a second wrapper. The entry is removed by key and value, so
    /// only this exact job is dropped, and a failed job is not kept: the next call retries.
    /// </summary>
    private static async Task<string> ShareSynthesis(string key, Func<Task<string>> build)
    {
        var job = synthesisJobs.GetOrAdd(key, _ => new Lazy<Task<string>>(build));
        try
        {
            return await job.Value;
        }
        finally
        {
            synthesisJobs.TryRemove(new KeyValuePair<string, Lazy<Task<string>>>(key, job));
        }
    }

    private static string CacheDir => AppPaths.Cache("tts");

    public static string FavoritesDir => Path.Combine(CacheDir, "favorites");

    private static string FavoriteIndexPath => Path.Combine(FavoritesDir, "index.json");

    /// <summary>
    /// Maps stored file names to their announcements; a missing or unreadable index counts as
    /// empty.
    /// </summary>
    private static Dictionary<string, Announcement> LoadFavoriteIndex()
    {
        try
        {
            if (!File.Exists(FavoriteIndexPath)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, Announcement>>(File.ReadAllText(FavoriteIndexPath), SettingsStore.Json)
                ?? new();
        }
        catch
        {
            return new();
        }
    }

    private static void SaveFavoriteIndex(Dictionary<string, Announcement> index) =>
        AtomicFile.WriteAllText(FavoriteIndexPath, JsonSerializer.Serialize(index, SettingsStore.Json));

    /// <summary>
    /// Holds favoriteGate, so it never runs at the same time as PruneFavoriteVoices. The file is
    /// copied into the favorites folder unless it already lives there or a file of that name
    /// exists. Other index entries for the same announcement are removed. The index is saved before
    /// their files are deleted, so a crash leaves only unindexed files, which pruning removes
    /// later.
    /// </summary>
    public static void KeepFavoriteVoice(string path, Announcement a)
    {
        lock (favoriteGate)
        {
            try
            {
                Directory.CreateDirectory(FavoritesDir);
                var name = Path.GetFileName(path);
                var kept = Path.Combine(FavoritesDir, name);
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(FavoritesDir), StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(kept))
                    CopyAtomic(path, kept);
                if (!File.Exists(kept)) return;
                var index = LoadFavoriteIndex();
                var stale = index
                    .Where(kv => kv.Value == a && !string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key)
                    .ToList();
                // Nothing changes when this file is already indexed for the announcement and no
                // stale entries exist.
                if (index.TryGetValue(name, out var existing) && existing == a && stale.Count == 0) return;
                foreach (var key in stale) index.Remove(key);
                index[name] = a;
                SaveFavoriteIndex(index);
                foreach (var key in stale) TryDelete(Path.Combine(FavoritesDir, key));
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Keeps index entries whose announcement is still a favorite and whose file exists. Then it
    /// deletes every other file except the index itself and .tmp files, which CopyAtomic may still
    /// be writing.
    /// </summary>
    public static void PruneFavoriteVoices(IReadOnlyList<Announcement> favorites)
    {
        lock (favoriteGate)
        {
            try
            {
                if (!Directory.Exists(FavoritesDir)) return;
                var keep = favorites.ToHashSet();
                var index = LoadFavoriteIndex()
                    .Where(kv => keep.Contains(kv.Value) && File.Exists(Path.Combine(FavoritesDir, kv.Key)))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                SaveFavoriteIndex(index);
                foreach (var file in Directory.GetFiles(FavoritesDir))
                {
                    var name = Path.GetFileName(file);
                    if (!string.Equals(name, "index.json", StringComparison.OrdinalIgnoreCase)
                        && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                        && !index.ContainsKey(name))
                        TryDelete(file);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Looks in the session cache first, then in the stored favorites.
    /// </summary>
    private static string? ExistingVoice(string name)
    {
        var cached = Path.Combine(CacheDir, name);
        if (File.Exists(cached)) return cached;
        var favorite = Path.Combine(FavoritesDir, name);
        return File.Exists(favorite) ? favorite : null;
    }

    /// <summary>
    /// First 32 hex characters, which is 128 bits, of the SHA-256 of the UTF-8 text.
    /// </summary>
    private static string HashKey(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s))).Substring(0, 32);

    /// <summary>
    /// Builds the same key as SynthesizeUnshared, and both format tempo through string
    /// interpolation, so the two must stay identical for this check to be accurate.
    /// </summary>
    public static bool IsCached(string text, string voice, double tempo, TtsStyle style) =>
        ExistingVoice(HashKey($"v4|{TtsStyleNames.Raw(style)}|{voice}|{tempo}|{text}") + ".wav") != null;

    /// <summary>
    /// Rejects text without speakable characters, and without a token it requires the TestSpeak
    /// hook. The sharing key includes the token, so different accounts never share an in-flight
    /// job. The returned path may be in the cache or in the favorites folder.
    /// </summary>
    public static async Task<string> Synthesize(string text, string voice, double tempo, TtsStyle style)
    {
        if (!HasSpeech(text)) throw new DrariRiaException(NoSpeechMessage, 0, false);
        var token = CloudToken;
        if (token == null)
        {
            if (TestSpeak == null) throw new DrariRiaException(MembersOnlyMessage, 0, false);
            token = TestToken;
        }
        return await ShareSynthesis($"full|{token}|{style}|{voice}|{tempo}|{text}",
            () => SynthesizeUnshared(text, voice, tempo, style, token));
    }

    private static async Task<string> SynthesizeUnshared(string text, string voice, double tempo, TtsStyle style, string token)
    {
        // A finished file for this text, voice, tempo and style is reused from either folder
        // without calling the service.
        var cached = Path.Combine(CacheDir, HashKey($"v4|{TtsStyleNames.Raw(style)}|{voice}|{tempo}|{text}") + ".wav");
        var existing = ExistingVoice(Path.GetFileName(cached));
        if (existing != null) return existing;
        var parts = SplitSentences(text);
        var segments = new List<string>();
        for (int i = 0; i < parts.Count; i++)
        {
            // Segment names hash style, voice, tempo and chunk text but not the token, so
            // identical sentences from different announcements reuse one file. Segments are
            // fetched one after another.
            var seg = Path.Combine(CacheDir, "seg-" + HashKey($"{TtsStyleNames.Raw(style)}|{voice}|{tempo}|{parts[i]}") + ".wav");
            await ShareSynthesis("segment|" + token + "|" + seg, async () =>
            {
                if (File.Exists(seg)) return seg;
                var requestFile = seg + ".request";
                // The request id is kept in a file beside the segment, so a retry after a failure
                // sends the same id as the earlier attempt. Missing, empty or malformed content
                // gets a new id.
                var requestId = File.Exists(requestFile) ? await File.ReadAllTextAsync(requestFile) : "";
                if (!Guid.TryParse(requestId, out _))
                {
                    requestId = Guid.NewGuid().ToString();
                    AtomicFile.WriteAllText(requestFile, requestId);
                }
                try
                {
                    byte[] bytes;
                    int? balance;
                    if (token == TestToken && TestSpeak is { } speak)
                    {
                        bytes = speak(parts[i]);
                        balance = null;
                    }
                    else
                    {
                        (bytes, balance) = await DrariRiaHttp.Speak(token, parts[i], voice, tempo, TtsStyleNames.Raw(style),
                            i > 0 ? parts[i - 1] : null, i + 1 < parts.Count ? parts[i + 1] : null, requestId);
                    }
                    if (balance is int left) BalanceChanged?.Invoke(left);
                    // Writing to a unique temp file and then moving it means the segment path only
                    // ever appears complete.
                    var tmp = seg + "." + Guid.NewGuid() + ".tmp";
                    try
                    {
                        await File.WriteAllBytesAsync(tmp, bytes);
                        File.Move(tmp, seg, true);
                    }
                    finally
                    {
                        if (File.Exists(tmp)) File.Delete(tmp);
                    }
                    File.Delete(requestFile);
                    return seg;
                }
                catch (DrariRiaException e) when (e.Final)
                {
                    File.Delete(requestFile);
                    throw;
                }
            });
            segments.Add(seg);
        }
        // Segments are joined with 0.45 s of silence between them.
        JoinAndNormalize(segments, 0.45, cached);
        return cached;
    }

    /// <summary>
    /// Three passes: cut at newlines and sentence-ending marks, attach pieces without speech to a
    /// neighbour, then split long sentences. "Wait...\n:)" yields "Wait.", ".", "." and ":)". The
    /// pieces without speech join the previous sentence, giving one sentence, "Wait...:)". Pieces
    /// without speech before the first sentence are prefixed to it with a space.
    /// </summary>
    public static List<string> SplitSentences(string text)
    {
        var pieces = new List<string>();
        var current = new StringBuilder();
        foreach (var ch in text)
        {
            if (ch == '\n')
            {
                if (current.ToString().Trim().Length > 0) pieces.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
                if (".!?。！？…".Contains(ch))
                {
                    pieces.Add(current.ToString());
                    current.Clear();
                }
            }
        }
        if (current.ToString().Trim().Length > 0) pieces.Add(current.ToString());

        var sentences = new List<string>();
        var pending = "";
        foreach (var piece in pieces.Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            if (!HasSpeech(piece))
            {
                if (sentences.Count == 0) pending += piece;
                else sentences[^1] += piece;
            }
            else
            {
                sentences.Add(pending.Length == 0 ? piece : pending + " " + piece);
                pending = "";
            }
        }

        var chunks = new List<string>();
        foreach (var sentence in sentences)
        {
            var chunk = new StringBuilder();
            // After NFC normalization, sentences longer than 300 UTF-16 units are cut at rune
            // boundaries, so surrogate pairs are never split.
            foreach (var rune in sentence.Normalize().EnumerateRunes())
            {
                var s = rune.ToString();
                if (chunk.Length + s.Length > 300 && chunk.Length > 0)
                {
                    chunks.Add(chunk.ToString());
                    chunk.Clear();
                }
                chunk.Append(s);
            }
            if (chunk.ToString().Trim().Length > 0) chunks.Add(chunk.ToString());
        }
        // Chunks without speakable characters, such as a tail of symbols left by the length split,
        // are dropped.
        return chunks.Where(HasSpeech).ToList();
    }

    /// <summary>
    /// True if any rune is a letter or number in any script. Text made only of punctuation,
    /// symbols, emoji or whitespace, such as "!!! 🙂", is false; "3" is true.
    /// </summary>
    public static bool HasSpeech(string text) => text.EnumerateRunes().Any(r => Rune.GetUnicodeCategory(r) is
        System.Globalization.UnicodeCategory.UppercaseLetter
        or System.Globalization.UnicodeCategory.LowercaseLetter
        or System.Globalization.UnicodeCategory.TitlecaseLetter
        or System.Globalization.UnicodeCategory.ModifierLetter
        or System.Globalization.UnicodeCategory.OtherLetter
        or System.Globalization.UnicodeCategory.DecimalDigitNumber
        or System.Globalization.UnicodeCategory.LetterNumber
        or System.Globalization.UnicodeCategory.OtherNumber);

    public static bool IsMember => CloudToken != null || TestSpeak != null;

    /// <summary>
    /// Receives one chunk and returns its audio bytes. When set, it allows synthesis without a
    /// cloud token.
    /// </summary>
    public static Func<string, byte[]>? TestSpeak { get; set; }

    /// <summary>
    /// The first file's format decides; later files with another rate or channel count are
    /// converted. Silence goes only between files: 0.45 s at 24000 Hz mono is 10800 zero samples.
    /// Gain aims at an RMS of 10^-0.8, about 0.158. It is capped at twice the gain that would bring
    /// the peak to 10^-0.05, about 0.891, and the soft limiter handles the excess.
    /// </summary>
    public static void JoinAndNormalize(IReadOnlyList<string> files, double gap, string output)
    {
        var samples = new List<float>();
        NAudio.Wave.WaveFormat? format = null;
        for (int i = 0; i < files.Count; i++)
        {
            var (data, fileFormat) = Decoders.ReadAll(files[i]);
            if (format == null) format = fileFormat;
            else if (fileFormat.SampleRate != format.SampleRate || fileFormat.Channels != format.Channels)
                data = Resample(data, fileFormat, format);
            samples.AddRange(data);
            if (i < files.Count - 1) samples.AddRange(new float[(int)(gap * format.SampleRate) * format.Channels]);
        }
        if (format == null || samples.Count == 0) throw new InvalidOperationException("음성 파일이 비었어요");

        float peak = 0f;
        double sum = 0d;
        foreach (var x in samples)
        {
            peak = Math.Max(peak, Math.Abs(x));
            sum += x * x;
        }
        double rms = Math.Sqrt(sum / samples.Count);
        float loud = rms > 0 ? (float)(Math.Pow(10, -0.8) / rms) : 1f;
        float ceiling = peak > 0f ? (float)Math.Pow(10, -0.05) / peak : 1f;
        // Example: RMS 0.05 and peak 0.6 give loud 3.17 and a cap of 2 × 1.485 = 2.97, so gain is
        // 2.97. All-zero input keeps gain 1.
        float gain = Math.Min(loud, ceiling * 2f);
        // The output is written as 16-bit to a temp file and then moved over the target, so a
        // half-written file never sits at the cached path.
        var tmp = output + ".tmp";
        using (var writer = new NAudio.Wave.WaveFileWriter(tmp, new NAudio.Wave.WaveFormat(format.SampleRate, 16, format.Channels)))
        {
            var buffer = new float[samples.Count];
            for (int i = 0; i < samples.Count; i++) buffer[i] = Limiter.SoftLimit(samples[i] * gain);
            writer.WriteSamples(buffer, 0, buffer.Length);
        }
        File.Move(tmp, output, true);
    }

    /// <summary>
    /// The WDL resampler changes the rate but keeps the source channel count. Channels are then
    /// mapped: extra target channels copy the last source channel (mono to stereo duplicates it),
    /// and fewer target channels keep the first ones (stereo to mono keeps the left).
    /// </summary>
    private static float[] Resample(float[] samples, NAudio.Wave.WaveFormat from, NAudio.Wave.WaveFormat to)
    {
        var resampler = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(new ArraySource(samples, from), to.SampleRate);
        var result = new List<float>();
        var buffer = new float[to.SampleRate * from.Channels];
        int read;
        while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0) result.AddRange(buffer.AsSpan(0, read));
        if (from.Channels == to.Channels) return result.ToArray();
        int frames = result.Count / from.Channels;
        var mapped = new float[frames * to.Channels];
        for (int f = 0; f < frames; f++)
        {
            for (int c = 0; c < to.Channels; c++)
                mapped[f * to.Channels + c] = result[f * from.Channels + Math.Min(c, from.Channels - 1)];
        }
        return mapped;
    }

    /// <summary>
    /// A missing or malformed file gives default, and callers substitute an empty list.
    /// </summary>
    private static T? LoadFile<T>(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), SettingsStore.Json) : default;
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Write errors are ignored, so the in-memory state can run ahead of the file.
    /// </summary>
    private static void SaveFile<T>(string path, T value)
    {
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(value, SettingsStore.Json));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs inline when no context was captured or the caller is already on it; otherwise the
    /// action is queued on the context and runs later.
    /// </summary>
    private void Post(Action a)
    {
        if (context == null || SynchronizationContext.Current == context)
        {
            a();
            return;
        }
        context.Post(_ => a(), null);
    }

    /// <summary>
    /// Settable list; the constructor uses its first entry as the default voice.
    /// </summary>
    public static IReadOnlyList<TtsVoice> Voices { get; set; } =
    [
        new TtsVoice("tc_69f2e455ea79fd197aa0476f", "서현 · 여 · 또렷한 안내", "https://voices.example/cueplayer/voices/tc_69f2e455ea79fd197aa0476f.m4a"),
        new TtsVoice("tc_68413e12459cfdf27b481183", "라연 · 여 · 부드러운", "https://voices.example/cueplayer/voices/tc_68413e12459cfdf27b481183.m4a"),
        new TtsVoice("tc_65e02cf60c83f6b4209f4343", "최미란 · 여 · 아나운서", "https://voices.example/cueplayer/voices/tc_65e02cf60c83f6b4209f4343.m4a"),
        new TtsVoice("tc_6731b2b2478a48710ecc9158", "진희 · 여 · 아나운서", "https://voices.example/cueplayer/voices/tc_6731b2b2478a48710ecc9158.m4a"),
        new TtsVoice("tc_660e45ff50e0ecacaf967d22", "은빈 · 여 · 밝은 진행", "https://voices.example/cueplayer/voices/tc_660e45ff50e0ecacaf967d22.m4a"),
        new TtsVoice("tc_68ddea1e462b169ddd20b74d", "이현 · 여 · 차분한", "https://voices.example/cueplayer/voices/tc_68ddea1e462b169ddd20b74d.m4a"),
        new TtsVoice("tc_5c789c347ad86500073a02cf", "명희 · 여 · 안정적인", "https://voices.example/cueplayer/voices/tc_5c789c347ad86500073a02cf.m4a"),
        new TtsVoice("tc_6539f9a955c3de938ae20ed9", "송진섭 · 남 · 뉴스 앵커", "https://voices.example/cueplayer/voices/tc_6539f9a955c3de938ae20ed9.m4a"),
        new TtsVoice("tc_5e4f7a5d716fd30009920721", "이승주 · 남 · 기자", "https://voices.example/cueplayer/voices/tc_5e4f7a5d716fd30009920721.m4a"),
        new TtsVoice("tc_6465b87a4ee2060b333caf80", "신욱 · 남 · 힘있는 진행", "https://voices.example/cueplayer/voices/tc_6465b87a4ee2060b333caf80.m4a"),
        new TtsVoice("tc_5fe06471a9f79e8f959be96f", "성호 · 남 · 중후한", "https://voices.example/cueplayer/voices/tc_5fe06471a9f79e8f959be96f.m4a"),
        new TtsVoice("tc_685cdfad4027aeec7d097a28", "철훈 · 남 · 라디오", "https://voices.example/cueplayer/voices/tc_685cdfad4027aeec7d097a28.m4a"),
    ];

    /// <summary>
    /// Tail of the serialized favorite file-operation queue, replaced under favoriteIOGate.
    /// </summary>
    private static Task favoriteIO = Task.CompletedTask;
    private static readonly object favoriteIOGate = new();
    /// <summary>
    /// In-flight synthesis jobs keyed by the full-text and segment keys; entries live only while a
    /// job runs.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<Task<string>>> synthesisJobs = new();
    /// <summary>
    /// Serializes index and file changes in the favorites folder across all instances.
    /// </summary>
    private static readonly object favoriteGate = new();

    /// <summary>
    /// Record equality on the token lets OnMixEvent match inputs of the current broadcast.
    /// </summary>
    private sealed record AnnounceTag(Guid Token);

    /// <summary>
    /// Exposes a float array as a 32-bit float sample source at the source rate and channel count
    /// for the resampler. Read returns 0 once the data is used up, which ends the loop in Resample.
    /// </summary>
    private sealed class ArraySource : NAudio.Wave.ISampleProvider
    {
        private readonly float[] data;
        private int pos;

        public ArraySource(float[] data, NAudio.Wave.WaveFormat format)
        {
            this.data = data;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels);
        }

        public NAudio.Wave.WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, data.Length - pos);
            Array.Copy(data, pos, buffer, offset, n);
            pos += n;
            return n;
        }
    }
}
