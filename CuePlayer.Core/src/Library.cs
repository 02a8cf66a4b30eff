/*
 * Keeps playlists in a JSON file and exposes them as read-only views that are rebuilt from the
 * stored list on every read. The constructor loads the file, checks which tracks exist on disk,
 * logs counts and starts filling in track durations in the background. Every edit changes the
 * stored items and then calls Save, which rebuilds the section index, writes the file and raises
 * Changed. Section and stop queries read that index rather than the items. Events go through the
 * synchronization context captured at construction.
 */
using CuePlayer.Core.Audio;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CuePlayer.Core;

/// <summary>
/// 플레이리스트 저장소.
/// </summary>
public sealed class Library
{
    /// <summary>사용자 목록 키의 접두사.</summary>
    public const string UserPrefix = "pl:";

    private readonly string storePath;
    /// <summary>
    /// Captured from the constructing thread so that Notify can send events back to it when they
    /// are raised from a worker thread.
    /// </summary>
    private readonly SynchronizationContext? context;

    public event Action? Changed;
    public event Action? DurationsChanged;

    private List<StoredPlaylist> stored = new();
    /// <summary>
    /// Paths that failed File.Exists at the last RecheckFiles. The set is replaced as a whole
    /// rather than edited.
    /// </summary>
    private HashSet<string> missing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Concurrent because the Parallel.ForEach workers in LoadDurationsAsync write to it at the
    /// same time.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> durations = new(StringComparer.OrdinalIgnoreCase);

    // 섹션 색인. 곡 경로마다 찾으면 곡이 늘수록 느려진다.
    private Dictionary<string, Dictionary<string, ListSection>> sectionsByKey = new();
    /// <summary>
    /// For each playlist key, the paths after which playback reaches a section marked Stop.
    /// </summary>
    private Dictionary<string, HashSet<string>> sectionStops = new();

    /// <summary>
    /// Load must come first because RecheckFiles scans stored; missing must be set before LogAccess
    /// counts it and before the duration load skips missing paths. The duration load is
    /// fire-and-forget.
    /// </summary>
    public Library(string? storePath = null)
    {
        this.storePath = storePath ?? AppPaths.Playlists;
        context = SynchronizationContext.Current;
        Load();
        RecheckFiles();
        LogAccess();
        _ = LoadDurationsAsync();
    }

    /// <summary>목록은 저장된 최신 모습에서 새로 파생한다. 복사본을 보관하지 않는다.</summary>
    public IReadOnlyList<Playlist> Playlists => stored.Select(Make).ToList();
    /// <summary>
    /// Rebuilds every playlist on each enumeration.
    /// </summary>
    public IEnumerable<Track> AllTracks => Playlists.SelectMany(p => p.Tracks);

    public Playlist? Playlist(string key) => key == null
        ? null
        : stored.FirstOrDefault(p => p.Key == key) is { } found ? Make(found) : null;

    public double? Duration(string path) => durations.TryGetValue(path, out var d) ? d : null;

    /// <summary>
    /// The Missing flag is read from the current missing set, so a view reflects file state only at
    /// the moment it is built.
    /// </summary>
    private Playlist Make(StoredPlaylist p) => new()
    {
        Id = p.Key,
        Name = p.Name,
        Tracks = p.Items.Select(i => new Track(i.Path,
            System.IO.Path.GetFileNameWithoutExtension(i.Path), p.Name)
        { Missing = missing.Contains(i.Path) }).ToList(),
    };

    // 목록 편집.

    /// <summary>목록을 만든다.</summary>
    public string CreatePlaylist(string? name = null,
        IEnumerable<string>? adding = null)
    {
        var p = new StoredPlaylist { Name = UniqueName(name ?? "새 플레이리스트") };
        stored.Add(p);
        // AddFiles saves on its own, so only the empty case needs the explicit Save.
        var files = adding?.ToList() ?? new();
        if (files.Count > 0) AddFiles(files, p.Key);
        else Save(); // 저장되어야 다음에도 그 자리에 있다.
        return p.Key;
    }

