/*
 * Runs a bank of ten effect pads over any number of stored pages, each page mapping slot ids to
 * default files, library sounds, downloadable sounds or plain paths. LoadPages reads the pages
 * from settings, and every edit goes through Update, which saves them and rebuilds the Slots view
 * through MakeSlot. Trigger resolves a slot, opens a pre-rendered WAV or the source file, and adds
 * it to the mixer tagged with its page and slot key. Stop only ramps the gain to zero and marks
 * the key fading; Tick or the mixer's end event then calls Finished to dispose it. Prepare renders
 * edited and boosted copies in the background, at most two at a time, and stores the results back
 * on the captured synchronization context. The render slots and the in-memory byte cache are
 * static and shared by every instance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using NAudio.Wave;
using CuePlayer.Core.Audio;

// 특수효과 패드 10개.
namespace CuePlayer.Core;

/// <summary>
/// Observable base: the Set(ref field, value) result is used by the setters to persist or react
/// only when a value actually changed.
/// </summary>
public sealed class EffectPads : Observable
{
    /// <summary>
    /// Slot ids run from 1 to SlotCount; ImportLegacy, Layout and AllSounds each walk exactly that
    /// range.
    /// </summary>
    public const int SlotCount = 10;
    /// <summary>
    /// A value such as "lib:pads/08_x.m4a" names a file below the resources folder, resolved by
    /// LibraryPath.
    /// </summary>
    public const string LibPrefix = "lib:";
    /// <summary>
    /// Followed by a downloadable library entry id; MakeSlot resolves it through Sfx.
    /// </summary>
    public const string SfxPrefix = "sfx:";
    /// <summary>
    /// Stored only on default pages, where a missing key would otherwise fall back to the default
    /// file; other pages mark an empty slot by leaving the key out.
    /// </summary>
    public const string EmptyMark = "-";
    /// <summary>
    /// Pad preview groups are this prefix plus "pageId:slotId", written by PreviewTrack and split
    /// again by SlotForPreview.
    /// </summary>
    public const string PreviewGroupPrefix = "\u0001pad:";
    public const string DrawerPreviewGroup = "\u0001sfx-drawer";

    /// <summary>
    /// Ordinal match, so only groups built from these exact constants count as pad previews.
    /// </summary>
    public static bool IsPadPreviewGroup(string group) =>
        group.StartsWith(PreviewGroupPrefix, StringComparison.Ordinal) || group == DrawerPreviewGroup;

    /// <summary>
    /// Flattened layouts write this path for empty slots; IsLegacyEmpty accepts it, or an empty
    /// string, when reading them back.
    /// </summary>
    public static string LegacyEmptyPath => Path.Combine(AppPaths.Roaming, "빈 칸");
    // 옛 평탄 배치에서 빈 칸: 빈 문자열이나 옛 빈 칸 경로
    static bool IsLegacyEmpty(string value) => value == "" || PathKey.Same(value, LegacyEmptyPath);

    private readonly AudioEngine audio;
    private readonly SettingsStore settings;
    /// <summary>
    /// Incremented by ApplyPages; a pending asynchronous Assign compares it and drops its result if
    /// the whole page set was replaced meanwhile.
    /// </summary>
    private int setGeneration;
    /// <summary>
    /// Captured in the constructor; background continuations post their results here, or run them
    /// inline when there was no context.
    /// </summary>
    private readonly SynchronizationContext? context;
    /// <summary>
    /// Sorted ordinally; MakeSlot finds slot 8's default by the file name prefix "08_".
    /// </summary>
    private readonly List<string> defaultFiles;
    private Player? player;

    public Player? Player
    {
        get => player;
        set
        {
            // Unsubscribing before subscribing keeps the handler attached exactly once, even when
            // the same player is assigned again.
            if (player != null) player.PropertyChanged -= NormalizationChanged;
            // The back reference is cleared only when it still points at this instance, so another
            // pad set attached to that player is left alone.
            if (player?.EffectPads == this) player.EffectPads = null;
            player = value;
            if (player != null) player.EffectPads = this;
            // 볼륨 맞추기를 켜거나 끄면 새로 쓰는 효과음 준비물이 달라진다
            if (player != null) player.PropertyChanged += NormalizationChanged;
            // Prepare queues loudness analysis for every pad sound when pad normalization is on,
            // so a new player gets measurements.
            Prepare();
        }
    }

    // 패드를 켜는 순간 쓸 배율(재생기와 같다). 아직 못 잰 건 준비만 시키고 잰값이 나온 뒤
    // 불러진 미리 만들기에서 끝마쳐서 넣는다
    public float NormalizationGain(string path, double boostDB = 0)
    {
        // With no player, or normalization off globally or for pads, the gain is 1. A fresh
        // measurement converts dB to linear, e.g. -6 dB gives 10^(-6/20) ≈ 0.50; a fresh result
        // without LUFS also gives 1.
        var pl = Player;
        if (pl == null || !pl.Normalize || !pl.NormalizePads) return 1;
        var f = pl.Analyzer?.Fresh(path);
        if (f != null)
            return f.Lufs is double lu ? (float)Math.Pow(10, Player.LoudnessGainDb(lu + boostDB, pl.LoudnessTarget, false) / 20) : 1;
        var alz = pl.Analyzer;
        // Add returns false when this path (case-insensitive) is already being measured, so at
        // most one analysis runs per path; its callback re-ramps the playing pads over 0.2 s.
        if (alz != null && measuringLevels.Add(path))
            alz.Analyze(path, _ => { measuringLevels.Remove(path); RefreshNormalization(0.2); });
        // Until the fresh value arrives, an older result is approximated with ApproxLufs; with
        // nothing at all UnmeasuredGain applies, 10^-0.6 ≈ 0.25, i.e. -12 dB.
        var keep = pl.Analyzer?.Result(path);
        return keep != null ? (float)Math.Pow(10, Player.LoudnessGainDb(Player.ApproxLufs(keep) + boostDB, pl.LoudnessTarget, false) / 20)
            : UnmeasuredGain;
    }
    // 볼륨 맞추기 설정이 바뀌면 준비물을 새로 만들고 0.2초에 걸쳐 배율을 바꾼다
    private void NormalizationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three player properties change the gain or the prepared files; every other
        // change is ignored.
        if (e.PropertyName is not ("Normalize" or "NormalizePads" or "LoudnessTarget")) return;
        Prepare(); RefreshNormalization(0.2);
    }

    // 해설 모드: 백그라운드 볼륨(뒤에서 나오는 큐 곡)의 dB로 켜 있는 동안 내리기만 한다.
    // 원본 파일(캐시 결과)은 건드리지 않고 재생기 레벨에서 더한다 = 껐다 켜도 그대로.
    public bool Voiceover
    {
        get => voiceover;
        private set => Set(ref voiceover, value);
    }
    /// <summary>
    /// Multiplied into every pad gain; with no player the background level defaults to -15 dB, and
    /// with voiceover off it is 1.
    /// </summary>
    private float VoiceoverGain => Voiceover ? TrimBox.Linear(Player?.BackgroundDb ?? -15) : 1f;
    // 아무것도 안 나올 때는 켜지지 않는다
    public void ToggleVoiceover()
    {
        // SetActive also turns voiceover off when the last pad ends, so it never stays on with
        // silence.
        if (!AnyPlaying) return;
        Voiceover = !Voiceover;
        // preserveRamp false forces a new one-second ramp even over a ramp already running.
        RefreshNormalization(1, false);
    }
    // 켜진 채 해설이 다시 시작됐을 때(배경 볼륨이 그 사이에 바뀌었을 수 있다) 기준을 다시 잰다
    public void RefreshVoiceoverLevel()
    { if (Voiceover) RefreshNormalization(0.4, false); }

    // 소리를 새로 켜지 않고 도는 소리의 배율만 고친다
    private void RefreshNormalization(double seconds = 0.2, bool preserveRamp = true)
    {
        // Iterates a copy and skips fading keys, so a fade-out in progress is never raised back.
        // With preserveRamp, Retarget is tried first and a new ramp is started only if it returns
        // false.
        foreach (var (key, ply) in players.ToList())
            if (!fadingKeys.Contains(key))
            {
                var gain = NormalizationGain(ply.Path, ply.BoostDB) * VoiceoverGain;
                if (!preserveRamp || !audio.Mixer.Retarget(ply.Input, gain))
                    audio.Mixer.RampTo(ply.Input, gain, seconds);
            }
    }
    /// <summary>
    /// Invoked after slot edits, page removal and ApplyPages.
    /// </summary>
    public Action? EditChanged { get; set; }
    public SfxLibrary Sfx { get; }
    public bool? OneAtATimeOverride { get; set; }
    /// <summary>
    /// Without an override, starting one pad fades out the others.
    /// </summary>
    public bool OneAtATime => OneAtATimeOverride ?? true;
    /// <summary>
    /// The parent of DefaultsDir, after trimming trailing separators so ".../pads/" yields its
    /// parent and not ".../pads"; "lib:pads/x" therefore resolves back into DefaultsDir.
    /// </summary>
    private static string ResourcesDir => Path.GetDirectoryName(DefaultsDir.TrimEnd('\\', '/')) ?? AppPaths.Resources;

    // 기본 효과음이 들어 있는 폴더(앱 자원). 테스트가 다른 곳을 가리킨다
    public static string DefaultsDir { get; set; } = Path.Combine(AppPaths.Resources, "pads");

    /// <summary>
    /// Seconds; the StopFade setter clamps to the same range, 0 to 3.
    /// </summary>
    public static readonly double[] StopFadeOptions = [0, 0.5, 1, 1.5, 2, 3];

    /// <summary>
    /// One entry per key whose input is still in the mixer, fading ones included; removed only by
    /// Finished, Restart replacement, StopImmediately or a mixer replacement.
    /// </summary>
    private readonly Dictionary<Key, PadPlay> players = [];
    /// <summary>
    /// Bumped by Update and by a deferred Assign; a download finishing later applies only if the
    /// counter is unchanged.
    /// </summary>
    private readonly Dictionary<Key, int> slotRevision = [];
    /// <summary>
    /// Each downloadable id is fetched automatically at most once per instance.
    /// </summary>
    private readonly HashSet<string> autoFetched = [];
    private readonly HashSet<string> measuringLevels = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ReadyKey to rendered file path; written only by Store after a render.
    /// </summary>
    private readonly Dictionary<string, string> ready = [];
    /// <summary>
    /// Keys with a render in flight, so Prepare never starts two renders for the same key.
    /// </summary>
    private readonly HashSet<string> preparing = [];
    /// <summary>
    /// Static, so all instances together render at most two files at a time.
    /// </summary>
    private static readonly SemaphoreSlim RenderSlots = new(2);
    /// <summary>
    /// Static cache of rendered file bytes keyed by path, case-insensitive, bounded by MemoryEach
    /// and MemoryTotal.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> memory = new(StringComparer.OrdinalIgnoreCase);
    public static readonly TimeSpan PruneAge = TimeSpan.FromDays(1);
    private static DateTime lastPrune = DateTime.MinValue;
    private List<PadSound> defaultSounds = [];
    private DateTime listTriedAt = DateTime.MinValue;
    private List<PadPage> pages = [];
    private int pageIndex;
    private List<Slot> slots = [];
    private List<PadSound> library = [];
    /// <summary>
    /// Keys that are sounding, fading ones included; fadingKeys is a subset. Both sets are replaced
    /// rather than mutated, through SetActive and SetFading, so every change raises a notification.
    /// </summary>
    private HashSet<Key> active = [];
    private HashSet<Key> fadingKeys = [];
    private bool voiceover;
    private bool visible;
    private PadMusic musicMode;
    private PadBoost boost;
    private PadRepress repress;
    private double stopFade;
    private PadSwitch switchMode;
    private bool arranging;
    private int? drawerTarget;

    public Func<bool> IsLocked { get; set; } = () => false;

    public EffectPads(AudioEngine audio, SettingsStore settings)
    {
        this.audio = audio;
        this.settings = settings;
        context = SynchronizationContext.Current;
        visible = settings.Get("padsVisible", true);
        musicMode = ModeNames.ParsePad(settings.Get<string?>("padsMusic"));
        boost = PadBoostInfo.Parse(settings.Get<string?>("padsBoost"));
        repress = PadModeInfo.ParseRepress(settings.Get<string?>("padsRepress"));
        // Missing or non-finite values give 1.5 s; others are clamped, e.g. 5 becomes 3.
        stopFade = settings.Get<double?>("padsStopFade") is { } f && double.IsFinite(f) ? Math.Clamp(f, 0, 3) : 1.5;
        switchMode = PadModeInfo.ParseSwitch(settings.Get<string?>("padsSwitch"));
        // A missing defaults folder gives no default files, so default pages then show only empty
        // slots.
        defaultFiles = Directory.Exists(DefaultsDir)
            ? Directory.GetFiles(DefaultsDir, "*.m4a").Order(StringComparer.Ordinal).ToList() : [];
        defaultSounds = DefaultSounds(defaultFiles);
        Sfx = new();
        RebuildLibrary();
        // A changed entry list can change slot paths and names, so library, slots and prepared
        // files are rebuilt together.
        Sfx.PropertyChanged += (_, e) =>
        { if (e.PropertyName == nameof(SfxLibrary.Entries)) { RebuildLibrary(); Rebuild(); Prepare(); } };
        LoadPages();
        audio.MixEvent += (e) =>
        {
            // The input must still be the one stored for the key: after Restart the old input's
            // end must not finish the new playback.
            if (e is MixEnded { Input.Tag: PadTag { Key: { } key } } && players.TryGetValue(key, out var ply) && ply.Input == e.Input)
                Finished(key);
        };
        // Streams are disposed and the bookkeeping cleared without calling Remove on any mixer.
        audio.MixerReplaced += () =>
        {
            foreach (var ply in players.Values) ply.Stream.Dispose();
            players.Clear();
            SetFading([]);
            SetActive([]);
        };
        Prepare();
        // Durations are read off-thread only for sounds that lack one; the result replaces
        // defaultSounds on the context thread, and a faulted task leaves them unchanged.
        Task.Run(() => defaultSounds.Select(s => s.Duration == null ? s with { Duration = Decoders.ReadDuration(s.Path) } : s).ToList())
            .ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion) return;
                if (context == null) Apply(); else context.Post(_ => Apply(), null);
                void Apply() { defaultSounds = t.Result; RebuildLibrary(); }
            });
    }

    public IReadOnlyList<Slot> Slots
    {
        get => slots;
        private set => Set(ref slots, value.ToList());
    }
    public IReadOnlyList<PadPage> Pages => pages;
    public int PageIndex => pageIndex;
    /// <summary>
    /// The index is clamped here too; with no pages a new default page is returned on each read and
    /// never stored.
    /// </summary>
    public PadPage Page => pages.Count > 0 ? pages[Math.Clamp(pageIndex, 0, pages.Count - 1)] : new() { Name = "기본", Defaults = true };
    public IReadOnlyList<PadSound> Library => library;
    /// <summary>
    /// A new set on every read, holding slot ids of the current page only.
    /// </summary>
    public HashSet<int> Playing => [.. active.Where(k => k.Page == Page.Id).Select(k => k.Slot)];
    public HashSet<int> Fading => [.. fadingKeys.Where(k => k.Page == Page.Id).Select(k => k.Slot)];
    public bool AnyPlaying => active.Count > 0;
    public IReadOnlyCollection<Key> Active => active;
    /// <summary>
    /// Ordering by the fading flag prefers a pad still sounding at full level; among equals the
    /// set's enumeration order decides. Null when the key's page no longer exists.
    /// </summary>
    public string? NowPlayingName => active.OrderBy(x => fadingKeys.Contains(x) ? 1 : 0)
        .Cast<Key?>().FirstOrDefault() is { } key && pages.FirstOrDefault(p => p.Id == key.Page) is { } page
        ? MakeSlot(key.Slot, page).Name : null;
    private void SetActive(HashSet<Key> value)
    {
        // Ducking is reported only on the transition between nothing playing and something
        // playing, passing MusicMode when sound starts and null when the last pad ends.
        var wasEmpty = active.Count == 0; active = value;
        if (value.Count == 0) Voiceover = false;
        Raise(nameof(Playing));
        // 소리가 난 동안만 배경을 낮춘다(꺼지는 중도 낮춘 소리라 뒤는 계속 낮다)
        if (wasEmpty != (value.Count == 0)) Player?.PadDuck(value.Count == 0 ? null : MusicMode);
    }

    private void SetFading(HashSet<Key> value) { fadingKeys = value; Raise(nameof(Fading)); }
    public bool Arranging { get => arranging; set => Set(ref arranging, value); }
    // 비워 두는 칸 위에 빈 칸 고리를 보이게 한 칸 번호(null = 숨김)
    public int? DrawerTarget { get => drawerTarget; set => Set(ref drawerTarget, value); }
    public bool Visible
    {
        get => visible;
        set { if (Set(ref visible, value)) settings.Set("padsVisible", value); }
    }
    public PadMusic MusicMode
    {
        get => musicMode;
        set { if (Set(ref musicMode, value)) settings.Set("padsMusic", ModeNames.Raw(value)); }
    }

    public PadBoost Boost
    {
        get => boost;
        set
        {
            // The boost is part of ReadyKey and of the cache name, so Prepare renders new copies
            // for the new level.
            if (!Set(ref boost, value)) return;
            settings.Set("padsBoost", PadBoostInfo.Raw(value));
            Prepare();
        }
    }

    public PadRepress Repress
    {
        get => repress;
        set { if (Set(ref repress, value)) settings.Set("padsRepress", PadModeInfo.Raw(value)); }
    }

    public double StopFade
    {
        get => stopFade;
        // Clamped before Set, so the stored and persisted value always lies between 0 and 3.
        set { if (Set(ref stopFade, Math.Clamp(value, 0, 3))) settings.Set("padsStopFade", stopFade); }
    }

    public PadSwitch SwitchMode
    {
        get => switchMode;
        set { if (Set(ref switchMode, value)) settings.Set("padsSwitch", PadModeInfo.Raw(switchMode)); }
    }

    // 모든 판을 읽는다. 없으면 있던 열 배치를 첫 판으로 옮긴다(옛 버전 설정이 남아 있을 때만)
    private void LoadPages()
    {
        // Null pages are dropped and each page normalized; when nothing is stored, the first page
        // is built from the flat legacy keys.
        var stored = settings.Get<List<PadPage>>("padsPages");
        if (stored is { Count: > 0 }) pages = [.. stored.Where(p => p != null).Select(p => p.Normalized())];
        if (pages.Count == 0)
            pages = [new PadPage
            {
                Name = "기본", Defaults = true,
                Custom = settings.Get<Dictionary<string, string>>("padsCustom") ?? [],
                Names = settings.Get<Dictionary<string, string>>("padsNames") ?? [],
                Order = settings.Get<List<int>>("padsOrder") ?? [],
            }.Normalized()];
        // Clamped after creation, so pages always has at least one entry here.
        pageIndex = Math.Clamp(settings.Get("padsPageIndex", 0), 0, pages.Count - 1);
        // SavePages writes the flat layout and an identical "LegacyLast" copy; if they now differ,
        // an older version edited the flat keys, and ImportLegacy carries those edits over. Stored
        // pages without that copy are resaved to create it.
        if (stored is { Count: > 0 } && settings.Get<Dictionary<string, string>>("padsLegacyLastCustom") is { } lastCustom)
        {
            var custom = settings.Get<Dictionary<string, string>>("padsCustom") ?? [];
            var names = settings.Get<Dictionary<string, string>>("padsNames") ?? [];
            var order = settings.Get<List<int>>("padsOrder") ?? [];
            var lastNames = settings.Get<Dictionary<string, string>>("padsLegacyLastNames") ?? [];
            var lastOrder = settings.Get<List<int>>("padsLegacyLastOrder") ?? [];
            if (ImportLegacy(custom, names, order, lastCustom, lastNames, lastOrder))
            { Log.Write("효과음: 예전 버전에서 바꾼 칸 지정을 첫 판으로 가져옴"); SavePages(); }
        }
        else if (stored is { Count: > 0 }) SavePages();
        Rebuild();
    }

    // 예전에 지정을 서로 다른 곳에 저장하던 방식을 판 하나로 모은다. 예전 기본값과 현재 값을
    // 비교해 사용자가 직접 바꾼 칸만 옮긴다(파일을 새로 받아도 사라지지 않는다)
    private bool ImportLegacy(Dictionary<string, string> custom, Dictionary<string, string> names,
        List<int> order, Dictionary<string, string> lastCustom,
        Dictionary<string, string> lastNames, List<int> lastOrder)
    {
        // Only slots whose flat value changed since the last save are touched, and any edit on
        // them is dropped.
        var page = pages[0];
        bool changed = false;
        for (int i = 1; i <= SlotCount; i++)
        {
            var key = $"{i}";
            var now = custom.GetValueOrDefault(key);
            if (now == lastCustom.GetValueOrDefault(key)) continue;
            changed = true;
            page.Edits.Remove(key);
            // A missing value means the slot was reset: default pages fall back to their default
            // file, other pages get that default file assigned explicitly as "lib:pads/NN_name",
            // or stay unassigned if none exists.
            if (now == null)
            {
                if (page.Defaults) page.Custom.Remove(key);
                else if (defaultFiles.FirstOrDefault(f => Path.GetFileName(f).StartsWith($"{i:00}_", StringComparison.Ordinal)) is { } f)
                    page.Custom[key] = $"{LibPrefix}pads/{Path.GetFileName(f)}";
                else page.Custom.Remove(key);
                continue;
            }
            // A legacy empty slot becomes EmptyMark on a default page and a missing key elsewhere.
            if (IsLegacyEmpty(now)) { if (page.Defaults) page.Custom[key] = EmptyMark; else page.Custom.Remove(key); continue; }
            // Known paths are stored as their ids (default sound id, or sfx prefix plus entry id);
            // anything else stays a raw path.
            if (defaultSounds.FirstOrDefault(x => PathKey.Same(x.Path, now)) is { } s) page.Custom[key] = s.Id;
            else if (Sfx.IdForPath(now) is { } sfx) page.Custom[key] = SfxPrefix + sfx;
            else page.Custom[key] = now;
        }
        foreach (var key in names.Keys.Union(lastNames.Keys).ToList())
        {
            var now = names.GetValueOrDefault(key);
            // Unchanged names, non-numeric keys and keys outside 1 to SlotCount are skipped.
            if (now == lastNames.GetValueOrDefault(key) || !int.TryParse(key, out var i) || i is < 1 || i > SlotCount) continue;
            changed = true; var it = MakeSlot(i, page);
            // A name equal to the slot's own sound or default name is removed rather than stored,
            // so it follows later sound changes.
            if (now == null || now == (it.SoundName ?? it.DefaultName)) page.Names.Remove(key); else page.Names[key] = now;
        }
        // The order is replaced whole when it differs at all.
        if (!order.SequenceEqual(lastOrder)) { changed = true; page.Order = [.. order]; }
        if (changed) pages[0] = page.Normalized();
        return changed;
    }

    private void SavePages()
    {
        // The flat layout always reflects the first page, not the current one.
        settings.Set("padsPages", pages);
        settings.Set("padsPageIndex", pageIndex);
        var (custom, names, order) = Layout;
        settings.Set("padsCustom", custom); settings.Set("padsNames", names); settings.Set("padsOrder", order);
        // 예전 버전으로 돌아가도 마지막 판이 그대로 보이도록 평탄화해 적는다(새 버전은 무시)
        settings.Set("padsLegacyLastCustom", custom);
        settings.Set("padsLegacyLastNames", names);
        settings.Set("padsLegacyLastOrder", order);
    }

    private void Rebuild()
    {
        var page = Page;
        var views = new List<Slot>();
        // Views follow page.Order, so an index in Slots plus one is the display position used by
        // TriggerAt and PositionOf.
        views.AddRange(page.Order.Select(i => MakeSlot(i, page)));
        Slots = views;
    }

    private Slot MakeSlot(int i, PadPage p)
    {
        // Only default pages have default files, found by the two-digit prefix, e.g. slot 8
        // matches "08_".
        string? def = p.Defaults ? defaultFiles.FirstOrDefault(f => Path.GetFileName(f).StartsWith($"{i:00}_", StringComparison.Ordinal)) : null;
        // The first three characters are dropped, so "08_name" shows as "name"; without a default
        // the name is "빈 칸".
        var name = def == null ? "빈 칸" : Path.GetFileNameWithoutExtension(def)[3..];
        // No custom value uses the default file; EmptyMark gives no path; sfx, lib and raw paths
        // are resolved below.
        var v = p.Custom.GetValueOrDefault($"{i}");
        string? cpath = null; string? soundName = null; bool needs = false;
        if (v == null) cpath = def;
        else if (v == EmptyMark) soundName = "빈 칸";
        else if (v.StartsWith(SfxPrefix, StringComparison.Ordinal))
        {
            var sid = v[SfxPrefix.Length..];
            var entry = Sfx.Entry(sid);
            cpath = entry != null ? SfxLibrary.LocalPath(entry) : Sfx.LocalPath(sid);
            soundName = entry?.Name ?? sid;
            // A known entry needs a download until Sfx reports it downloaded; an unknown id needs
            // one unless its local file is verified.
            needs = entry != null ? !Sfx.IsDownloaded(entry) : !Sfx.IsVerifiedFile(cpath);
        }
        else if (v.StartsWith(LibPrefix, StringComparison.Ordinal))
        {
            var s = library.FirstOrDefault(x => x.Id == v);
            // Falls back to LibraryPath when the library has no such id, so a slot still plays a
            // file still present under resources.
            cpath = s?.Path ?? LibraryPath(v);
            soundName = s?.Name ?? (cpath == null ? null : Path.GetFileNameWithoutExtension(cpath));
        }
        else { cpath = v; soundName = Path.GetFileNameWithoutExtension(v); }
        // Edits are kept only on slots with a path, so an empty slot always reports PadEdit.None.
        var edit = cpath == null ? PadEdit.None : p.Edits.GetValueOrDefault($"{i}") ?? PadEdit.None;
        return new Slot(i, name, def, v, p.Names.GetValueOrDefault($"{i}"))
        {
            Path = cpath, SoundName = soundName, Edit = edit, NeedsDownload = needs,
        };
    }

    private void PagesChanged()
    {
        SavePages();
        Rebuild();
        Raise(nameof(Pages)); Raise(nameof(PageIndex)); Raise(nameof(Page));
        Raise(nameof(Playing)); Raise(nameof(Fading));
    }

    public void GoPage(int i)
    {
        if (pages.Count == 0) return;
        // Wraps in both directions: with 3 pages, -1 becomes 2 and 3 becomes 0. Staying on the
        // same page does nothing.
        var n = ((i % pages.Count) + pages.Count) % pages.Count;
        if (n == pageIndex) return;
        Arranging = false; DrawerTarget = null; pageIndex = n;
        PagesChanged();
        Prepare();
    }
    public void PreviousPage() => GoPage(pageIndex - 1);
    public void NextPage() => GoPage(pageIndex + 1);

    public void AddPage()
    {
        if (IsLocked()) return;
        DrawerTarget = null;
        // Picks the lowest free number from count+1, e.g. two pages with "뱅크 3" taken gives "뱅크
        // 4".
        var taken = pages.Select(p => p.Name).ToHashSet();
        var n = pages.Count + 1;
        while (taken.Contains($"뱅크 {n}")) n++;
        // Inserted right after the current page, which then becomes current.
        pages.Insert(pageIndex + 1, new PadPage { Name = $"뱅크 {n}" });
        pageIndex++;
        PagesChanged();
    }

    public void DuplicatePage()
    {
        if (IsLocked()) return;
        DrawerTarget = null;
        // A new id keeps the copy's playing keys and preview groups apart from the original's.
        var copy = Page.Clone(); copy.Id = Guid.NewGuid().ToString().ToUpperInvariant();
        copy.Name = Page.Name + " 복사";
        pages.Insert(pageIndex + 1, copy); pageIndex++;
        PagesChanged();
        Prepare();
    }

    public void RenamePage(string name)
    {
        var n = name.Trim();
        if (n.Length == 0 || pages.Count == 0 || IsLocked()) return;
        // Names are trimmed and cut to 40 characters; an empty name is ignored.
        Page.Name = n.Length > 40 ? n[..40] : n; SavePages();
        Raise(nameof(Pages)); Raise(nameof(Page));
    }

    public void RemovePage()
    {
        // At least one page always remains.
        if (pages.Count <= 1 || IsLocked()) return;
        var id = Page.Id; DrawerTarget = null;
        // The removed page's pads get a 0.05 s stop, so they stop within 0.05 s of the page going
        // away.
        foreach (var k in active.Where(k => k.Page == id).ToList()) Stop(k, 0.05);
        pages.RemoveAt(pageIndex);
        // Removing the last page moves the index to the new last page.
        pageIndex = Math.Min(pageIndex, pages.Count - 1);
        PagesChanged();
        Prepare();
        EditChanged?.Invoke();
    }

    public void MovePage(int offset)
    {
        var j = pageIndex + offset;
        // Swaps the current page with its neighbour at offset; targets outside the list are
        // ignored.
        if (j < 0 || j >= pages.Count || IsLocked()) return;
        (pages[pageIndex], pages[j]) = (pages[j], pages[pageIndex]); pageIndex = j;
        PagesChanged();
    }

    public (List<PadPage> Pages, int Index) PagesSnapshot
        => ([.. pages.Select(p => p.Clone())], pageIndex);

    // 첫 판의 열 배치/이름/지정을 평탄화한다(옛 버전 호환용)
    public (Dictionary<string, string> Custom, Dictionary<string, string> Names, List<int> Order) Layout
    {
        get
        {
            // Flattens the first page for older readers; every slot gets an entry except those
            // using their default file.
            var page = pages.FirstOrDefault() ?? new PadPage { Name = "기본", Defaults = true };
            var custom = new Dictionary<string, string>();
            var names = new Dictionary<string, string>(page.Names);
            for (int i = 1; i <= SlotCount; i++)
            {
                var key = $"{i}"; var s = MakeSlot(i, page);
                // EmptyMark and default pages without a default file both end up as
                // LegacyEmptyPath.
                if (s.IsEmpty) { custom[key] = LegacyEmptyPath; continue; }
                if (s.CustomPath is { } c)
                {
                    // Library and downloadable ids are written as their resolved local paths,
                    // since the flat format holds only paths; their sound name is added unless the
                    // user set one.
                    custom[key] = c.StartsWith(LibPrefix, StringComparison.Ordinal)
                                || c.StartsWith(SfxPrefix, StringComparison.Ordinal) ? s.Path! : c;
                    if (!names.ContainsKey(key) && s.SoundName is { } sound && (c.StartsWith(LibPrefix, StringComparison.Ordinal) || c.StartsWith(SfxPrefix, StringComparison.Ordinal))) names[key] = sound;
                }
            }
            return (custom, names, [.. page.Order]);
        }
    }
    // 되돌리기 = 바뀌기 전 판 모음을 통째로 되돌린다(없던 판을 비우지 않는다)
    public void ApplyPages(IReadOnlyList<PadPage> list, int index)
    {
        // An empty or all-null list is ignored, leaving the current pages untouched.
        var normalized = list.Where(p => p != null).Select(p => p.Normalized()).ToList();
        if (normalized.Count == 0) return;
        // Playback stops first because keys refer to page ids that may not exist after the swap.
        StopImmediately();
        pages = normalized;
        pageIndex = Math.Clamp(index, 0, normalized.Count - 1);
        Arranging = false; DrawerTarget = null;
        // Invalidates any deferred Assign started against the replaced pages.
        setGeneration++;
        PagesChanged(); Prepare();
        EditChanged?.Invoke();
    }
    // 평탄화한 열 배치를 판 하나로 되돌린다(옛 호환)
    // 옛 빈 칸은 ImportLegacy 처럼 빈 칸 표시로 읽는다
    public void ApplyLayout(Dictionary<string, string> custom, Dictionary<string, string> names, List<int> order)
        => ApplyPages([new PadPage { Name = "기본", Defaults = true, Names = names, Order = order,
            Custom = custom.ToDictionary(e => e.Key, e => IsLegacyEmpty(e.Value) ? EmptyMark : e.Value) }], 0);

    // 현재 판의 칸을 켠다. 재생 중이면 설정에 따라 다시 시작하거나 멈춘다
    public void Trigger(int id)
    {
        // Keys use the slot id, not the display position.
        var key = new Key(Page.Id, id);
        var s = slots.FirstOrDefault(s => s.Id == id);
        // A second press: a fading pad is cut quickly; in Restart mode a non-looping pad restarts;
        // otherwise it fades out over StopFade.
        if (players.TryGetValue(key, out var currentlyPlaying))
        {
            if (fadingKeys.Contains(key)) Stop(key, 0.05);
            else if (Repress == PadRepress.Restart && !currentlyPlaying.Edit.Loop && s?.Path is { } restartPath)
                Restart(key, s);
            else Stop(key, StopFade);
            return;
        }
        var path = s?.Path;
        // A slot still waiting for its download beeps and calls Prepare, whose FetchMissing starts
        // the download.
        if (path == null || NeedsDownloadNow(s!) || !File.Exists(path)) { Sound.Beep(); if (s != null && NeedsDownloadNow(s)) Prepare(); return; }

        var opened = Open(s!, path);
        if (opened?.Stream is not { } fstream) return;
        // The device is opened at the file's sample rate when not ready; if that fails the stream
        // is released and nothing starts.
        if (!audio.ReadyForSound && !audio.Open(fstream.WaveFormat.SampleRate)) { fstream.Dispose(); return; }
        // Others fade over the SwitchMode time, while the new pad starts at once.
        if (OneAtATime)
            foreach (var k in active.Where(o => o != key).ToList()) Stop(k, PadModeInfo.Seconds(SwitchMode));
        players[key] = Start(key, s!, path, opened!);
        SetActive([.. active, key]);
        Player?.PlayLog?.Pad(s!.Name, Player.QueueListID);
    }

    /// <summary>
    /// Checked live at press time, unlike Slot.NeedsDownload, which was captured when the slot view
    /// was built.
    /// </summary>
    private bool NeedsDownloadNow(Slot slot)
    {
        if (!slot.IsRemote) return false;
        var entry = Sfx.Entry(slot.CustomPath![SfxPrefix.Length..]);
        // Without a known entry a file counts only if Sfx verifies it.
        if (entry == null) return slot.Path is not { } path || !Sfx.IsVerifiedFile(path);
        return !Sfx.IsDownloaded(entry);
    }

    private PadPlay Start(Key key, Slot slot, string path, Opened opened)
    {
        var mixer = audio.Mixer;
        // Frames are counted at the mixer rate, matching Timing and Progress.
        var (source, frames) = Source(opened, slot.Edit, mixer.Rate);
        // 반복하는 미리 만든 파일에는 페이드가 없어 믹서에서 페이드 인을 건다
        var rampIn = slot.Edit.FadeIn > 0 && slot.Edit.Loop && opened.Rendered;
        // Boost is baked only into rendered files, so only they report it to NormalizationGain.
        var boostDB = opened.Rendered ? PadBoostInfo.Db(Boost) : 0;
        var gain = NormalizationGain(path, boostDB) * VoiceoverGain;
        var input = mixer.Add(source, Bus.Fx, rampIn ? 0 : gain, 0);
        if (rampIn) mixer.RampTo(input, gain, slot.Edit.FadeIn);
        // The tag lets the mixer end event find this key again.
        input.Tag = new PadTag(key);
        return new PadPlay
        {
            Input = input, Frames = frames, Stream = opened.Stream, Path = path,
            Edit = slot.Edit, Rendered = opened.Rendered, BoostDB = boostDB,
        };
    }

    // 다시 누르기 = 새로 연 소리가 읽힐 때만 이전 소리를 바로 내리고 처음부터 켠다
    private void Restart(Key key, Slot slot)
    {
        // The new file is opened and proven readable before the old input is removed, so a failed
        // reopen leaves the old sound playing.
        if (!players.TryGetValue(key, out var old)) return;
        var path = slot.Path;
        if (path == null || NeedsDownloadNow(slot) || !File.Exists(path)) { Sound.Beep(); return; }
        var opened = Open(slot, path);
        if (opened == null) return;
        if (!Readable(opened.Stream)) { opened.Stream.Dispose(); Sound.Beep(); return; }
        // The old input is removed with no fade, and active is left unchanged because the key
        // stays the same.
        audio.Mixer.Remove(old.Input);
        old.Stream.Dispose();
        players[key] = Start(key, slot, path, opened);
        Player?.PlayLog?.Pad(slot.Name, Player.QueueListID);
    }

    /// <summary>
    /// Reads up to 256 blocks and rewinds to the start; zero length, no data or any exception
    /// counts as unreadable.
    /// </summary>
    private static bool Readable(WaveStream stream)
    {
        try
        {
            if (stream.TotalTime <= TimeSpan.Zero) return false;
            var buffer = new byte[Math.Max(stream.WaveFormat.BlockAlign, 1) * 256];
            var read = stream.Read(buffer, 0, buffer.Length);
            stream.Position = 0;
            return read > 0;
        }
        catch { return false; }
    }

    // 미리 만든 파일이 있으면 그것(메모리 우선), 없거나 못 읽으면 원본을 연다
    private Opened? Open(Slot slot, string path)
    {
        // A ready entry whose file has vanished is dropped, and Prepare then queues a new render
        // for later presses.
        var file = ReadyPath(slot);
        if (file != null && !File.Exists(file))
        { ready.Remove(ReadyKey(path, PadBoostInfo.Db(Boost), slot.Edit)); file = null; }
        if (file == null) Prepare();
        try
        {
            // This press plays the source directly when no rendered copy exists.
            var stream = file != null ? OpenReady(file) : Decoders.Open(path);
            if (file != null) MarkUsed([file]);
            return new Opened(stream, file != null);
        }
        catch
        {
            // A rendered copy that fails to open is purged from ready, memory and disk, then the
            // source is tried; if that also fails it beeps and returns null.
            if (file != null)
            {
                ready.Remove(ReadyKey(path, PadBoostInfo.Db(Boost), slot.Edit));
                memory.TryRemove(file, out _);
                try { File.Delete(file); } catch { }
            }
            try { return new Opened(Decoders.Open(path), false); }
            catch { Sound.Beep(); return null; }
        }
    }

    // (믹서에 넣을 소리, 프레임 수). 원본이면 잘라 내기/페이드/음압을 재생하면서 건다
    private static (ISampleProvider, double) Source(Opened o, PadEdit edit, int rate)
    {
        if (o.Rendered)
        {
            // Rendered files are already trimmed, so their whole length counts.
            var frames = o.Stream.TotalTime.TotalSeconds * rate;
            return (Decoders.ToMixer(edit.Loop ? new LoopWave(o.Stream) : o.Stream, rate), frames);
        }
        var total = o.Stream.TotalTime.TotalSeconds;
        // Start is held 0.05 s before the end, e.g. Start 5 on a 2 s file seeks to 1.95.
        var start = Math.Min(edit.Start, Math.Max(total - 0.05, 0));
        if (start > 0) o.Stream.CurrentTime = TimeSpan.FromSeconds(start);
        // Length runs to End or the file end, at least 0.05 s; e.g. Start 0.5 with no End on a 3 s
        // file gives 2.5 s, 120000 frames at 48 kHz.
        var length = Math.Max(Math.Min(edit.End ?? total, total > 0 ? total : double.MaxValue) - start, 0.05);
        // Live gain is capped at 1: -6 dB gives about 0.50, +6 dB stays 1.
        var gain = (float)Math.Min(Math.Pow(10, edit.GainDB / 20), 1);
        return (new PadShape(Decoders.ToMixer(o.Stream, rate), o.Stream, start, length, edit, gain), length * rate);
    }

    public void TriggerAt(int position)
    {
        // Position is 1-based in display order; out-of-range values do nothing.
        if (position >= 1 && position <= slots.Count) Trigger(slots[position - 1].Id);
    }

    public void Move(int id, int target)
    {
        var order = Page.Order;
        // Moves id into target's index: order [1,2,3,4] moving 1 onto 3 gives [2,3,1,4].
        int from = order.IndexOf(id), to = order.IndexOf(target);
        if (id == target || from < 0 || to < 0 || IsLocked()) return;
        order.RemoveAt(from); order.Insert(to, id);
        SavePages();
        Rebuild();
    }

    // 지금 판의 그 자리가 재생 중이면 그것을, 아니면 다른 판의 같은 자리를 멈춘다
    public void StopFromRemote(int position)
    {
        // The current page's pad at that position wins; otherwise pads on other pages sitting at
        // the same position are faded out.
        if (position >= 1 && position <= slots.Count && Playing.Contains(slots[position - 1].Id))
        { Stop(slots[position - 1].Id); return; }
        foreach (var key in active.Where(k => k.Page != Page.Id && PositionIn(k) == position).ToList())
            Stop(key, StopFade);
    }

    /// <summary>
    /// Display position of a key on its own page, or null when the page or slot is gone.
    /// </summary>
    private int? PositionIn(Key k)
    {
        var page = pages.FirstOrDefault(p => p.Id == k.Page);
        var index = page?.Order.IndexOf(k.Slot) ?? -1;
        return index >= 0 ? index + 1 : null;
    }

    // 다른 판에서 재생 중이면 그 칸(1-기준)과 이름
    public (int Position, string Name)? OtherPagePlaying
    {
        get
        {
            var key = active.FirstOrDefault(a => a.Page != Page.Id);
            // The default Key has a null page id, which means no other page is playing.
            if (key.Page == null) return null;
            var page = pages.FirstOrDefault(p => p.Id == key.Page);
            var position = page == null ? null : PositionIn(key);
            return position is { } pos ? (pos, MakeSlot(key.Slot, page!).Name) : null;
        }
    }
    public string? OtherPagePlayingName => OtherPagePlaying?.Name;

    public void Stop(int id, double? fade = null) => Stop(new Key(Page.Id, id), fade ?? StopFade);
    /// <summary>
    /// Only starts the fade and marks the key fading; Tick or the mixer end event removes it later.
    /// </summary>
    private void Stop(Key key, double fade)
    {
        if (!players.TryGetValue(key, out var ply)) return;
        // Fades are at least 0.05 s, and stopping an already fading pad shortens it to 0.05 s.
        fade = fadingKeys.Contains(key) ? 0.05 : Math.Max(fade, 0.05);
        SetFading([.. fadingKeys, key]);
        audio.Mixer.RampTo(ply.Input, 0, fade);
    }
    public void YieldToMusic()
    {
        // Uses the switch time, the same fade as when another pad takes over.
        foreach (var key in active.ToList()) Stop(key, PadModeInfo.Seconds(SwitchMode));
    }
    public void StopAll() { foreach (var key in active.ToList()) Stop(key, StopFade); }
    public void StopAllNow() { foreach (var key in active.ToList()) Stop(key, 0.05); }
    // 페이드 없이 그 자리에서 멈추고 파일도 놓는다
    public void StopImmediately()
    {
        // Mixer is null-checked here, so playback can be cleared with no mixer present.
        foreach (var (_, ply) in players.ToList()) { audio.Mixer?.Remove(ply.Input); ply.Stream.Dispose(); }
        players.Clear();
        SetFading([]); SetActive([]);
    }

    // (재생한 초, 파일 길이 초)
    public (double Played, double Total)? Timing(int id)
    {
        // Null for keys not playing or with no frame count; both values are frames divided by the
        // mixer rate.
        if (!players.TryGetValue(new Key(Page.Id, id), out var ply) || ply.Frames <= 0) return null;
        var mixer = audio.Mixer;
        if (mixer == null) return null;
        double frames = mixer.Rate;
        var played = Played(ply);
        return (played / frames, ply.Frames / frames);
    }

    public double Progress(int id)
    {
        if (!players.TryGetValue(new Key(Page.Id, id), out var ply) || ply.Frames <= 0) return 0;
        return Math.Min(1, Played(ply) / ply.Frames);
    }

    /// <summary>
    /// Looping pads wrap: with 48000 frames, 120000 played gives 24000, 0.5 s at 48 kHz.
    /// </summary>
    private static double Played(PadPlay p) =>
        p.Edit.Loop ? p.Input.FramesPlayed % Math.Max(p.Frames, 1) : Math.Min(p.Input.FramesPlayed, p.Frames);

    /// <summary>
    /// Must be called regularly; it finishes fading inputs whose gain reached zero and whose ramp
    /// has ended.
    /// </summary>
    public void Tick()
    {
        foreach (var (key, ply) in players.ToList())
            if (fadingKeys.Contains(key) && audio.Mixer.GainOf(ply.Input) <= 0 && !audio.Mixer.Ramping(ply.Input))
            { audio.Mixer.Remove(ply.Input); Finished(key); }
    }
    /// <summary>
    /// Each step checks membership, so a second call for the same key changes nothing.
    /// </summary>
    private void Finished(Key key)
    {
        if (players.Remove(key, out var ply)) ply.Stream.Dispose();
        if (fadingKeys.Contains(key)) SetFading([.. fadingKeys.Where(f => f != key)]);
        if (active.Contains(key)) SetActive([.. active.Where(k => k != key)]);
    }

    private void Update(int id, Action<PadPage> change)
    {
        if (pages.Count == 0) return; // 판 없이는 바꿀 칸이 없다(첫 판은 반드시 있다)
        if (IsLocked()) return;
        change(Page);
        var ck = new Key(Page.Id, id);
        // The bump makes a deferred Assign for this slot give up, since the user changed it after
        // asking.
        slotRevision[ck] = slotRevision.GetValueOrDefault(ck) + 1;
        SavePages();
        Rebuild();
        Raise(nameof(Pages));
        // Prepare renders the slot's new edit before the next press.
        Prepare();
        EditChanged?.Invoke();
    }

    // 예전 복사본 = 등록한 파일에 연결한다. 처음 보는 파일 = 기존 항목의 파일이면 그 항목을 지정(항목
    // 경로로 적는다 = 다른 콘텐츠의 항목을 이어 붙이지 않는다), 아니면 파일 경로 그대로
    public void Assign(int id, string path)
    {
        // Prefers an already registered entry for the file, then a local library sound with the
        // same path, and only then stores the raw path.
        var sid = Sfx.IdForPath(path);
        if (sid != null && library.FirstOrDefault(s => s.Id == SfxPrefix + sid) is { } byId) { Assign(id, byId); return; }
        if (library.FirstOrDefault(s => s.Remote == null && PathKey.Same(s.Path, path)) is { } existing)
        { Assign(id, existing); return; }
        Update(id, p => { p.Custom[$"{id}"] = path; p.Edits.Remove($"{id}"); });
    }

    // 새로 받는 소리를 지금 고른 패드에 넣는 모든 길이 통과한다(받는 동안 고른 칸이
    // 다른 소리로 바뀌면 넣지 않는다). 받아 내서 읽힐 때까지는 지금 칸/배치를 움직이지 않는다
    public void Assign(int id, PadSound sound)
    {
        // A locked pad set or a blocked sound changes nothing.
        if (IsLocked() || IsBlocked(sound)) return;
        if (!IsReady(sound))
        {
            var key = new Key(Page.Id, id);
            // The slot's revision is bumped to mark this request; any later edit of the slot bumps
            // it again and cancels this one.
            var revision = slotRevision[key] = slotRevision.GetValueOrDefault(key) + 1;
            var generation = setGeneration;
            EnsureReady(sound).ContinueWith(t =>
            {
                // Failed or unsuccessful downloads leave the slot as it was.
                if (t.Status != TaskStatus.RanToCompletion || !t.Result) return;
                if (context == null) { Apply(); return; }
                context.Post(_ => Apply(), null);
                void Apply()
                {
                    // Applied only if the page is still current, the slot unchanged, the pages not
                    // replaced, the set unlocked and the sound still listed and ready.
                    if (Page.Id == key.Page && slotRevision.GetValueOrDefault(key) == revision &&
                        setGeneration == generation && !IsLocked() &&
                        library.FirstOrDefault(x => x.Id == sound.Id) is { } chosen && IsReady(chosen))
                        AssignNow(id, chosen);
                }
            });
            return;
        }
        AssignNow(id, sound);
    }

    private void AssignNow(int id, PadSound sound)
    {
        Update(id, p =>
        {
            // The old custom name is dropped so the new sound's name shows; looping sounds start
            // with a Loop edit.
            p.Custom[$"{id}"] = sound.Id; p.Names.Remove($"{id}");
            if (sound.Loop) p.Edits[$"{id}"] = new PadEdit { Loop = true };
            else p.Edits.Remove($"{id}");
        });
    }
    /// <summary>
    /// Default pages fall back to their default file; other pages end up empty.
    /// </summary>
    public void Reset(int id) => Update(id, p => { p.Custom.Remove($"{id}"); p.Edits.Remove($"{id}"); });
    // 비움 = 멈춘 뒤 바꾼다(기본 판에는 "-"로 적힌다)
    public void Clear(int id)
    {
        if (IsLocked()) return;
        // Stopped before the change, because the running key would otherwise outlive its slot's
        // sound.
        Stop(id, 0.05);
        // Default pages need EmptyMark, since a missing key there means the default file.
        Update(id, p
            => { if (p.Defaults) p.Custom[$"{id}"] = EmptyMark; else p.Custom.Remove($"{id}"); p.Names.Remove($"{id}"); p.Edits.Remove($"{id}"); });
    }
    /// <summary>
    /// Normalized edits that are empty are removed rather than stored.
    /// </summary>
    public void SetEdit(int id, PadEdit edit) => Update(id, p =>
    { var e = edit.Normalized(); if (e.IsEmpty) p.Edits.Remove($"{id}"); else p.Edits[$"{id}"] = e; });
    public void Rename(int id, string name)
    {
        var s = slots.FirstOrDefault(a => a.Id == id);
        if (s == null) return;
        var n = name.Trim();
        Update(id, p =>
        {
            // 빈 이름 / 효과음 자체 이름 = 새로 적지 않는다
            if (n.Length == 0 || n == (s.SoundName ?? s.DefaultName)) p.Names.Remove($"{id}");
            else p.Names[$"{id}"] = n;
        });
    }
    public void ResetName(int id) => Rename(id, "");

    // 재생 패널의 N번과 대응(1-기준)
    public int? PositionOf(int id)
    {
        // 1-based display position, or null for an id not on the current page.
        var index = slots.FindIndex(s => s.Id == id);
        return index < 0 ? null : index + 1;
    }

    public Track? PreviewTrack(Slot slot)
    {
        if (slot.Path is not { } path) return null;
        // The group encodes page id and slot id so SlotForPreview can find the slot again.
        return new Track(path, slot.Name, $"{PreviewGroupPrefix}{Page.Id}:{slot.Id}");
    }

    // 미리 듣기와 저장된 판의 실제 칸이 같고 같은 파일일 때만 해당 칸의 편집값을 넘긴다.
    private Slot? SlotForPreview(Track? t)
    {
        if (t?.Group.StartsWith(PreviewGroupPrefix, StringComparison.Ordinal) is not true) return null;
        var parts = t.Group[PreviewGroupPrefix.Length..].Split(':');
        // Exactly one colon is accepted, so page ids containing ':' never match.
        if (parts.Length != 2 || !int.TryParse(parts[1], out var id) ||
            pages.FirstOrDefault(p => p.Id == parts[0]) is not { } page) return null;
        var slot = MakeSlot(id, page);
        // Edits apply only if the slot still plays the same file as the preview track.
        return slot.Path is { } path && PathKey.Same(path, t.Path) ? slot : null;
    }
    /// <summary>
    /// Looping slots get no fade-out and a loop range from Start to End; others get no loop range.
    /// </summary>
    public PreviewShape? PreviewShapeOf(Track? t) => SlotForPreview(t) is { } slot
        ? new(slot.Edit.Start, slot.Edit.End, slot.Edit.FadeIn, slot.Edit.Loop ? 0 : slot.Edit.FadeOut,
            slot.Edit.Loop ? slot.Edit.Start : null, slot.Edit.Loop ? slot.Edit.End : null) : null;
    public double? PreviewGain(Track? t) => SlotForPreview(t)?.Edit.GainDB;

    private static List<PadSound> DefaultSounds(List<string> defaults)
        => [.. defaults.Select(f => new PadSound($"{LibPrefix}pads/{Path.GetFileName(f)}", "기본 효과음",
            Path.GetFileNameWithoutExtension(f)[3..], f, null, false))];

    // 모든 판의 효과음을 미리 만들어 둔다(지금 판부터). 쓰지 않는 메모리 사본은 버린다
    public void Prepare()
    {
        // Order: start missing downloads, collect distinct sounds with current page first, drop
        // unused memory copies, schedule pruning, queue analysis, then start renders.
        var db = PadBoostInfo.Db(Boost);
        FetchMissing();
        var sounds = AllSounds().Where(s => File.Exists(s.Path)).ToList();
        var keep = sounds.Select(s => ready.GetValueOrDefault(ReadyKey(s.Path, db, s.Edit))).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Memory copies not backing any current ready file, e.g. those of another boost level, are
        // released.
        foreach (var f in memory.Keys.Where(f => !keep.Contains(f)).ToList()) memory.TryRemove(f, out _);
        PruneSoon(sounds);
        foreach (var s in sounds)
        {
            if (Player is { Normalize: true, NormalizePads: true }) Player.Analyzer?.AnalyzeQuietly(s.Path);
            var key = ReadyKey(s.Path, db, s.Edit);
            // Skips keys already rendered or in flight.
            if (ready.ContainsKey(key) || !preparing.Add(key)) continue;
            Task.Run(async () =>
            {
                // Waits for one of the two shared render slots before decoding.
                await RenderSlots.WaitAsync();
                try { var file = Render(s.Path, db, s.Edit); if (file != null) Remember(file); return file; }
                finally { RenderSlots.Release(); }
            }).ContinueWith(t =>
            {
                void Store()
                { lock (ready) { preparing.Remove(key); if (t.Status == TaskStatus.RanToCompletion && t.Result is { } f) ready[key] = f; } }
                if (context == null) Store(); else context.Post(_ => Store(), null);
            });
        }
    }

    // 판에 지정된 효과음 중 아직 받지 않은 것을 받는다. 목록에 없는 것이 있으면 목록을 다시 읽는다(1분에 한 번)
    private void FetchMissing()
    {
        // Collects downloadable ids across all pages, not only the current one.
        var ids = Pages.SelectMany(p => p.Custom.Values).Where(v => v.StartsWith(SfxPrefix, StringComparison.Ordinal))
            .Select(v => v[SfxPrefix.Length..]).Distinct().ToList();
        var needsList = false;
        foreach (var sid in ids)
        {
            var entry = Sfx.Entry(sid);
            if (entry == null) { needsList = true; continue; }
            // Each id is fetched automatically once; a failed download is not retried by this
            // path.
            if (Sfx.IsDownloaded(entry) || Sfx.IsDownloading(sid) || Sfx.Blocked(entry) || !autoFetched.Add(sid)) continue;
            Sfx.Download(entry);
        }
        // Unknown ids trigger a list refresh at most once a minute, and not while a refresh runs.
        if (needsList && !Sfx.Refreshing && DateTime.UtcNow - listTriedAt > TimeSpan.FromMinutes(1))
        { listTriedAt = DateTime.UtcNow; Sfx.Refresh(true); }
    }
    // 편집을 바꾸면 fingerprint가 달라 새로 만들어진다.
    public static string CacheName(string path, double db, PadEdit? edit = null)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"v3|{path}|{File.GetLastWriteTimeUtc(path).Ticks}|{db}{edit?.Fingerprint}"))) + ".wav";

    // 캐시 정리는 한 시간에 한 번만 백그라운드에서 한다
    private static void PruneSoon(IReadOnlyList<(string Path, PadEdit Edit)> sounds)
    {
        // The timestamp is static, so pruning runs at most once an hour per process.
        if (DateTime.UtcNow - lastPrune < TimeSpan.FromHours(1)) return;
        lastPrune = DateTime.UtcNow;
        Task.Run(() => { var (n, b) = PruneCache(sounds, now: null); if (n > 0) Log.Write($"효과음 캐시 정리 {n}개 {b / 1048576}MB"); });
    }

    public static (int Deleted, long Bytes) PruneCache(IEnumerable<string> sources, string? dir = null, DateTime? now = null)
        => PruneCache(sources.Select(s => (s, PadEdit.None)), dir, now);

    public static (int Deleted, long Bytes) PruneCache(IEnumerable<(string, PadEdit)> sounds, string? dir = null, DateTime? now = null)
    {
        // The default folder is the pads cache that Render writes to.
        dir ??= AppPaths.Cache("pads");
        var n = now ?? DateTime.UtcNow;
        // 모든 음압 단계의 파일을 보호한다
        var active = sounds.Where(s => File.Exists(s.Item1))
            .SelectMany(i => Enum.GetValues<PadBoost>().Select(b => CacheName(i.Item1, PadBoostInfo.Db(b), i.Item2)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Protected files are touched so their write time stays recent.
        MarkUsed([.. active.Select(x => Path.Combine(dir, x)).Where(File.Exists)]);
        int deleted = 0; long freed = 0;
        IEnumerable<string> files;
        // A folder that cannot be listed prunes nothing.
        try { files = Directory.EnumerateFiles(dir).ToList(); } catch { return (0, 0); }
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var partial = name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
            if (!partial && !name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) continue;
            if (active.Contains(name)) continue;
            // Unprotected .wav files older than PruneAge and .tmp files older than an hour are
            // deleted; other extensions and per-file errors are skipped.
            try { var info = new FileInfo(file); if (n - info.LastWriteTimeUtc <= (partial ? TimeSpan.FromHours(1) : PruneAge)) continue; var len = info.Length; info.Delete(); deleted++; freed += len; } catch { }
        }
        return (deleted, freed);
    }

    // 편집(잘라 내기/음압/페이드)을 적용해 캐시에 wav로 쓴다. 이미 있으면 그 파일
    public static string? Render(string path, double db, PadEdit? edit = null)
    {
        edit ??= PadEdit.None;
        try
        {
            var dir = AppPaths.Cache("pads");
            // The name is a SHA-256 hash of a version tag, the path, its last write time, the dB
            // and the edit fingerprint, so any change makes a new file.
            var output = Path.Combine(dir, CacheName(path, db, edit));
            if (File.Exists(output)) return output;
            var (samples, format) = Decoders.ReadAll(path);
            var channels = format.Channels;
            var rate = format.SampleRate;
            int frameCount = samples.Length / channels;
            double seconds = (double)frameCount / rate;
            // Non-finite times count as 0, others are clamped into the file length.
            double Sec(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, seconds) : 0;
            // E.g. a 2 s file at 48 kHz is 96000 frames; Start 0.5 gives frame 24000, End 1.5
            // gives 72000, and End never falls before start+1.
            int start = Math.Min((int)(Sec(edit.Start) * rate), Math.Max(frameCount - 1, 0));
            int end = edit.End is double endSec
                ? Math.Clamp((int)(Sec(endSec) * rate), Math.Min(start + 1, frameCount), frameCount)
                : frameCount;
            // 앞쪽 무음은 건너뛴다
            int skip = SoundStart(samples, start * channels, Math.Max(end - start, 0) * channels, channels, rate);
            start += skip;
            // At least one frame is written; any frames past the file end stay silent.
            int outFrames = Math.Max(end - start, 1);
            var trimmed = new float[outFrames * channels];
            Array.Copy(samples, start * channels, trimmed, 0,
                       Math.Max(Math.Min(outFrames, frameCount - start), 0) * channels);
            var totalDb = db + edit.GainDB;
            // Boost and edit gain are applied together through the limiter.
            if (totalDb != 0) Limiter.Apply(trimmed, channels, (float)Math.Pow(10, totalDb / 20), rate);
            // Looping renders get no fades; the mixer fades them in instead.
            if (!edit.Loop) ApplyFades(trimmed, channels, rate, edit, (double)skip / rate);
            // Written to .tmp and moved over the final name, so the cached name never holds a
            // partial file.
            var tmp = output + ".tmp";
            using (var writer = new WaveFileWriter(tmp, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels)))
                writer.WriteSamples(trimmed, 0, trimmed.Length);
            File.Move(tmp, output, true);
            return output;
        }
        catch (Exception ex) { Log.Write($"효과음 미리 만들기 실패 {path}: {ex.Message}"); return null; }
    }
    // 잰값이 아직 없을 때 쓰는 배율
    public static readonly float UnmeasuredGain = (float)Math.Pow(10, -0.6);

    /// <summary>
    /// Fades are timed from the edit start: with FadeIn 0.1 and 0.05 s skipped, the first frame
    /// gets gain 0.5.
    /// </summary>
    public static void ApplyFades(float[] samples, int channels, int rate, PadEdit edit, double skipped)
    {
        int frames = samples.Length / channels;
        // Fade lengths are fitted to the duration including the skipped silence.
        var (fadeIn, fadeOut) = EditValues.FitFades(edit.FadeIn, edit.FadeOut, (double)frames / rate + skipped);
        if (fadeIn > 0) for (int i = 0; i < frames; i++)
        {
            double sec = skipped + (double)i / rate;
            if (sec >= fadeIn) break;
            float gain = (float)(sec / fadeIn);
            for (int c = 0; c < channels; c++) samples[i * channels + c] *= gain;
        }
        if (fadeOut > 0)
        {
            // The last n frames drop linearly from 1 to 1/n; FadeOut 0.5 at 48 kHz gives n =
            // 24000.
            int n = Math.Min((int)(fadeOut * rate), frames);
            for (int i = 0; i < n; i++)
            {
                int pos = frames - n + i; float gain = (float)(n - i) / n;
                for (int c = 0; c < channels; c++) samples[pos * channels + c] *= gain;
            }
        }
    }

    // 처음으로 들리는 소리(0.004 이상)보다 5ms 앞의 프레임
    public static int SoundStart(float[] samples, int channels, int rate)
        => SoundStart(samples, 0, samples.Length, channels, rate);

    // 전체를 보지 않고 잘라 내는 소리 범위만 본다
    public static int SoundStart(float[] samples, int offset, int count, int channels, int rate)
    {
        int end = Math.Min(offset + count, samples.Length);
        // Returns the frame of the first sample at or above 0.004 minus rate/200 frames (5 ms, 240
        // at 48 kHz), floored at 0; e.g. stereo sample 4800 gives frame 2400 - 240 = 2160.
        for (int i = offset; i < end; i++)
            if (Math.Abs(samples[i]) >= 0.004f) return Math.Max(0, (i - offset) / channels - rate / 200);
        // A silent range skips nothing.
        return 0;
    }

    private void RebuildLibrary()
    {
        // Default sounds come first, then downloadable entries with their local paths.
        library = [.. defaultSounds, .. Sfx.Entries.Select(e => new PadSound(SfxPrefix + e.Id, e.Category, e.Name, SfxLibrary.LocalPath(e), e.Duration, e.Loop) { Remote = e })];
        Raise(nameof(Library));
    }
    public bool IsReady(PadSound s) => s.Remote == null || Sfx.IsDownloaded(s.Remote);
    public bool IsDownloading(PadSound s) => s.Remote != null && Sfx.IsDownloading(s.Remote.Id);
    public bool IsBlocked(PadSound s) => s.Remote != null && Sfx.Blocked(s.Remote);
    /// <summary>
    /// Local sounds are ready at once; remote ones report whether their download succeeded.
    /// </summary>
    public Task<bool> EnsureReady(PadSound s) => s.Remote == null ? Task.FromResult(true) : Sfx.Download(s.Remote);

    // lib: 값을 자원 폴더 안의 경로로(폴더 밖으로 나가는 값은 받지 않는다)
    public static string? LibraryPath(string value)
    {
        // Only "lib:" values resolve, and any ".." in the rest is rejected, so a value cannot
        // leave the resources folder.
        if (!value.StartsWith(LibPrefix, StringComparison.Ordinal)) return null;
        var rel = value[LibPrefix.Length..];
        if (rel.Length == 0 || rel.Contains("..")) return null;
        return Path.Combine(ResourcesDir, rel.Replace('/', Path.DirectorySeparatorChar));
    }
    public IReadOnlyList<string> LibraryCategories => [.. library.Select(s => s.Category).Distinct()];

    // 기본 파일명(08_불.m4a)을 Library id(lib-08)로
    public static string? LibSoundId(string fileName)
        => fileName.Length > 3 && char.IsAsciiDigit(fileName[0]) && char.IsAsciiDigit(fileName[1]) && fileName[2] == '_' ? "lib-" + fileName[..2] : null;
    public static string? RemoteSoundId(Slot s)
    {
        if (s.Path == null) return null; // 빈 칸
        // Downloadable slots give their id; default pad files give "lib-NN", e.g. "08_x.m4a" gives
        // "lib-08"; raw paths give null.
        if (s.CustomPath is { } custom)
            return custom.StartsWith(SfxPrefix, StringComparison.Ordinal) ? custom[SfxPrefix.Length..] is { Length: > 0 } id ? id : null
                : custom.StartsWith(LibPrefix + "pads/", StringComparison.Ordinal) ? LibSoundId(custom[(LibPrefix.Length + 5)..])
                : null;
        // 기본 자리의 기본 파일 → 그 기본 항목과 연결
        return s.DefaultPath is { } def ? LibSoundId(Path.GetFileName(def)) : null;
    }

    // lib-NN(기본 항목)은 기본 파일명으로, 그 밖의 id는 받는 효과음 항목으로 찾는다
    public PadSound? DrawerSound(string id)
    {
        // Accepts exactly "lib-" plus two digits from 01 to 10; NumberStyles.None rejects signs
        // and spaces.
        if (id.StartsWith("lib-", StringComparison.Ordinal))
            return id.Length == 6 && int.TryParse(id[4..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= SlotCount
                ? library.FirstOrDefault(s => s.Remote == null && s.Id.StartsWith(LibPrefix + "pads/", StringComparison.Ordinal) && LibSoundId(s.Id[(LibPrefix.Length + 5)..]) == id)
                : null;
        // Any other id must match a downloadable entry.
        return library.FirstOrDefault(s => s.Remote != null && s.Id == SfxPrefix + id);
    }

    /// <summary>
    /// Looks up the file rendered for the slot's edit at the current boost.
    /// </summary>
    public string? ReadyPath(Slot slot)
    {
        if (slot.Path is not { } source) return null;
        return ready.GetValueOrDefault(ReadyKey(source, PadBoostInfo.Db(Boost), slot.Edit));
    }

    // 편집 없는 소리의 미리 만든 파일
    public string? ReadyPath(string path) => ready.GetValueOrDefault(ReadyKey(path, PadBoostInfo.Db(Boost), PadEdit.None));
    /// <summary>
    /// Includes the file's last write time, so a changed source misses the old ready entry.
    /// </summary>
    private static string ReadyKey(string path, double db, PadEdit edit)
        => $"{db}|{path}|{File.GetLastWriteTimeUtc(path).Ticks}{edit.Fingerprint}";

    private List<(string Path, PadEdit Edit)> AllSounds()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string Path, PadEdit Edit)>();
        // Starts at the current page so its sounds render first.
        foreach (var p in Pages.Skip(pageIndex).Concat(Pages.Take(pageIndex)))
            for (int i = 1; i <= SlotCount; i++)
            {
                var s = MakeSlot(i, p);
                // Slots still waiting for downloads are skipped, and each path and edit pair
                // appears once.
                if (s.Path is { } path && !s.NeedsDownload && seen.Add(path + s.Edit.Fingerprint))
                    result.Add((path, s.Edit));
            }
        return result;
    }

    // 썼다고 표시 = 수정 시각을 지금으로 바꿔 정리에서 빠지게 한다
    public static void MarkUsed(IReadOnlyList<string> files) => Task.Run(() =>
    {
        // Runs in the background; files that cannot be touched are ignored.
        foreach (var f in files) { try { File.SetLastWriteTimeUtc(f, DateTime.UtcNow); } catch { } }
    });

    // 미리 만든 파일을 메모리에 올려 둔다(한도를 넘으면 파일에서 읽는다)
    private static void Remember(string file)
    {
        try
        {
            if (memory.ContainsKey(file)) return;
            var bytes = new FileInfo(file).Length;
            // A file over 8 MiB, or one that would lift the total over 64 MiB, is read from disk
            // instead.
            if (bytes > MemoryEach || memory.Values.Sum(b => (long)b.Length) + bytes > MemoryTotal) return;
            memory[file] = File.ReadAllBytes(file);
        }
        catch { /* 파일로 읽을 수 있으면 그뿐이다 */ }
    }
    public static void ForgetMemory() => memory.Clear();
    /// <summary>
    /// A remembered file is read from a read-only memory stream instead of from disk.
    /// </summary>
    private static WaveStream OpenReady(string file) => memory.TryGetValue(file, out var bytes)
        ? new WaveFileReader(new MemoryStream(bytes, writable: false)) : new WaveFileReader(file);
    // 메모리에 올리는 한도: 파일 하나 / 모두 합쳐서
    private const long MemoryEach = 8 * 1024 * 1024;
    private const long MemoryTotal = 64 * 1024 * 1024;

    /// <summary>
    /// Path null means an empty slot; Name prefers the user's name, then the sound's, then the
    /// default's.
    /// </summary>
    public sealed record Slot(int Id, string DefaultName, string? DefaultPath, string? CustomPath, string? CustomName)
    {
        public string? Path { get; init; }
        public string? SoundName { get; init; }
        public PadEdit Edit { get; init; } = PadEdit.None;
        public bool IsCustom => CustomPath != null;
        /// <summary>
        /// Downloadable sounds count as library sounds too.
        /// </summary>
        public bool IsLibrary => (CustomPath?.StartsWith(LibPrefix, StringComparison.Ordinal) ?? false) || IsRemote;
        public bool IsRemote => CustomPath?.StartsWith(SfxPrefix, StringComparison.Ordinal) ?? false;
        public bool NeedsDownload { get; init; }
        public bool IsEmpty => Path == null;
        public string Name => CustomName ?? SoundName ?? DefaultName;
    }

    /// <summary>
    /// Identifies a pad by page id and slot id, so the same slot on two pages plays independently.
    /// </summary>
    public readonly record struct Key(string Page, int Slot);

    /// <summary>
    /// Private, so only inputs started here are recognized by the mixer end event.
    /// </summary>
    private sealed record PadTag(Key Key);

    private sealed class PadPlay
    {
        public required MixInput Input;
        /// <summary>
        /// Frame count at the mixer rate, used for Timing, Progress and loop wrapping.
        /// </summary>
        public required double Frames;
        public required WaveStream Stream;
        public required string Path;
        /// <summary>
        /// The edit captured when playback started; a later edit does not change a running pad.
        /// </summary>
        public required PadEdit Edit;
        public required bool Rendered;
        public required double BoostDB;
    }

    /// <summary>
    /// Rendered is true when the stream came from the cache, which changes how Source and Start
    /// shape it.
    /// </summary>
    private sealed record Opened(WaveStream Stream, bool Rendered);
}
