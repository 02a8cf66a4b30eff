using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.App;

/// <summary>The window's UI state: list selection, search, and the prefs behind it.</summary>
public sealed class UiState : Observable
{
    private readonly CueEngine engine;
    private Library Lib => engine.Library;
    private Player Player => engine.Player;
    private SettingsStore Settings => engine.Settings;

    public const string NewListKey = "cueplayer-new-playlist";
    public const string OpenedListName = "새 플레이리스트";

    public UiState(CueEngine engine)
    {
        this.engine = engine;
        locked = Settings.Get("locked", false);
        showArtwork = Settings.Get("showArtwork", false);
        floatOnTop = Settings.Get("floatOnTop", false);
        copyOnTabDrop = Settings.Get("copyOnTabDrop", true);
        playOnAdd = Settings.Get("playOnAdd", false);
        goAction = Settings.Get("goAction", "보이기만");
        goHold = Settings.Get("goHold", "없음");
        showLevels = Settings.Get("showLevels", true);
        // A stored value outside Placements, or none at all, falls back to "top".
        playlistPlacement = Placements.Contains(Settings.Get<string?>("playlistPlacement")) ? Settings.Get<string>("playlistPlacement")! : "top";
        // Stored widths are clamped on load, so an out-of-range saved value never reaches the
        // layout.
        sideListWidth = Math.Clamp(Settings.Get("playlistSideWidth", DefaultSideWidth), SideWidthMin, SideWidthMax);
        endWarn = Settings.Get("endWarnSeconds", 15.0);
        theme = Palette.Parse(Settings.Get<string>("theme"));
        // Only 카드 and 계기판 are kept; anything else, or nothing, becomes 한 판.
        windowStyle = Settings.Get<string?>("windowStyle") is "카드" or "계기판" ? Settings.Get<string>("windowStyle")! : "한 판";
        padWindow = Settings.Get<string?>("padLayout") == "따로 창";
        plainBar = Settings.Get<string?>("progressStyle") == "막대";
        packSort = PackSorting.Parse(Settings.Get<string?>("packSort"));
        textPercent = TextScale.Parse(Settings.Get("textScale", 100.0));
    }

    private string? selectedList;
    public string? SelectedList
    {
        get => selectedList;
        // Switching lists always drops the old selection, even when it held rows also in the new
        // list.
        set { if (Set(ref selectedList, value)) Selection = new(StringComparer.OrdinalIgnoreCase); }
    }

    private HashSet<string> selection = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Selection
    {
        get => selection;
        set { selection = value; Raise(nameof(Selection)); }
    }

    private string search = "";
    public string Search { get => search; set => Set(ref search, value); }

    private bool searchOpen;
    public bool SearchOpen { get => searchOpen; set => Set(ref searchOpen, value); }

    /// <summary>The <see cref="TrackGroup.Key"/> whose name is being edited (tracks or a playlist).</summary>
    private string? renamingKey;
    public string? RenamingKey { get => renamingKey; set => Set(ref renamingKey, value); }
    public const double DefaultSideWidth = 240, SideWidthMin = 170, SideWidthMax = 420;

    private bool locked;
    public bool Locked
    {
        get => locked;
        set { if (Set(ref locked, value)) Settings.Set("locked", value); }
    }

    private bool showArtwork;
    public bool ShowArtwork
    {
        get => showArtwork;
        set { if (Set(ref showArtwork, value)) Settings.Set("showArtwork", value); }
    }

    private bool floatOnTop;
    public bool FloatOnTop
    {
        get => floatOnTop;
        set { if (Set(ref floatOnTop, value)) Settings.Set("floatOnTop", value); }
    }

    private bool showLevels;
    public bool ShowLevels
    {
        get => showLevels;
        set { if (Set(ref showLevels, value)) Settings.Set("showLevels", value); }
    }

    // The layout preset — the main window's single axis. 카드 (card) keeps the separate
    // now-playing card; 한 판 (unified) merges it into the table; 계기판 (console) is 한 판 with
    // the playlist pinned to the top. Playlist **placement** is the other axis: left, top
    // (default), or right.
    private string windowStyle = "한 판";
    public string WindowStyle
    {
        get => windowStyle;
        // Unified and Console are derived from WindowStyle, so they are raised here for bindings
        // to refresh.
        set { if (Set(ref windowStyle, value)) { Settings.Set("windowStyle", value); Raise(nameof(Unified)); Raise(nameof(Console)); } }
    }
    /// <summary>One window — the old 한 판 — as a two-state view of <see cref="WindowStyle"/>.</summary>
    public bool Unified { get => windowStyle != "카드"; set => WindowStyle = value ? "한 판" : "카드"; }
    public bool Console => windowStyle == "계기판";