    public void RenamePlaylist(string key, string name)
    {
        var trimmed = name.Trim();
        // Blank names and unchanged names return without saving.
        if (trimmed.Length == 0 || Find(key) is not { } p || p.Name == trimmed) return;
        p.Name = trimmed;
        Save();
    }

    public void MovePlaylist(string key, string target)
    {
        // j is taken before the removal, so a playlist moved down lands after the target and one
        // moved up lands before it. For example, in A,B,C,D moving B onto D gives A,C,D,B, but
        // moving D onto B gives A,D,B,C.
        var i = stored.FindIndex(p => p.Key == key);
        var j = stored.FindIndex(p => p.Key == target);
        if (key == target || i < 0 || j < 0) return;
        var moving = stored[i];
        stored.RemoveAt(i);
        stored.Insert(j, moving);
        Save();
    }

    public void DeletePlaylist(string key)
    {
        if (stored.RemoveAll(p => p.Key == key) > 0) Save();
    }

    /// <summary>
    /// New playlist objects and item lists are built, so later reordering or removal in stored does
    /// not change the returned lists. Items pass through Clone.
    /// </summary>
    public List<StoredPlaylist> Snapshot() => stored
        .Select(p => new StoredPlaylist
        {
            Id = p.Id,
            Name = p.Name,
            Items = p.Items.Select(i => i.Clone()).ToList(),
        }).ToList();

    public void ReplaceAll(List<StoredPlaylist> list)
    {
        // Keeps the caller's list itself as the store. Save reindexes with the old missing set;
        // RecheckFiles reindexes again only if that set changes.
        stored = list;
        Save();
        RecheckFiles();
        _ = LoadDurationsAsync();
    }

    public List<Track> AddFiles(IEnumerable<string> paths, string key,
        int? position = null, bool sectionStart = false)
    {
        var p = Find(key);
        if (p == null) return new();
        // Normalized paths are compared case-insensitively. existing.Add returns false for
        // repeats, which drops files already in the list as well as duplicates within the input.
        var existing = new HashSet<string>(p.Items.Select(i => PathKey.Normalize(i.Path)),
            StringComparer.OrdinalIgnoreCase);
        var files = Expand(paths).Where(f => existing.Add(f)).ToList();
        // Out-of-range positions are clamped. For example, position 10 on a 3-item list appends at
        // 3, and -1 inserts at 0.
        int at = Math.Clamp(position ?? p.Items.Count, 0, p.Items.Count);
        var items = files.Select(f => new StoredPlaylist.Item { Path = f }).ToList();
        // The section that sat on the item at the insertion point moves to the first new file, so
        // the inserted files open that section instead of ending up before it.
        if (sectionStart && items.Count > 0 && at < p.Items.Count
            && p.Items[at].Section is { } s)
        {
            p.Items[at].Section = null; // 묶음은 하나다.
            items[0].Section = s;
        }
        p.Items.InsertRange(at, items);
        Save();
        _ = LoadDurationsAsync();
        return files.Select(f => Track.FromPath(f, p.Name)).ToList();
    }

