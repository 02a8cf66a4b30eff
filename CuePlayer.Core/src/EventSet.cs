/*
 * Saves and restores named event sets, each a snapshot of the library's playlists plus the effect
 * pad layout, as one JSON file per set in the roaming "sets" folder. EventSets keeps Items in
 * memory, and Save, Load, Delete and Import each end with Reload, which rebuilds Items newest
 * first. Load first saves the current state under the backup name and then puts clones of the
 * stored playlists into the library. It then applies the pad pages, or the older
 * custom/names/order layout when a set has no pages.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CuePlayer.Core;

/// <summary>행사 세트 하나 — 플레이리스트들 + 이펙트 패드.</summary>
public sealed class EventSet
{
    public string Name { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public List<StoredPlaylist> Playlists { get; set; } = new();

    public Dictionary<string, string> PadsCustom { get; set; } = new();
    public Dictionary<string, string> PadsNames { get; set; } = new();
    public List<int> PadsOrder { get; set; } = new();
    /// <summary>없으면(구버전 세트) PadsCustom·PadsNames·PadsOrder 로 적용.</summary>
    public List<PadPage>? PadsPages { get; set; }
    public int? PadsPage { get; set; }

    /// <summary>
    /// JsonIgnore keeps this display text out of saved files. The bank count shows only for more
    /// than one page; otherwise the custom pad count shows, if there are any.
    /// </summary>
    [JsonIgnore]
    public string Summary =>
        $"플레이리스트 {Playlists.Count}개 · {Playlists.Sum(p => p.Items.Count)}곡"
        + (PadsPages is { Count: > 1 } ? $" · 효과음 뱅크 {PadsPages.Count}개"
            : PadsCustom.Count > 0 ? $" · 효과음 내 음원 {PadsCustom.Count}칸" : "");
}

/// <summary>세트들 — 여러 개를 이름별로 저장해 둘 수 있다.</summary>
public sealed class EventSets
{
    public IReadOnlyList<EventSet> Items { get; private set; } = Array.Empty<EventSet>();

    /// <summary>불러오기 직전의 라이브러리를 여기에 남긴다 — 실수해도 되돌릴 수 있게.</summary>
    public const string BackupName = "불러오기 전 자동 백업";

    public static string Dir => Path.Combine(AppPaths.Roaming, "sets");

    public EventSets() => Reload();

    public void Reload()
    {
        var all = new List<EventSet>();
        if (Directory.Exists(Dir))
            foreach (var f in Directory.GetFiles(Dir, "*.json"))
            {
                try
                {
                    // A file that fails to parse is logged and skipped, so the other sets still
                    // load. A file that deserializes to null is dropped without a log entry.
                    if (JsonSerializer.Deserialize<EventSet>(File.ReadAllText(f), SettingsStore.Json) is { } s)
                        all.Add(s);
                }
                catch (Exception ex) { Log.Write($"행사 세트를 못 읽음 {Path.GetFileName(f)}: {ex.Message}"); }
            }

        Items = all.OrderByDescending(s => s.SavedAt).ToList();
    }

    public bool Exists(string name) => File.Exists(PathFor(name));

    public void Save(string name, Library lib, EffectPads pads)
    {
        name = name.Trim();
        // A blank or whitespace-only name writes nothing.
        if (name.Length == 0) return;
        var (custom, names, order) = pads.Layout;
        var (pages, page) = pads.PagesSnapshot;
        var set = new EventSet
        {
            Name = name, SavedAt = DateTime.Now,
            Playlists = lib.Snapshot(),
            PadsCustom = custom, PadsNames = names, PadsOrder = order,
            PadsPages = pages, PadsPage = page,
        };
        Directory.CreateDirectory(Dir);
        // An existing set with the same name is overwritten.
        AtomicFile.WriteAllText(PathFor(name), JsonSerializer.Serialize(set, SettingsStore.Json));
        Reload();
    }

    /// <summary>
    /// 세트를 통째로 불러온다 — 라이브러리의 플레이리스트를 바꿔 놓고 패드 배치도 옮긴다.
    /// 불러오기 전 라이브러리를 「불러오기 전 자동 백업」으로 남겨 되돌릴 수 있게 한다.
    /// </summary>
    public void Load(EventSet set, Library lib, EffectPads pads)
    {
        // The backup step is skipped when the backup itself is loaded, because saving first would
        // replace it with the current state.
        if (set.Name != BackupName) Save(BackupName, lib, pads);

        // 저장본을 손대지 않도록 복제해서 넣는다 — 불러온 뒤에 플레이리스트를 손봐도 세트는 그대로 남는다
        lib.ReplaceAll(set.Playlists.Select(Clone).ToList());
        // Pages win whenever there is at least one, starting at page 0 when no page was stored.
        // Otherwise the layout is passed as fresh dictionary and list copies.
        if (set.PadsPages is { Count: > 0 } pages) pads.ApplyPages(pages, set.PadsPage ?? 0);
        else pads.ApplyLayout(new(set.PadsCustom ?? new()), new(set.PadsNames ?? new()),
            (set.PadsOrder ?? new()).ToList());
        Reload();
    }

    public void Delete(EventSet set)
    {
        // A failed delete is only logged, and the list is still reloaded.
        try { File.Delete(PathFor(set.Name)); }
        catch (Exception ex) { Log.Write("행사 세트를 못 지움: " + ex.Message); }
        Reload();
    }

    /// <summary>다른 PC 로 그대로 옮길 수 있게 파일로 내보낸다.</summary>
    public static void Export(EventSet set, string file)
        => AtomicFile.WriteAllText(file, JsonSerializer.Serialize(set, SettingsStore.Json));

    /// <summary>행사 파일을 들인다 — 같은 이름의 세트가 있으면 덮어쓰지 않고 비껴 저장한다.</summary>
    public string Import(string file)
    {
        var set = JsonSerializer.Deserialize<EventSet>(File.ReadAllText(file), SettingsStore.Json)
            ?? throw new InvalidDataException("행사 파일이 아니에요");
        // A file needs Playlists and PadsOrder to count as an event file. A missing PadsCustom is
        // filled with an empty map.
        if (set.Playlists == null || set.PadsOrder == null) throw new InvalidDataException("행사 파일이 아니에요");
        set.PadsCustom ??= new();

        var name = set.Name.Trim();
        // An imported set never keeps a blank name or the backup name; the file name is used
        // instead.
        if (name.Length == 0 || name == BackupName) name = Path.GetFileNameWithoutExtension(file);
        var retry = name;
        // For example, if "Wedding" exists, the name becomes "Wedding (가져옴)", then "Wedding (가져옴
        // 2)", and so on. The base name stays in retry, so suffixes don't pile up.
        for (int n = 1; Exists(name); n++) name = n == 1 ? retry + " (가져옴)" : $"{retry} (가져옴 {n})";
        set.Name = name;

        Directory.CreateDirectory(Dir);
        AtomicFile.WriteAllText(PathFor(name), JsonSerializer.Serialize(set, SettingsStore.Json));
        Reload();
        return name;
    }

    public static string PathFor(string name)
    {
        // The explicit characters are added to the platform's list so every OS gives the same
        // result. Each bad character becomes '-', so names differing only in those characters
        // share one file.
        var bad = Path.GetInvalidFileNameChars().Concat("/:\\<>\"|?*").ToHashSet();
        return Path.Combine(Dir,
            new string(name.Select(c => bad.Contains(c) ? '-' : c).ToArray()) + ".json");
    }

    /// <summary>
    /// Items are cloned too, so edits after loading leave the stored set's lists unchanged.
    /// </summary>
    private static StoredPlaylist Clone(StoredPlaylist p) => new()
    {
        Id = p.Id, Name = p.Name,
        Items = p.Items.Select(i => i.Clone()).ToList(),
    };
}