    public static readonly string[] Placements = ["top", "left", "right"];
    private string playlistPlacement = "top";
    public string PlaylistPlacement
    {
        get => playlistPlacement;
        // Values not in Placements are stored as "top".
        set { var v = Placements.Contains(value) ? value : "top"; if (Set(ref playlistPlacement, v)) Settings.Set("playlistPlacement", v); }
    }
    private int textPercent = 100;
    public int TextPercent
    {
        get => textPercent;
        set { var v = TextScale.Parse(value); if (Set(ref textPercent, v)) Settings.Set("textScale", v); }
    }

    private double sideListWidth;
    public double SideListWidth
    {
        get => sideListWidth;
        // Widths are rounded and clamped before they are compared, so 300.4 and 300.2 both give
        // 300, only one change, and one write.
        set { if (Set(ref sideListWidth, Math.Round(Math.Clamp(value, SideWidthMin, SideWidthMax)))) Settings.Set("playlistSideWidth", sideListWidth); }
    }
    private bool padWindow;
    /// <summary>The pad strip as its own window — toggled from the list header, since it both
    /// opens and closes it.</summary>
    public bool PadWindow { get => padWindow; set { if (Set(ref padWindow, value)) Settings.Set("padLayout", value ? "따로 창" : "아래 한 줄"); } }

    private bool plainBar;
    /// <summary>Settings · 창 → 진행 막대 — the waveform and the plain bar price their load
    /// differently (the sidecar is written only when this asks), so the switch lives in
    /// Settings rather than as a toggle on the player.</summary>
    public bool PlainBar { get => plainBar; set { if (Set(ref plainBar, value)) Settings.Set("progressStyle", value ? "막대" : "파형"); } }

    private bool copyOnTabDrop;
    public bool CopyOnTabDrop
    {
        get => copyOnTabDrop;
        set { if (Set(ref copyOnTabDrop, value)) Settings.Set("copyOnTabDrop", value); }
    }

    private bool playOnAdd;
    /// <summary>New songs start playing when nothing is.</summary>
    public bool PlayOnAdd
    {
        get => playOnAdd;
        set { if (Set(ref playOnAdd, value)) Settings.Set("playOnAdd", value); }
    }

    private string goAction = "보이기만", goHold = "없음";
    public static readonly string[] GoActions = ["보이기만", "재생 / 일시정지", "재생 / 페이드아웃", "다음 곡 GO"];
    public static readonly string[] GoHolds = ["없음", "페이드아웃", "바로 정지", "보이스오버"];
    /// <summary>What spacebar does while music is running.</summary>
    public string GoAction { get => goAction; set { if (Set(ref goAction, value)) Settings.Set("goAction", value); } }
    /// <summary>What the 홀드 button does on the way down — its caption tracks this.</summary>
    public string GoHold { get => goHold; set { if (Set(ref goHold, value)) Settings.Set("goHold", value); } }

    private PackSort packSort;
    /// <summary>The order the ☁ pack list shows. The cloud view ignores the table's own
    /// column sort, so this needs a home of its own.</summary>
    public PackSort PackSort
    {
        get => packSort;
        set { if (Set(ref packSort, value)) Settings.Set("packSort", PackSorting.Label(value)); }
    }

    private bool announceOpen;
    /// <summary>The Now-Playing announcement editor, open or closed.</summary>
    public bool AnnounceOpen { get => announceOpen; set => Set(ref announceOpen, value); }

    private double endWarn;
    public double EndWarn
    {
        get => endWarn;
        set { if (Set(ref endWarn, value)) Settings.Set("endWarnSeconds", value); }
    }

    private AppTheme theme;
    public AppTheme Theme
    {
        get => theme;
        set
        {
            // There is no Set helper here, so an equal theme returns early, skipping the repaint
            // and the write.
            if (theme == value) return;
            theme = value; Palette.Apply(value);
            Settings.Set("theme", Palette.Raw(value));
            Raise(nameof(Theme));
        }
    }

    /// <summary>
    /// Asked for when the selected row should be on screen: Go, a watched-folder open, a tab
    /// switch. Scrolling on *every* selection change would fight the list the moment the user
    /// wheels with the mouse — so it is an event, fired by the callers that mean it.
    /// </summary>
    public event Action<string>? ScrollRequested;
    public void ScrollTo(string path) => ScrollRequested?.Invoke(path);