    /// <summary>
    /// Each folder becomes one playlist per Scan group, and loose audio files together become one
    /// default-named playlist. Returns the first created key, or null when nothing qualified.
    /// </summary>
    public string? ImportAsPlaylists(IEnumerable<string> paths)
    {
        string? first = null;
        var loose = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                foreach (var (name, files) in Scan(path))
                {
                    var key = CreatePlaylist(name, files);
                    first ??= key;
                }
            else if (File.Exists(path) && Formats.IsAudio(path)) loose.Add(path);
        }
        if (loose.Count > 0)
        {
            var key = CreatePlaylist(adding: loose);
            first ??= key;
        }
        return first;
    }

    // 곡.

    public void Move(string key, IEnumerable<int> from, int to, bool sectionStart = false)
    {
        if (Find(key) is not { } p) return;
        // Indices are filtered to the valid range, deduplicated and sorted ascending, so removing
        // them in reverse keeps the remaining indices valid.
        var sources = from.Where(i => i >= 0 && i < p.Items.Count).Distinct().Order().ToList();
        if (sources.Count == 0) return;
        var moving = sources.Select(i => p.Items[i]).ToList();
        // 섹션은 먼저 떼어 내고, 옮긴 뒤 그 자리부터 옮기지 않는 첫 곡에 다시 건다.
        // 섹션 첫머리에 놓을 때는 옮긴 첫 곡에 건다.
        var owners = p.Items
            .Select((item, at) => (item, at))
            .Where(x => x.item.Section != null)
            .Select(x => (section: x.item.Section!,
                target: sectionStart && x.at == to
                    ? moving[0] : p.Items.Skip(x.at).FirstOrDefault(i => !moving.Contains(i))))
            .ToList();
        // The owners were resolved to items, not indices, so the sections can be cleared and
        // reattached after the reorder. A target is null when every item from its section onward
        // is moving.
        foreach (var i in p.Items) i.Section = null;
        // to is an index from before the removal. For example, moving 0 and 1 to 4 in A,B,C,D,E
        // leaves C,D,E, inserts at 4-2=2 and gives C,D,A,B,E, which is still before E.
        int removedBefore = sources.Count(i => i < to);
        foreach (var i in sources.Reverse<int>()) p.Items.RemoveAt(i);
        p.Items.InsertRange(Math.Clamp(to - removedBefore, 0, p.Items.Count), moving);
        // A section with no target is dropped. If two sections resolve to the same item, the later
        // one in list order wins.
        foreach (var (section, target) in owners) if (target != null) target.Section = section;
        Save();
    }

    /// <summary>이 곡 앞에 걸린 섹션.</summary>
    public ListSection? SectionBefore(string path, string? key)
        => key != null && sectionsByKey.TryGetValue(key, out var sections)
           && sections.TryGetValue(path, out var s) ? s : null;

    /// <summary>표시줄을 그을 줄이 필요한가. 세지 않고 있느냐만 본다.</summary>
    public bool HasSections(string? key) => key != null && sectionsByKey.ContainsKey(key);

    /// <summary>이 곡 다음에 멈추는 섹션이 걸려 있는가.</summary>
    public bool StopsBeforeSection(string path, string? key)
        => key != null && sectionStops.TryGetValue(key, out var s) && s.Contains(path);

    /// <summary>이 곡에 달린 스크립트. 곡마다 다르다.</summary>
    public string? HostScript(string path, string? key)
    {
        // When several items share a path, only the first match is used.
        if (key == null || Find(key) is not { } p) return null;
        return p.Items.FirstOrDefault(i => PathKey.Same(i.Path, path))?.HostScript;
    }

    /// <summary>이 곡에 붙인 스크립트를 바꾼다. 복사하지 않고 이 곡에만 붙는다.</summary>
    public void SetHostScript(string text, string path, string? key)
    {
        if (key == null || Find(key) is not { } p) return;
        // 목록에 없는 곡이면 만들지 않는다.
        if (p.Items.FirstOrDefault(i => PathKey.Same(i.Path, path)) is not { } item) return;
        // Line endings become \n before trimming, so "  a\r\nb " is stored as "a\nb". Text is cut
        // to HostScriptLimit characters, and empty text clears the script.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (normalized.Length > HostScriptLimit) normalized = normalized[..HostScriptLimit];
        var value = normalized.Length == 0 ? null : normalized;
        if (item.HostScript == value) return;
        item.HostScript = value;
        Save();
    }

    /// <summary>스크립트 길이의 한도.</summary>
    public const int HostScriptLimit = 2_000;

    /// <summary>섹션을 건다. 붙는 곳은 곡이 아니라 그 곡 앞이다.</summary>
    public void SetSection(ListSection? section, string path, string? key)
    {
        if (key == null || Find(key) is not { } p) return;
        // 만들지 마라. 화면이 곡을 잃었는데 그 곡에 붙일 섹션을 저장하면 없는 것을 키운다.
        if (p.Items.FirstOrDefault(i => PathKey.Same(i.Path, path)) is not { } item) return;
        // A null section or a blank name clears the marker. Otherwise a copy with the trimmed name
        // is stored.
        var name = section?.Name.Trim() ?? "";
        var value = name.Length == 0 ? null : section! with { Name = name };
        // An equal section already in place skips the save.
        if (item.Section == value) return;
        item.Section = value;
        Save();
    }

    /// <summary>섹션을 섹션이 없는 다른 곡 앞으로 옮긴다.</summary>
    public bool MoveSection(string from, string to, string key)
    {
        if (PathKey.Same(from, to) || Find(key) is not { } p) return false;
        var f = p.Items.FirstOrDefault(i => PathKey.Same(i.Path, from));
        var t = p.Items.FirstOrDefault(i => PathKey.Same(i.Path, to));
        // Fails when the source has no section, the target is absent, or the target already has
        // one, so no section is ever overwritten.
        if (f?.Section is not { } section || t == null || t.Section != null) return false;
        f.Section = null;
        t.Section = section;
        Save();
        return true;
    }

    /// <summary>이 곡부터 다음 섹션 앞까지의 곡.</summary>
    public List<Track> TracksInSection(string path, string? key)
    {
        // A null key makes Playlist return null, which yields an empty list.
        var p = Playlist(key);
        if (p == null) return new();
        int at = p.Tracks.ToList().FindIndex(t => PathKey.Same(t.Path, path));
        if (at < 0) return new();
        // The starting track is included even if it has no section of its own. The group ends
        // before the next track the index says carries a section.
        var group = new List<Track> { p.Tracks[at] };
        foreach (var t in p.Tracks.Skip(at + 1))
        {
            if (SectionBefore(t.Path, key) != null) break;
            group.Add(t);
        }
        return group;
    }

    // 곡 경로로 섹션과 멈춤 자리를 찾는 색인을 만든다.
    private void IndexSections()
    {
        // Fresh dictionaries are built and then swapped in, so readers see either the whole old
        // index or the whole new one.
        var byKey = new Dictionary<string, Dictionary<string, ListSection>>();
        var stops = new Dictionary<string, HashSet<string>>();
        foreach (var p in stored)
        {
            var map = new Dictionary<string, ListSection>(StringComparer.OrdinalIgnoreCase);
            var pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string? prev = null; // 멈춤의 갈림목은 바로 앞 곡에 건다. 파일이 없어진 곡이면 그 앞으로.
            foreach (var item in p.Items)
            {
                if (item.Section is { } s)
                {
                    map[item.Path] = s;
                    // Example: for A, B (missing), C (Stop), prev is still A when C is reached, so
                    // the stop goes on A. A Stop section on the first item has no prev and records
                    // nothing.
                    if (s.Stop && prev != null) pending.Add(prev);
                    // The reset only lasts when the sectioned item is itself missing. In that case
                    // a following Stop section gets no entry until a present track appears.
                    if (s.Stop) prev = null;
                }
                if (!missing.Contains(item.Path)) prev = item.Path;
            }
            // Empty maps are left out, so HasSections is false for playlists without sections.
            if (map.Count > 0) byKey[p.Key] = map;
            if (pending.Count > 0) stops[p.Key] = pending;
        }
        sectionsByKey = byKey;
        sectionStops = stops;
    }

    /// <summary>
    /// 갈림목은 곡이 아니라 줄이라서, 곡을 뺄 때 함께 사라지면 두 줄이 하나가 된다.
    /// 앞의 곡 뒤가 아니라, 뺀 곡이 있던 자리의 곡에 붙인다.
    /// </summary>
    private static int RemoveKeepingSections(List<StoredPlaylist.Item> items,
        Func<StoredPlaylist.Item, bool> gone)
    {
        ListSection? carried = null;
        int removed = 0;
        for (int i = 0; i < items.Count;)
        {
            if (gone(items[i]))
            {
                // For a run of removed items, the last section in the run wins.
                if (items[i].Section is { } s) carried = s;
                items.RemoveAt(i);
                removed++;
                continue;
            }
            if (carried != null)
            {
                // The carried section is dropped if the next surviving item already has a section,
                // or if the removed items run to the end of the list. For example, removing B from
                // A, B(s), C gives A, C(s).
                if (items[i].Section == null) items[i].Section = carried;
                carried = null;
            }
            i++;
        }
        return removed;
    }

    public void RemoveFromLists(IEnumerable<string> paths, string? key = null)
    {
        // A null key removes from every playlist. Nothing is saved unless some item was removed.
        var set = new HashSet<string>(paths.Select(PathKey.Normalize), StringComparer.OrdinalIgnoreCase);
        if (set.Count == 0) return;
        bool changed = false;
        foreach (var p in stored.Where(p => key == null || p.Key == key))
            changed |= RemoveKeepingSections(p.Items, i => set.Contains(PathKey.Normalize(i.Path))) > 0;
        if (changed) Save();
    }

    // 확인.

    /// <summary>없는 파일을 목록에서 지우지 않는다. 저장해 두고 위치를 찾게 한다.</summary>
    public void RecheckFiles()
    {
        var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in stored.SelectMany(p => p.Items))
            if (!File.Exists(i.Path)) now.Add(i.Path);
        // Only updates and reindexes when the set changes. It never saves, because items are left
        // in place.
        if (now.SetEquals(missing)) return;
        missing = now;
        IndexSections(); // 갈림목을 붙일 곡은 여기에 따라 잡힌다.
        Notify(Changed);
    }

    public int RelocateMissing(string key, string folder)
    {
        if (Find(key) is not { } p) return 0;
        // The folder is searched recursively and grouped by file name, case-insensitively.
        var found = Expand(new[] { folder }).ToLookup(f => Path.GetFileName(f),
            StringComparer.OrdinalIgnoreCase);
        int count = 0;
        foreach (var i in p.Items.Where(i => missing.Contains(i.Path)))
        {
            var candidates = found[Path.GetFileName(i.Path)].ToList();
            var folderName = Path.GetFileName(Path.GetDirectoryName(i.Path));
            var sameFolder = candidates
                .Where(f => string.Equals(Path.GetFileName(Path.GetDirectoryName(f)), folderName,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A unique name match wins; otherwise a unique match whose parent folder has the same
            // name. For example, the missing file Live\01.flac against candidates X\Live\01.flac
            // and Y\Studio\01.flac picks the first.
            var pick = candidates.Count == 1 ? candidates[0]
                : sameFolder.Count == 1 ? sameFolder[0] : null;
            if (pick == null) continue; // 고를 수 없으면 손대지 않는다.
            i.Path = pick;                                         // 목록 속 자리는 그대로
            count++;
        }
        // Saves even when nothing was relocated. RecheckFiles then clears the found paths from
        // missing.
        Save();
        RecheckFiles();
        _ = LoadDurationsAsync();
        return count;
    }

    public void RemoveMissing(string key)
    {
        if (Find(key) is not { } p) return;
        // Sections on removed items pass to the next surviving item.
        if (RemoveKeepingSections(p.Items, i => missing.Contains(i.Path)) > 0) Save();
    }

    private StoredPlaylist? Find(string key) => stored.FirstOrDefault(p => p.Key == key);

    private string UniqueName(string name)
    {
        // Names are compared exactly. If "Mix" and "Mix 2" are taken, this yields "Mix 3".
        var used = stored.Select(p => p.Name).ToHashSet();
        if (!used.Contains(name)) return name;
        int n = 2;
        while (used.Contains($"{name} {n}")) n++;
        return $"{name} {n}";
    }

    // 저장과 읽기.

    private void Load()
    {
        try
        {
            // A missing file or null JSON starts with an empty list.
            if (File.Exists(storePath))
                stored = JsonSerializer.Deserialize<List<StoredPlaylist>>(
                             File.ReadAllText(storePath), SettingsStore.Json)
                         ?? new();
            IndexSections();
        }
        catch (Exception ex)
        {
            // On failure stored keeps its constructor value, an empty list, and the index stays
            // empty.
            Log.Write("플레이리스트를 못 읽음: " + ex.Message);
            // 빈 목록으로 시작해 다음 저장에서 다 지우지 않게 사본을 남긴다.
            var sibling = storePath + $".broken-{DateTime.Now:yyyyMMddHHmmss}";
            try
            {
                // Failures while copying are ignored.
                File.Copy(storePath, sibling);
            }
            catch
            {
            }
        }
    }

    private void Save()
    {
        IndexSections(); // 색인과 파일은 어긋나지 않는다. 읽는 곳은 파일이 아니라 이것이다.
        // If the write throws, the index is already updated but Changed is not raised.
        AtomicFile.WriteAllText(storePath,
            JsonSerializer.Serialize(stored, SettingsStore.Json));
        Notify(Changed);
    }

    private void Notify(Action? handler)
    {
        if (handler == null) return;
        // Runs inline when no context was captured or when already on it; otherwise it is posted
        // and runs later.
        if (context == null || SynchronizationContext.Current == context)
            handler();
        else
            context.Post(_ => handler(), null);
    }

    /// <summary>
    /// 아직 모르는 곡 길이를 뒤에서 읽어 채운다.
    /// 재생이 늦어지지 않도록 동시에 넷까지만 읽는다.
    /// </summary>
    private async Task LoadDurationsAsync()
    {
        // The work list is built on the calling thread before the first await, so stored is not
        // read from the workers.
        var need = stored.SelectMany(p => p.Items).Select(i => i.Path)
            .Where(p => !missing.Contains(p) && !durations.ContainsKey(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (need.Count == 0) return;
        await Task.Run(() => Parallel.ForEach(need,
            new ParallelOptions { MaxDegreeOfParallelism = 4 },
            path =>
            {
                // Reads that return nothing leave no entry, so those paths are tried again on the
                // next load.
                if (Decoders.ReadDuration(path) is { } d) durations[path] = d;
            }));
        // Raised even when no duration was read.
        Notify(DurationsChanged);
    }

    /// <summary>시작할 때 곡 수와 못 찾은 곡 수를 남긴다.</summary>
    private void LogAccess()
    {
        var items = stored.SelectMany(p => p.Items).ToList();
        if (items.Count == 0) return;
        Log.Write($"시작, 곡 {items.Count}개 중 못 찾음 {items.Count(i => missing.Contains(i.Path))}개");
    }

    // 파일 고르기.

    /// <summary>폴더가 들어오면 그 안의 듣는 파일로 바꾼다.</summary>
    public static List<string> Expand(IEnumerable<string> paths)
    {
        // Each directory contributes its audio files recursively in natural order. Nonexistent and
        // non-audio paths are skipped. No deduplication happens here; AddFiles does that.
        var result = new List<string>();
        foreach (var raw in paths)
        {
            var path = PathKey.Normalize(raw);
            if (Directory.Exists(path))
                result.AddRange(AudioFilesUnder(path, recursive: true));
            else if (File.Exists(path) && Formats.IsAudio(path))
                result.Add(path);
        }
        return result;
    }

    /// <summary>
    /// 가져올 폴더를 목록 단위로 나눈다. 바로 아래 파일은 그 폴더 이름으로 하나,
    /// 숨기지 않은 하위 폴더는 각각 하나가 된다.
    /// </summary>
    public static List<(string Name, List<string> Files)> Scan(string root)
    {
        // Files directly under root form one group named after the root. Each visible subfolder,
        // in natural order, becomes its own group with its files read recursively. Groups without
        // audio are dropped.
        root = PathKey.Normalize(root);
        var result = new List<(string, List<string>)>();
        var loose = AudioFilesUnder(root, recursive: false);
        if (loose.Count > 0) result.Add((Path.GetFileName(root), loose));
        foreach (var dir in Directory.EnumerateDirectories(root)
                     .Where(d => !IsHidden(d)).Order(NaturalComparer.Instance))
        {
            var inside = AudioFilesUnder(dir, recursive: true);
            if (inside.Count > 0) result.Add((Path.GetFileName(dir), inside));
        }
        return result;
    }

    /// <summary>
    /// Hidden and system files are skipped, as are directories that can't be read. Results are
    /// sorted with NaturalComparer.
    /// </summary>
    private static List<string> AudioFilesUnder(string dir, bool recursive)
        => Directory.EnumerateFiles(dir, "*", new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            IgnoreInaccessible = true,
        })
        .Where(Formats.IsAudio)
        .Order(NaturalComparer.Instance)
        .ToList();

    private static bool IsHidden(string path)
    {
        // A folder whose attributes can't be read counts as hidden, so Scan skips it. Names
        // starting with '.' also count as hidden.
        try { return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.Hidden) || Path.GetFileName(path).StartsWith('.'); }
        catch { return true; }
    }
}
