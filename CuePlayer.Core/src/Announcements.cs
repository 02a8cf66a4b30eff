namespace CuePlayer.Core;

/// <summary>A Gallery voice as the server reports it: a technical `Id` the requests carry, the catalog `Name`, and the shipped sample each voice is previewed with in its own language.</summary>
public sealed record TtsVoice(string Id, string Name, string Preview);
/// <summary>
/// An unrecognized or null raw value parses as Announce.
/// </summary>
public static class TtsStyleNames { public static string Raw(this TtsStyle s) => s == TtsStyle.Mc ? "mc" : "announce"; public static string Label(this TtsStyle s) => s == TtsStyle.Mc ? "MC" : "안내"; public static TtsStyle Parse(string raw) => raw == "mc" ? TtsStyle.Mc : TtsStyle.Announce; }

/// <summary>Chimes are the two WAV halves of a pair. `Start` plays, the track runs, `End` plays.</summary>
public sealed record ChimeSet(string Id, string Name, string Start, string End) {
    /// <summary>
    /// Must match the Id of an entry in All.
    /// </summary>
    public const string DefaultId = "dingdong-vibraphone";
    public static readonly IReadOnlyList<ChimeSet> All = new ChimeSet[]
    {
        new(DefaultId,       "딩동댕동 · 비브라폰",   "01_dingdong_vibraphone_start", "01_dingdong_vibraphone_end"),
        new("ding",          "안내 딩",                "06_ding_start",                "06_ding_end"),
        new("dingdong-bell", "딩동댕동 · 차임벨",      "02_dingdong_bell_start",       "02_dingdong_bell_end"),
        new("two-tone",      "딩동 · 2음",             "03_two_tone_start",            "03_two_tone_end"),
        new("triad-marimba", "도미솔 · 마림바",        "04_triad_marimba_start",       "04_triad_marimba_end"),
        new("airplane",      "기내 안내",               "05_airplane",                  "05_airplane"),
        new("westminster-tubular", "웨스트민스터 · 튜블러벨", "07_westminster_tubular_start", "07_westminster_tubular_end"),
        new("musicbox",      "오르골 · 5음",            "08_musicbox_start",            "08_musicbox_end"),
        new("airport-epiano", "공항 안내 · 일렉트릭 피아노", "09_airport_epiano_start", "09_airport_epiano_end"),
        new("xylophone-run", "실로폰 · 6음",            "10_xylophone_run_start",       "10_xylophone_run_end"),
        new("harp-glissando", "하프 · 글리산도",          "11_harp_glissando_start",      "11_harp_glissando_end"),
    };
    /// <summary>Bundled next to the app. Overridable so tests and a relocated install can point elsewhere.</summary>
    public static string Dir { get; set; } = Path.Combine(AppPaths.Resources, "instant_chimes");
    /// <summary>
    /// Returns null when the WAV is absent, so callers must handle a chime that is not bundled.
    /// </summary>
    public static string File(string name) { string p = Path.Combine(Dir, name + ".wav"); return System.IO.File.Exists(p) ? p : null; }
}

/// <summary>One announcement: its text and which voice reads it. Used both for the instant TTS step and as a playlist announce row.</summary>
public sealed record Announcement(string Text, string VoiceID);

/// <summary>A timed announcement: an <see cref="Announcement"/> pinned to a moment.</summary>
public sealed class ScheduledAnnouncement {
    /// <summary>
    /// A new Id is generated per instance unless set at initialization, for example on
    /// deserialization.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public string VoiceID { get; set; } = "";
    public DateTime Date { get; set; }
    public double Tempo { get; set; }
    /// <summary>The request's own style.</summary>
    public TtsStyle? Style { get; set; }
    public string AudioPath { get; set; }
    public ScheduleState State { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Still to go on the air: being prepared, ready, or failed to prepare (its voice is made again
    /// when its time comes). Done and missed count as not pending.
    /// </summary>
    public bool IsPending => State is ScheduleState.Preparing or ScheduleState.Ready or ScheduleState.Failed;
}