    /// <summary>The fixed end of a shift-range. Null until a move sets it; the cursor stands in
    /// for it then.</summary>
    public string? SelectionAnchor { get; set; }

    /// <summary>The moving end of the range (or the single selected row, off shift) — where
    /// ↑/↓ step from.</summary>
    public string? SelectionCursor { get; set; }

    /// <summary>What the table shows right now — the playlist, or everything when searching.</summary>
    public IReadOnlyList<Track> VisibleTracks()
    {
        var query = Search.Trim();
        if (query.Length == 0)
            return Lib.Playlist(SelectedList)?.Tracks ?? Lib.Playlists.FirstOrDefault()?.Tracks ?? [];
        return Lib.AllTracks.Where(t => t.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                                     || t.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    /// <summary>Every shown row as (playlist, index) — the unit the drop marker positions in.
    /// A search blends several lists per group, and a hit found under 곡명 is a different
    /// playlist from the 아티스트 heading above it.</summary>
    public IReadOnlyList<(string listID, int index)> VisiblePlaces()
    {
        var query = Search.Trim();
        if (query.Length == 0)
        {
            var list = Lib.Playlist(SelectedList) ?? Lib.Playlists.FirstOrDefault();
            return list == null ? [] : list.Tracks.Select((_, i) => (list.Id, i)).ToList();
        }
        return Lib.Playlists
            .SelectMany(p => p.Tracks.Select((t, i) => (listID: p.Id, index: i, t)))
            .Where(x => x.t.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                     || x.t.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Select(x => (x.listID, x.index))
            .ToList();
    }

    /// <summary>The list the selection acts on — also what Space plays. None while searching,
    /// where the shown rows span several lists.</summary>
    public string? ShownPlaylistID()
        => Search.Trim().Length > 0 ? null : Lib.Playlist(SelectedList)?.Id ?? Lib.Playlists.FirstOrDefault()?.Id;

    /// <summary>Replaces the selection — one row, range ends, or everything.</summary>
    public void Select(IEnumerable<string> paths) => Selection = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Moves the selection to a neighbour (↑/↓). Measured from the cursor rather than the first
    /// selected row, so a multi-selection still steps one at a time instead of snapping back up
    /// to its top.
    /// </summary>
    public void MoveSelection(int delta)
    {
        var rows = VisibleTracks();
        if (rows.Count == 0) return;
        // With no usable cursor or selected row, ↑ (delta ≤ 0) lands on the last row and ↓ on the
        // first; otherwise the step is clamped, so ↓ on the last of 5 rows (index 4) stays at 4.
        var i = (IndexOf(rows, SelectionCursor) ?? LastSelected(rows)) is { } current
            ? Math.Clamp(current + delta, 0, rows.Count - 1)
            : delta <= 0 ? rows.Count - 1 : 0;
        Select([rows[i].Path]);
        // Both ends collapse onto the new row, so a later ⇧-step starts a fresh range from here
        // instead of from an old anchor.
        SelectionAnchor = SelectionCursor = rows[i].Path;
        ScrollTo(rows[i].Path);
    }

    /// <summary>⇧↑/⇧↓ — selects the range between the anchor and the cursor, so shrinking goes
    /// through the middle rather than staying snapped to the first row touched.</summary>
    public void ExtendSelection(int delta)
    {
        var rows = VisibleTracks();
        if (rows.Count == 0) return;
        var cursor = IndexOf(rows, SelectionCursor) ?? LastSelected(rows);
        if (cursor == null) { MoveSelection(delta); return; }
        // With no anchor on screen, the cursor becomes the anchor, so the first ⇧-step selects
        // just two rows.
        var anchor = IndexOf(rows, SelectionAnchor) ?? cursor.Value;
        var end = Math.Clamp(cursor.Value + delta, 0, rows.Count - 1);
        // Anchor 5, end 2 selects rows 2..5: skip 2, take |2−5|+1 = 4. The range is inclusive at
        // both ends, whichever way it runs.
        Select(rows.Skip(Math.Min(anchor, end)).Take(Math.Abs(end - anchor) + 1).Select(t => t.Path));
        // The anchor is rewritten as a path, so a later step finds it again by path even after the
        // rows shift.
        SelectionAnchor = rows[anchor].Path;
        SelectionCursor = rows[end].Path;
        ScrollTo(rows[end].Path);
    }

    /// <summary>⌘A — every shown row becomes the selection.</summary>
    public void SelectAll()
    {
        var rows = VisibleTracks();
        if (rows.Count == 0) return;
        Select(rows.Select(t => t.Path));
        SelectionAnchor = rows[0].Path;
        SelectionCursor = rows[^1].Path;
    }

    private static int? IndexOf(IReadOnlyList<Track> list, string? path)
    {
        if (path == null) return null;
        for (var i = 0; i < list.Count; i++)
            if (PathKey.Same(list[i].Path, path)) return i;
        return null;
    }

    private int? LastSelected(IReadOnlyList<Track> list)
    {
        for (var i = list.Count - 1; i >= 0; i--)
            if (Selection.Contains(list[i].Path)) return i;
        return null;
    }

    /// <summary>
    /// Plays from the selected row through the end of the list.
    /// Empty selection means "from the top" — that is the Space-before-anything case.
    /// </summary>
    public void PlaySelected()
    {
        var queue = VisibleTracks().Where(t => !t.Missing).ToList();
        if (queue.Count == 0)
        {
            // Beeps only when rows were picked and every one is missing. An empty list with no
            // picks stays silent.
            if (Selection.Count > 0) Sound.Beep(); // asked to play, but every pick is missing
            return;
        }
        // FindIndex gives −1 when no selected row survives the Missing filter; Max turns that into
        // 0, so play starts from the top.
        var start = queue.FindIndex(t => Selection.Contains(t.Path));
        Player.Play(queue, Math.Max(start, 0), ShownPlaylistID());
    }

    /// <summary>The space bar and the GO button are *different*: one presses play/pause, the
    /// other is the show's cue button — what it does while a track runs is the GO-button
    /// setting, not the space bar's. Remote control follows the button (next.md 64–66).</summary>
    public void GoPress(bool remote = false)
    {
        // While locked, a running track is only ever faded by this path, never paused.
        void SpaceLike() { if (Locked && Player.IsPlaying) Player.FadeOut(); else TogglePlay(); }
        switch (GoAction)
        {
            case "재생 / 일시정지": SpaceLike(); break;
            case "재생 / 페이드아웃":
                if (Player.IsPlaying) Player.FadeOut();
                else TogglePlay();
                break;
            case "다음 곡 GO":
                if (Player.IsPlaying) Player.Next();
                else TogglePlay();
                break;
            default:                                    // 보이기만
                // With 보이기만 the on-screen button does nothing, but a remote press still acts like
                // play/pause.
                if (remote) SpaceLike();                // remote stays useful; the button doesn't
                break;
        }
    }

    /// <summary>The ␣ pill's step 2 — what HOLD does once a track is running.</summary>
    public void GoHoldAction()
    {
        // An unlisted value, including 없음, falls through and does nothing.
        switch (GoHold)
        {
            case "페이드아웃": Player.FadeOut(); break;
            case "바로 정지": Player.StopAndEnd(); break;
            case "보이스오버": Player.ToggleBackground(); break;
        }
    }

    public void TogglePlay()
    {
        // With nothing current or cued, play starts from the selection; otherwise the player's own
        // play/pause toggle applies.
        if (Player.Current == null && Player.Cued == null) PlaySelected();
        else Player.TogglePlayPause();
    }

    /// <summary>Removes the selection from the playlist — files on disk are untouched.</summary>
    public void RemoveSelected()
    {
        // The empty check comes before the lock check, so an empty selection never beeps.
        if (Selection.Count == 0) return;
        if (Locked) { Sound.Beep(); return; }

        var paths = Selection.ToList();
        // Taking the playing song out of the list is a common enough slip that it is asked
        // about rather than quietly cutting the output
        if (Player.IsPlaying && Player.Current is { } current && paths.Any(p => PathKey.Same(p, current.Path)))
            if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    $"‘{current.Title}’을(를) 목록에서 빼면 곡이 멈춰요.", "지금 재생 중인 곡이에요",
                    System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.None,
                    System.Windows.MessageBoxResult.Cancel) != System.Windows.MessageBoxResult.OK)
                return;
        // The selection is cleared before the library changes, so nothing left selected points at
        // rows that are gone.
        Selection = new(StringComparer.OrdinalIgnoreCase);
        Lib.RemoveFromLists(paths, ShownPlaylistID());
        // The current track stops when it is among the removed paths, as the question above says.
        Player.RemoveFromQueue(paths, stopCurrent: true);
    }

    /// <summary>Drags tracks between the list's rows and its pills.</summary>
    public void MoveTracks(IReadOnlyList<string> paths, string key)
    {
        // This needs a single shown list to move from, so it is refused while searching, and
        // dropping onto the list it came from does nothing.
        if (Locked || paths.Count == 0 || ShownPlaylistID() is not { } from || from == key) return;
        Lib.AddFiles(paths, key);
        // In copy mode the tracks stay in the source list, and the selection and queue are left
        // alone.
        if (CopyOnTabDrop) return;
        Lib.RemoveFromLists(paths, from);
        // The queue is trimmed only when it was built from the source list; a moved playing track
        // leaves the queue too and plays on.
        if (Player.QueueListID == from) Player.RemoveFromQueue(paths);
        Selection = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Where dragged rows land: onto a list's pill, or onto 새 플레이리스트.</summary>
    public void DropTracks(IReadOnlyList<string> paths, string key)
    {
        if (key == NewListKey) NewPlaylistFrom(paths);
        else MoveTracks(paths, key);
    }

    /// <summary>Selected rows into a 새 플레이리스트 — the drop, and the right-click command.</summary>
    public string? NewPlaylistFrom(IReadOnlyList<string> paths)
    {
        if (Locked || paths.Count == 0) return null;
        var key = Lib.CreatePlaylist(adding: paths);
        // If the new playlist took no tracks, it is deleted again and null is returned, so no
        // empty pill is left behind.
        if ((Lib.Playlist(key)?.Tracks.Count ?? 0) == 0) { Lib.DeletePlaylist(key); return null; }
        Search = "";
        SelectedList = key;
        return key;
    }

    /// <summary>Files dropped from Finder or 파일 메뉴 — onto a pill, or into a new playlist
    /// under the right pill.</summary>
    public void DropFiles(IReadOnlyList<string> paths, string? target)
    {
        // NewListKey goes through with a null key, so AddAndPlay imports everything as new
        // playlists.
        if (target == NewListKey) AddAndPlay(paths, null);
        else if (target != null && Lib.Playlist(target) != null) AddAndPlay(paths, target, foldersAsNew: false);
        else AddAndPlay(paths, DropTarget());
    }

    /// <summary>The window's one drag door — the table, the card, a pill, or the panel.</summary>
    public bool DropData(System.Windows.IDataObject data, string? target)
    {
        var paths = data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? (data.GetData(System.Windows.DataFormats.FileDrop) as string[])?.ToList() : null;
        // A drop is refused when it holds no file paths or the player is locked; false tells the
        // caller it was not taken.
        if (!PlaylistDrop.AcceptsFiles(paths?.Count > 0, Locked) || paths == null) return false;
        DropFiles(paths, target);
        return true;
    }

    /// <summary>At least one Finder path is a playable song **file** — not a folder, and not a
    /// path that can no longer be stat'd. Only these may take a table drop's own tail slot:
    /// folders already land as whole new playlists, so giving them the rows' stored slot too
    /// would do two opposite things to the same drop.</summary>
    public static bool HasLooseAudio(IEnumerable<string> paths)
        => paths.Any(p => Formats.IsAudio(p) && File.Exists(p) && !Directory.Exists(p));

    /// <summary>Files dropped onto the table **itself** (release #5 UX2): at the shown row the
    /// cursor was over, the playlist the half line of that row offers. False without a stored
    /// slot — the <i>caller</i> is then the end of the whole list, not of one visible playlist.</summary>
    public bool DropFilesAt(IReadOnlyList<string> paths, int at, bool sectionStart)
    {
        if (Locked || !HasLooseAudio(paths)) return false;
        // No stored slot means false, so the caller can fall back to adding at the end of the
        // whole list.
        if (TrackDropSlot.Stored(VisiblePlaces(), at, sectionStart) is not ({ } listID, var from, var start))
            return false;
        AddAndPlay(paths, listID, position: from, sectionStart: start);
        return true;
    }

    public void NewPlaylist()
    {
        if (Locked) return;
        var key = Lib.CreatePlaylist();
        Search = "";
        SelectedList = key;
        // Setting RenamingKey opens the new pill's name for editing at once.
        RenamingKey = key;   // edit the new pill's name, in place
    }

    /// <summary>All four doors (drop, file menu, sidebar, drag) — the only ways songs get in.</summary>
    public void AddAndPlay(IReadOnlyList<string> paths, string? key = null, bool foldersAsNew = true,
        int? position = null, bool sectionStart = false)
    {
        if (Locked || paths.Count == 0) return;

        string? listKey = key;
        // When foldersAsNew is false, the folder list is empty, so the folder branch below never
        // runs and folders go through AddFiles with the rest.
        var newFolders = foldersAsNew ? paths.Where(Directory.Exists).ToList() : [];
        string? firstAdded;
        // A folder dropped on 나의 플레이리스트 becomes a playlist of its own (next.md 16)
        if (key != null && Lib.Playlist(key) != null && newFolders.Count > 0)
        {
            // Files among the same drag still go to the chosen 나의 플레이리스트
            // instead of being lost
            var files = paths.Where(p => !Directory.Exists(p)).ToList();
            if (files.Count > 0) Lib.AddFiles(files, key, position, sectionStart);
            // If no folder turned into a playlist, the chosen list stays the one to show.
            listKey = Lib.ImportAsPlaylists(newFolders) ?? key;
            firstAdded = Lib.Playlist(listKey)?.Tracks.FirstOrDefault()?.Path;
        }
        else if (key != null && Lib.Playlist(key) != null)
            firstAdded = Lib.AddFiles(paths, key, position, sectionStart).FirstOrDefault()?.Path;
        else
        {
            // With no usable key, everything, files included, is imported as new playlists.
            listKey = Lib.ImportAsPlaylists(paths);
            firstAdded = Lib.Playlist(listKey)?.Tracks.FirstOrDefault()?.Path;
        }
        // A null result means nothing was imported, so the selection and search are left as they
        // were.
        if (listKey == null) return;

        Search = "";
        SelectedList = listKey;
        // Nothing is started or selected while something plays or is cued, or when nothing was
        // added.
        if (Player.IsPlaying || Player.Cued != null || firstAdded == null) return;
        if (PlayOnAdd)
        {
            // The queue skips missing tracks, so the start index is looked up within that filtered
            // queue rather than the full list.
            if (Lib.Playlist(listKey) is { } list && list.Tracks.Where(t => !t.Missing).ToList() is { } queue
                && queue.FindIndex(t => PathKey.Same(t.Path, firstAdded)) is var start && start >= 0)
            {
                Player.Play(queue, start, listKey);
                return;
            }
        }
        // If the first added track cannot be played, it is at least selected, but only when
        // nothing is current.
        if (Player.Current == null) Select([firstAdded]);
    }

    /// <summary>
    /// Files or folders handed over by the shell: everything lands in one playlist, which gets
    /// selected and scrolled to. With "곧바로 재생합니다" on and nothing playing, the first
    /// playable file starts at once. False = not handled, because the player is locked.
    /// </summary>
    public bool OpenFromShell(IReadOnlyList<string> paths)
    {
        // && binds tighter than ||, so this keeps existing audio files, or any existing folder.
        var files = paths.Where(p => File.Exists(p) && Formats.IsAudio(p) || Directory.Exists(p)).ToList();
        // Returns true even though nothing was added, since false is kept for the locked case.
        if (files.Count == 0) return true;     // nothing from this app — nothing to say
        if (Locked) return false;             // a lock must not be bypassed from Finder
        // The shell reuses a single playlist across opens; a new one is made only when the stored
        // one is gone.
        var key = Settings.Get<string?>("openedList") is { } existing && Lib.Playlist(existing) != null
            ? existing : Lib.CreatePlaylist(OpenedListName);
        Settings.Set("openedList", key);
        var added = Lib.AddFiles(files, key);

        // The first path that is a file is preferred. When only folders came in, the first track
        // the library added is used.
        var target = files.FirstOrDefault(File.Exists) ?? added.FirstOrDefault()?.Path;
        Search = "";
        SelectedList = key;
        // The path is looked up again in the playlist, so the selection uses the stored spelling
        // of it.
        if (target != null && Lib.Playlist(key)?.Tracks.FirstOrDefault(t => PathKey.Same(t.Path, target))?.Path is { } path)
        {
            Select([path]);
            ScrollTo(path);
            if (PlayOnAdd && !Player.IsPlaying && Player.Cued == null
                && Lib.Playlist(key)?.Tracks.Where(t => !t.Missing).ToList() is { } queue
                && queue.FindIndex(t => PathKey.Same(t.Path, path)) is var start && start >= 0)
                Player.Play(queue, start, key);
        }
        return true;
    }

    /// <summary>Where a dropped or imported file should go: the shown playlist, or none while
    /// searching (the rows then span several lists).</summary>
    public string? DropTarget() => Search.Trim().Length == 0 ? Lib.Playlist(SelectedList)?.Id : null;
}
