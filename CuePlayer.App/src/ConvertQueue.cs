/*
 * Keeps one shared queue of audio files and CD tracks to convert, along with format settings that
 * persist between sessions. Add expands paths on a worker task and then appends rows on the UI
 * thread. AddDisc and Fill build CD track rows and rename them once Lookup brings back release
 * data. Start turns waiting rows into jobs that one background thread runs in order, posting state
 * and progress back through the dispatcher. Finished resets the run state and may build album
 * playlists, and two dispatcher timers poll engine load and CD drives.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>변환 대기열이다(대기열 자체는 UI 스레드에서만 만진다).</summary>
public sealed class ConvertQueue
{
    /// <summary>
    /// Rows move from Waiting to Working to Done or Failed; a cancelled row goes back to Waiting,
    /// and Start turns Failed rows back into Waiting.
    /// </summary>
    public enum Kind { Waiting, Working, Done, Failed }

    /// <summary>큐의 한 줄이다. 상태가 바뀌는 값들은 목록이 스스로 그리게 알린다.</summary>
    public sealed class Item : INotifyPropertyChanged
    {
        /// <summary>
        /// A fresh Id for each row lets runIDs and skips follow a row even after it has been
        /// removed from Items while the convert thread still holds it.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public required string Source { get; init; }   // 파일 경로거나 cda://드라이브/번호다
        public string Disc { get; init; }              // CD 트랙이면 그 디스크의 Id다
        public string DiscToc { get; init; }           // CD라면 TOC 지문이다
        public int? Number { get; init; }              // 같은 CD의 트랙 번호

        /// <summary>
        /// Name and Detail start as empty strings while the rest start as null; a null Album makes
        /// Start write straight into Folder with no album subfolder.
        /// </summary>
        private string name = "", detail = "", album, output, error;
        private ConvertTags tags;
        private Kind state;
        private double progress;

        public string Name { get => name; set => Set(ref name, value); }      // 파일 이름이거나 CD에서 채운 트랙 제목이다
        public string Detail { get => detail; set => Set(ref detail, value); }
        public string Album { get => album; set => Set(ref album, value); }
        public ConvertTags Tags { get => tags; set => Set(ref tags, value); }
        public bool Listed { get; set; }               // 변환이 끝날 때 앨범 플레이리스트에 넣었는지
        public Kind State { get => state; set => Set(ref state, value); }
        public double Progress { get => progress; set => Set(ref progress, value); }
        public string Output { get => output; set => Set(ref output, value); }
        public string Error { get => error; set => Set(ref error, value); }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when the default comparer sees a new value, named after the
        /// calling property, so writing the same progress twice sends nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string prop = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new(prop));
        }
    }

    /// <summary>
    /// The constructor is private, so this instance is the only queue.
    /// </summary>
    public static ConvertQueue Shared { get; } = new();

    public event Action Changed;

    public ObservableCollection<Item> Items { get; } = [];
    public bool Running { get; private set; }
    public bool Slowed { get; private set; }           // 재생 때문에 속도를 낮춘 상태다(문구를 띄울 때 쓴다)
    /// <summary>
    /// Raised before the worker task starts and lowered in its continuation whether the task
    /// succeeded or not.
    /// </summary>
    public int Adding { get; private set; }            // 파일을 훑는 중인 추가 요청 수다

    /// <summary>
    /// Discs is swapped for a new list rather than changed in place, so the copy Add takes before
    /// its worker starts stays consistent.
    /// </summary>
    public List<CdDisc> Discs { get; private set; } = [];
    public Dictionary<string, CdRelease> Releases { get; } = [];
    /// <summary>
    /// Ids of discs whose lookup is in flight, so ScanDiscs never starts a second lookup for the
    /// same disc.
    /// </summary>
    public HashSet<string> Looking { get; } = [];

    // 포맷을 바꾸면 그 포맷에 없는 음질은 첫 음질로 바로잡는다.
    public ConvertFormat Format { get => prefs.Format;
        // For example, a quality kept from the previous format that the new format does not offer
        // becomes that format's first quality before the prefs are saved.
        set { prefs.Format = value; if (!Core.ConvertFormats.Qualities(value).Contains(prefs.Quality))
            prefs.Quality = Core.ConvertFormats.Qualities(value)[0]; Save(); } }
    public int Quality { get => prefs.Quality; set { prefs.Quality = value; Save(); } }
    public int Rate { get => prefs.Rate; set { prefs.Rate = value; Save(); } }
    public bool BakeTone { get => prefs.BakeTone; set { prefs.BakeTone = value; Save(); } }
    public bool PlayRange { get => prefs.PlayRange; set { prefs.PlayRange = value; Save(); } }
    public bool MakePlaylist { get => prefs.MakePlaylist; set { prefs.MakePlaylist = value; Save(); } }
    public string Folder { get => prefs.Folder; set { prefs.Folder = value; Save(); } }

    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "CuePlayer 변환");

    public int WaitingCount => Items.Count(i => i.State == Kind.Waiting);

    public bool HasCd => Items.Any(i => i.Disc != null);

    /// <summary>창을 넘어 남는 설정이다(포맷·음질·묶기는 한 번 고르면 다음에도 그대로).</summary>
    static string PrefsPath =>
        Path.Combine(AppPaths.Roaming, "convert.json");

    /// <summary>
    /// A missing or unreadable prefs file gives defaults, and each value is then clamped: an
    /// unknown format becomes Flac, an unoffered quality becomes the first one, a rate other than
    /// 0, 44100 or 48000 becomes 0, and a blank folder becomes DefaultFolder. The timers are wired
    /// here but not started.
    /// </summary>
    ConvertQueue()
    {
        try { prefs = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(PrefsPath)) ?? new(); }
        catch { prefs = new Prefs(); }
        if (!ConvertFormats.All.Contains(prefs.Format)) prefs.Format = ConvertFormat.Flac;
        if (!ConvertFormats.Qualities(prefs.Format).Contains(prefs.Quality))
            prefs.Quality = ConvertFormats.Qualities(prefs.Format)[0];
        if (prefs.Rate is not (0 or 44100 or 48000)) prefs.Rate = 0;
        if (string.IsNullOrWhiteSpace(prefs.Folder)) prefs.Folder = DefaultFolder;

        busyTimer.Tick += (_, _) => UpdateBusy();
        discTimer.Tick += (_, _) => ScanDiscs();
    }
    private readonly Prefs prefs;

    private void Save()
    {
        // Write errors are swallowed; the setting stays in memory for this session.
        try { File.WriteAllText(PrefsPath, JsonSerializer.Serialize(prefs)); } catch { }
    }

    sealed class Prefs
    {
        public ConvertFormat Format { get; set; }
        /// <summary>
        /// If the loaded format does not offer this default, the constructor replaces it.
        /// </summary>
        public int Quality { get; set; } = 320;
        public int Rate { get; set; }
        public bool BakeTone { get; set; }
        public bool PlayRange { get; set; }
        public bool MakePlaylist { get; set; } = true;
        public string Folder { get; set; } = DefaultFolder;
    }

    private void Notify() => Changed?.Invoke();

    /// <summary>
    /// 폴더면 그 안을 훑되 숨김·시스템 파일은 건너뛴다. 훑기가 다른 스레드에서 돌아 훑는 도중 대기열을 만질 수 있으니
    /// 디스크 목록은 스냅숏으로 옮긴다.
    /// </summary>
    public void Add(IEnumerable<string> paths)
    {
        // The list is built once because the worker enumerates it later; an empty list returns
        // before Adding changes.
        var list = paths.ToList();
        if (list.Count == 0) return;
        Adding++;                       // 큰 폴더는 파일을 세는 동안 잠시 멈추니 바로 보이게 칠해 둔다
        Notice = null;
        Notify();
        // Copied on the UI thread so the worker never reads Discs while ScanDiscs replaces it.
        var known = Discs.ToList();
        Task.Run(() =>
        {
            // On the worker, each drive named by a track address reads its disc only once, reusing
            // a known disc when it can; a read that throws leaves null for that drive.
            var files = Expand(list).ToList();
            var byName = new Dictionary<char, CdDisc>();
            foreach (var (drive, _) in files.Select(AudioCd.ParseSource).OfType<(char, int)>())
                if (!byName.ContainsKey(drive))
                    byName[drive] = known.FirstOrDefault(d => d.Drive == drive) ?? SafeRead(drive);
            return (files, byName);
        }).ContinueWith(t =>
        {
            // The continuation runs on the UI context, so Items and Adding change only there, and
            // a failed task adds nothing but still notifies.
            Adding--;
            if (t.IsCompletedSuccessfully)
            {
                var (files, byName) = t.Result;
                // Only waiting rows block a duplicate, compared without case; Done and Failed
                // sources can be queued again, and already.Add also drops repeats within this
                // batch.
                var already = Items.Where(i => i.State == Kind.Waiting).Select(i => i.Source).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var path in files)
                    if (AudioCd.ParseSource(path) is (var drive, var number))
                    {
                        if (byName.GetValueOrDefault(drive) is { } disc)
                            AddDisc(disc, [number]);
                    }
                    else if (already.Add(path))
                        Items.Add(new Item { Source = path, Name = Path.GetFileNameWithoutExtension(path),
                                             Detail = Path.GetFileName(Path.GetDirectoryName(path)) ?? "" });
            }
            Notify();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private static CdDisc SafeRead(char drive)
    { try { return AudioCd.Read(drive); } catch { return null; } }

    /// <summary>받아들인 이름을 파일로 펼친다. 폴더는 안의 오디오 파일을 이름 순으로, CD 트랙 주소(.cda)는 그대로 넘긴다.</summary>
    static IEnumerable<string> Expand(IEnumerable<string> paths)
    {
        // Recurses, skips folders it cannot open, and leaves out hidden, system and reparse-point
        // entries.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        foreach (var seed in paths)
        {
            if (Directory.Exists(seed))
            {
                List<string> files;
                // The folder is listed into a list first because C# forbids yield return inside a
                // try that has a catch; a failure skips that whole folder.
                try { files = Directory.EnumerateFiles(seed, "*", options)
                    .Where(Formats.IsAudio).OrderBy(x => x, NaturalComparer.Instance).ToList(); }
                catch { continue; }
                foreach (var file in files) yield return file;
            }
            else if (seed.EndsWith(".cda", StringComparison.OrdinalIgnoreCase) || (File.Exists(seed) && Formats.IsAudio(seed)))
                yield return seed;                              // CD 트랙 주소도 오디오가 아니니 별도로 받는다
        }
    }

    public void Remove(Item item)
    {
        // A working row cannot be removed; a row in the running batch is marked in skips so the
        // thread passes over it and the cancel check sees it.
        if (item.State == Kind.Working) return;
        if (Running && runIDs.Contains(item.Id))                // 돌고 있는 묶음의 줄은 건너뛰도록 표시를 남긴다
        { skips[item.Id] = 0; }
        Items.Remove(item);
        Notify();
    }

    public void ClearFinished()
    {
        // Copied with ToList first so Items is not changed while it is being enumerated.
        foreach (var item in Items.Where(i => i.State is Kind.Done or Kind.Failed).ToList()) Items.Remove(item);
        Notice = null;
        Notify();
    }

    public string Notice { get; set; }                      // 카드에 띄울 안내 한 줄

    // ---------- 오디오 CD ----------

    /// <summary>창이 열린 동안 CD 장치를 훑어 디스크가 들어왔는지 살핀다.</summary>
    public void WatchDiscs(bool on)
    {
        // Scans at once, then every three seconds until it is switched off.
        if (on) { ScanDiscs(); discTimer.Start(); }
        else discTimer.Stop();
    }

    private bool scanning;
    private void ScanDiscs()
    {
        // The flag is set and cleared only on the UI thread.
        if (scanning) return;                               // 틱이 겹치면 서로 경합하니 하나씩만
        scanning = true;
        Task.Run(AudioCd.Scan).ContinueWith(t =>
        {
            scanning = false;
            var now = t.IsCompletedSuccessfully ? t.Result : new List<CdDisc>();
            // Ids are compared in order, and an unchanged list returns without notifying.
            if (now.Select(d => d.Id).SequenceEqual(Discs.Select(d => d.Id))) return;   // 바뀌지 않았으면 목록도 건드리지 않는다
            Discs = now;
            // Drops releases for discs that are gone, then starts a lookup for each new disc that
            // has no release and is not already being looked up.
            foreach (var key in Releases.Keys.Where(k => now.All(d => d.Id != k)).ToList()) Releases.Remove(key);
            foreach (var disc in now.Where(d => !Releases.ContainsKey(d.Id) && Looking.Add(d.Id))) Lookup(disc);
            Notify();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async void Lookup(CdDisc d)
    {
        var toc = d.Toc;
        // Passes the app's current version, or "1.0" when there is none or it is empty.
        var found = await AudioCd.LookupAsync(toc, App.Updates?.CurrentVersion is {Length: >0} v ? v : "1.0");
        Looking.Remove(d.Id);
        if (found != null && Discs.Any(x => x.Id == d.Id))     // 네트워크를 기다리는 사이 디스크가 빠졌으면 채우지 않는다
        {
            Releases[d.Id] = found;
            // Rows already in the running batch are skipped because their jobs were built with the
            // old names.
            foreach (var item in Items.Where(i => i.Disc == d.Id && i.State == Kind.Waiting && !runIDs.Contains(i.Id)))
                Fill(item, d, found);
        }
        Notify();
    }

    /// <summary>미리 읽어 둔 디스크 목록을 넘겨받는다(조회해 둔 앨범 정보가 있으면 함께 붙인다).</summary>
    internal void PreviewDiscs(List<CdDisc> discs, CdRelease release = null)
    {
        // Replaces Discs, attaches the same release to every disc given, and does not raise
        // Changed.
        Discs = discs;
        foreach (var d in discs) if (release != null) Releases[d.Id] = release;
    }

    /// <summary>이 앨범을 모두 담았으면(트랙 전부가 큐에 있으면) true다 — 앨범의 담기 버튼이 이미 담은 뒤엔 누를 수 없게 할 때 쓴다.</summary>
    public bool DiscAdded(CdDisc d)
    {
        // Counts rows in every state, so finished or failed tracks still count as added.
        var numbers = Items.Where(i => i.Disc == d.Id).Select(i => i.Number).ToHashSet();
        return d.Tracks.All(t => numbers.Contains(t.Number));
    }

    /// <summary>CD 트랙을 대기열에 담는다(앨범 정보를 이미 조회해 뒀으면 그 이름으로 채운다).</summary>
    public void AddDisc(CdDisc d, IEnumerable<int> only = null)
    {
        // A null only means every track. Only Waiting or Working rows block a track, so a finished
        // track can be queued again.
        var numbers = only?.ToHashSet();
        var held = Items.Where(i => i.Disc == d.Id && i.State is Kind.Waiting or Kind.Working)
            .Select(i => i.Number).ToHashSet();
        foreach (var track in d.Tracks.Where(t => numbers == null || numbers.Contains(t.Number)))
            if (!held.Contains(track.Number))
            {
                // DiscToc carries the disc id that Start hands to the job as ExpectedDisc.
                var item = new Item { Source = AudioCd.Source(d.Drive, track.Number), Disc = d.Id, DiscToc = d.Toc.DiscId, Number = track.Number };
                Fill(item, d, Releases.GetValueOrDefault(d.Id));
                Items.Add(item);
            }
        Notice = null;
        Notify();
    }

    /// <summary>
    /// For track 3 with no titled release entry this gives the name "03 트랙 03". The album is
    /// "Artist - Album", just the album when the artist is empty, or the disc name when there is no
    /// release. The tag artist prefers the track's artist over the release's.
    /// </summary>
    static void Fill(Item item, CdDisc d, CdRelease r)
    {
        var n = item.Number.GetValueOrDefault();
        var track = r?.Track(n);
        var title = track is {Title.Length: >0} ? track.Title : $"트랙 {n:00}";
        item.Name = $"{n:00} {title}";
        item.Album = r == null ? d.Name : r.Artist.Length == 0 ? r.Album : $"{r.Artist} - {r.Album}";
        item.Detail = "CD · " + item.Album;
        item.Tags = new ConvertTags(title, track?.Artist ?? r?.Artist, r?.Album ?? d.Name, n, d.Tracks.Count, r?.Artwork);
    }

    // ---------- 굽기 ----------

    private readonly ConcurrentDictionary<Guid, byte> skips = new();
    /// <summary>
    /// Replaced by Start and emptied by Finished.
    /// </summary>
    private HashSet<Guid> runIDs = [];                      // 지금 묶음에 든 줄(도는 동안 담긴 트랙은 섞이지 않는다)
    /// <summary>
    /// Volatile because the UI thread writes these and the convert thread reads them.
    /// </summary>
    private volatile bool stop, busy;
    private readonly DispatcherTimer busyTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly DispatcherTimer discTimer = new() { Interval = TimeSpan.FromSeconds(3) };   // 꽂아 둔 CD를 발견하는 틱

    /// <summary>대기 중인 줄을 한 줄씩 백그라운드 스레드에서 변환한다.
    /// 재생 엔진이 바쁜 동안은 변환이 기다리도록 그 상태를 넘긴다.</summary>
    public void Start()
    {
        if (Running) return;
        // Failed rows are reset first so a new run retries them.
        foreach (var i in Items.Where(i => i.State == Kind.Failed)) { i.State = Kind.Waiting; i.Error = null; }
        // Settings are copied once, so changes made during a run do not reach its jobs.
        var settings = new ConvertSettings(Format, Quality, Rate, BakeTone, PlayRange);
        var player = App.Engine?.Player;                    // 재생기에 저장된 곡별 설정을 가져올 곳
        var jobs = new List<(Item, ConvertJob)>();
        foreach (var item in Items.Where(i => i.State == Kind.Waiting))
        {
            // Each album gets its own subfolder, named through SafeName.
            var folder = item.Album is { } album ? Path.Combine(Folder, ConvertEngine.SafeName(album)) : Folder;
            ConvertJob job = new(item.Source, item.Name, folder, item.Tags, ExpectedDisc: item.DiscToc);
            // 설정이 켜졌으면 재생기에 저장된 음색·구간을 작업에 더한다(CD 트랙은 건너뛴다).
            if (item.Disc == null && player != null)
            {
                if (settings.BakeTone)
                    job = job with { GainDb = player.GainDb(item.Source), Tone = player.Tone(item.Source) };
                if (settings.PlayRange)
                {
                    var track = Track.FromPath(item.Source, "");
                    job = job with { Start = player.StartPoint(track), End = player.OutPoint(track),
                                     FadeIn = player.FadeIn(track), FadeOut = player.FadeOut(track) };
                }
            }
            jobs.Add((item, job));
        }
        // With no jobs, no run state changes and no timer starts.
        if (jobs.Count == 0) return;
        runIDs = jobs.Select(j => j.Item1.Id).ToHashSet();
        skips.Clear();
        Running = true; Notice = null; stop = false;
        UpdateBusy(); busyTimer.Start();
        // Captured on the calling UI thread so the worker can post back to it.
        var ui = Dispatcher.CurrentDispatcher;
        new Thread(() =>
        {
            foreach (var (item, job) in jobs)
            {
                // Stop takes effect between rows or through the cancel check; rows not yet reached
                // stay Waiting.
                if (stop) break;
                if (skips.ContainsKey(item.Id)) continue;   // 시작 후 지운 줄은 건너뛴다
                ui.BeginInvoke(() => { item.State = Kind.Working; item.Progress = 0; Notify(); });
                var last = 0d;
                try
                {
                    var path = ConvertEngine.Run(job, settings, p =>
                    {
                        // Drops updates under two points unless the value crosses to 1: from 0.50,
                        // a report of 0.51 is dropped, 0.52 is posted, and 0.99 to 1.0 is posted.
                        if (p - last < .02 && !(p >= 1 && last < 1)) return;
                        last = p;
                        ui.BeginInvoke(() => item.Progress = p);
                    }, () => stop || skips.ContainsKey(item.Id), () => busy);
                    ui.BeginInvoke(() => { item.State = Kind.Done; item.Output = path; Notify(); });
                }
                catch (ConvertCancelled) { ui.BeginInvoke(() => { item.State = Kind.Waiting; Notify(); }); }
                catch (Exception ex)
                {
                    // A ConvertException message is shown as it is, while any other error is
                    // wrapped with a save-failure note.
                    var why = ex is ConvertException ? ex.Message : "저장하지 못했어요 (" + ex.Message + ")";
                    Log.Write($"변환 실패 {Path.GetFileName(job.Source)}: {ex.Message}");
                    ui.BeginInvoke(() => { item.State = Kind.Failed; item.Error = why; Notify(); });
                }
            }
            // Posted after every row update, so the dispatcher runs Finished after them.
            ui.BeginInvoke(Finished);
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "CuePlayer 변환" }.Start();
        Notify();
    }
    public void Stop() => stop = true;

    /// <summary>재생 엔진이 바쁜 동안은 변환이 기다리게 하고, 그 상태를 Slowed로 알린다.</summary>
    private void UpdateBusy()
    {
        // Runs every 500 ms while a run is going and once at Start; Slowed changes only while
        // Running.
        busy = App.Engine?.IsBusy == true;
        var s = busy && Running;
        if (s != Slowed) { Slowed = s; Notify(); }
    }

    private void Finished()
    {
        Running = false; Slowed = false;
        runIDs = [];
        skips.Clear();
        busyTimer.Stop();
        if (MakePlaylist && App.Engine is { } eng)
        {
            // Groups finished CD rows not yet put in a playlist by album, with "CD" for rows that
            // have none.
            var groups = Items.Where(i => i.Disc != null && !i.Listed && i.State == Kind.Done && i.Output != null)
                .GroupBy(i => i.Album ?? "CD").ToList();
            try
            {
                foreach (var g in groups)
                {
                    var done = g.OrderBy(i => i.Number).ToList();
                    eng.Library.CreatePlaylist(g.Key, done.Select(i => i.Output));
                    foreach (var i in done) i.Listed = true;           // 같은 앨범을 연달아 변환해도 두 번 들어가지 않게
                }
                if (groups.Count > 0) Notice = groups.Count == 1 ? "앨범 플레이리스트를 만들었어요" : $"앨범 플레이리스트 {groups.Count}개를 만들었어요";
            }
            catch (Exception ex)
            {
                // Albums listed before the failure keep Listed set; the rest are tried again after
                // the next run.
                Log.Write("변환 플레이리스트 실패: " + ex.Message);
                Notice = "플레이리스트를 만들지 못했어요 (파일은 저장 위치에 있어요)";
            }
        }
        Notify();
    }
}
