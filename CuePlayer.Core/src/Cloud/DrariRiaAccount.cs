using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CuePlayer.Core.Cloud;

/// <summary>
/// 로그인한 큐톤(valritia) 계정 — 연결, 프로필, 방송 음성 잔액, 음원 팩 목록과 산 팩 받기.
/// 토큰은 <see cref="TokenStore"/>에 두고 <see cref="Announcer.CloudToken"/>으로 넘긴다.
/// 마지막으로 받은 것은 drariria-account.json 에 남겨 인터넷이 없을 때도 보여 준다.
/// 서버 응답 뒤의 일은 부른 쪽(UI) 스레드로 돌아와서 한다.
/// </summary>
public sealed class DrariRiaAccount : Observable
{
    readonly string storePath;
    /// <summary>
    /// Captured from the constructing thread. Post sends work back to it, or runs it inline when
    /// there is none.
    /// </summary>
    readonly SynchronizationContext? context;
    /// <summary>
    /// PackTracks fills this per slug, and CachedPackTracks serves it without a request.
    /// </summary>
    readonly Dictionary<string, List<PackTrack>> packTracks = new();
    /// <summary>
    /// The full unfiltered pack list. Catalog is a filtered view of it.
    /// </summary>
    List<Pack> allPacks = [];
    /// <summary>
    /// Time of the last pack-list fetch, used for the 10-minute reuse rule.
    /// </summary>
    DateTime? checkedAt;
    /// <summary>
    /// Cancel source of the running download; null when none runs.
    /// </summary>
    CancellationTokenSource? download;

    /// <summary>받은 음원 팩이 들어가는 폴더(음악\DrariRia). 테스트가 다른 곳을 가리킨다.</summary>
    public static string DownloadDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "DrariRia");

    /// <summary>storePath 가 null 이면 Roaming 의 drariria-account.json.</summary>
    public DrariRiaAccount(string? storePath)
    {
        this.storePath = storePath ?? Path.Combine(AppPaths.Roaming, "drariria-account.json");
        context = SynchronizationContext.Current;
        // The cache fills backing fields directly, so no change notifications fire during
        // construction.
        LoadCache();
        // The voice service reports the balance off the UI thread.
        Announcer.BalanceChanged += left => Post(() => Balance = left);
        string? token = null;
        // A token that cannot be read is logged and treated as not linked.
        try { token = TokenStore.Read(); }
        catch (Exception e) { Log.Write("계정 토큰을 못 읽음: " + e.Message); }
        Announcer.CloudToken = token;
        IsLinked = token != null;
        // Refresh is not awaited, so the constructor returns before the server answers.
        if (IsLinked) Refresh();
    }

    bool isLinked;
    public bool IsLinked { get => isLinked; private set => Set(ref isLinked, value); }

    int? balance;
    /// <summary>방송 음성 남은 글자 수.</summary>
    public int? Balance { get => balance; private set => Set(ref balance, value); }

    bool offline;
    /// <summary>서버에 닿지 않아 마지막으로 받은 것을 보여 주는 중.</summary>
    public bool Offline { get => offline; private set => Set(ref offline, value); }

    DateTime? syncedAt;
    /// <summary>프로필과 잔액을 마지막으로 받은 시각.</summary>
    public DateTime? SyncedAt { get => syncedAt; private set => Set(ref syncedAt, value); }

    string? email, nickname, googleName, organization, error;
    public string? Email { get => email; private set => Set(ref email, value); }
    /// <summary>
    /// DisplayName is derived from both names, so it is raised whenever either one actually
    /// changes.
    /// </summary>
    public string? Nickname { get => nickname; private set { if (Set(ref nickname, value)) Raise(nameof(DisplayName)); } }
    public string? GoogleName { get => googleName; private set { if (Set(ref googleName, value)) Raise(nameof(DisplayName)); } }
    public string? Organization { get => organization; private set => Set(ref organization, value); }
    /// <summary>닉네임, 없으면 구글 이름.</summary>
    public string? DisplayName => Nickname is { Length: > 0 } n ? n : GoogleName is { Length: > 0 } g ? g : null;
    public string? Error { get => error; private set => Set(ref error, value); }

    bool savingProfile;
    public bool SavingProfile { get => savingProfile; private set => Set(ref savingProfile, value); }

    List<Pack> catalog = [];
    /// <summary>보여 줄 팩 — 마지막 <see cref="LoadCatalog(string, bool)"/>의 검색을 거친 것.</summary>
    public List<Pack> Catalog { get => catalog; private set => Set(ref catalog, value); }

    List<OwnedPack> owned = [];
    public List<OwnedPack> Owned { get => owned; private set => Set(ref owned, value); }

    (string slug, int done, int total)? downloading;
    /// <summary>받는 중인 팩과 진행(받은 곡 수, 전체 곡 수).</summary>
    public (string slug, int done, int total)? Downloading { get => downloading; private set => Set(ref downloading, value); }

    public bool IsOwned(string slug) => Owned.Any(o => o.Slug == slug);

    /// <summary>브라우저에서 로그인하게 하고, 끝나면 받은 토큰으로 연결한다.</summary>
    public async void Link()
    {
        Error = null;
        try
        {
            var start = await DrariRiaHttp.SendJson(HttpMethod.Post, "/api/app/link/start", null, null);
            var code = (string?)start["code"] ?? throw new DrariRiaException("로그인을 시작하지 못했어요");
            if ((string?)start["url"] is { } url) OpenBrowser(new Uri(url));
            // The login window lasts 600 seconds when the server sends no expiresIn.
            var until = DateTime.UtcNow.AddSeconds(start["expiresIn"]?.GetValue<double>() ?? 600);
            // Polls once a second. A reply without a token keeps waiting, and any request error
            // ends the wait with Error set.
            while (DateTime.UtcNow < until)
            {
                await Task.Delay(1000);
                var poll = await DrariRiaHttp.SendJson(HttpMethod.Post, "/api/app/link/poll", new { code }, null);
                if ((string?)poll["token"] is not { } token) continue;
                Connect(token);
                return;
            }
            Error = "로그인 시간이 지났어요 · 다시 연결해 주세요";
        }
        catch (Exception e) { Error = Reason(e); }
    }

    void Connect(string token)
    {
        // A save failure is only logged; the token is still used in memory.
        try { TokenStore.Save(token); }
        catch (Exception e) { Log.Write("계정 토큰을 못 저장함: " + e.Message); }
        Announcer.CloudToken = token;
        IsLinked = true;
        Refresh();
        LoadOwned();
    }

    /// <summary>이 PC에서만 연결을 끊는다.</summary>
    public void Unlink()
    {
        try { TokenStore.Delete(); }
        catch (Exception e) { Log.Write("계정 토큰을 못 지움: " + e.Message); }
        Announcer.CloudToken = null;
        IsLinked = false;
        Balance = null;
        Email = Nickname = GoogleName = Organization = null;
        Owned = [];
        Offline = false;
        SyncedAt = null;
        // Saving the cleared profile keeps the offline view from showing the old account. The pack
        // list is kept.
        SaveCache();
    }

    /// <summary>로그인을 다시 확인하고 프로필·잔액을 받는다 — 서버가 토큰을 거절하면 연결을 끊는다.</summary>
    public async void Refresh()
    {
        // Captured before the request so the reply can be matched to the token that asked for it.
        var token = Announcer.CloudToken;
        if (token is null) { IsLinked = false; return; }
        try
        {
            var me = await DrariRiaHttp.SendJson(HttpMethod.Get, "/api/app/account", null, token);
            // If Unlink or Connect changed the token meanwhile, this reply is dropped.
            if (Announcer.CloudToken != token) return;
            Email = (string?)me["email"];
            Nickname = (string?)me["nickname"];
            GoogleName = (string?)me["googleName"];
            Organization = (string?)me["organization"];
            // A reply without a balance keeps the old one.
            if (me["balance"] is JsonValue b) Balance = b.GetValue<int>();
            Offline = false;
            Error = null;
            SyncedAt = DateTime.Now;
            SaveCache();
        }
        catch (DrariRiaException e) when (e.Status == 401)
        {
            // Only a 401 for the current token unlinks. Error is set after Unlink so the message
            // stays shown.
            if (Announcer.CloudToken != token) return;
            Unlink();
            Error = e.Message;
        }
        catch (Exception) { Offline = true; }
    }

    /// <summary>닉네임이나 소속이 저장된 것과 다른지.</summary>
    public bool DirtyProfile(string nick, string org) =>
        nick.Trim() != (Nickname ?? "") || org.Trim() != (Organization ?? "");

    public async Task<bool> SaveProfile(string nick, string org)
    {
        if (Announcer.CloudToken is not { } token) return false;
        SavingProfile = true;
        try
        {
            var me = await DrariRiaHttp.SendJson(HttpMethod.Post, "/api/app/account/profile",
                new { nickname = nick.Trim(), organization = org.Trim() }, token);
            // The values the server returns are kept, not the ones sent.
            Nickname = (string?)me["nickname"];
            Organization = (string?)me["organization"];
            Error = null;
            SaveCache();
            return true;
        }
        catch (Exception e) { Error = Reason(e); return false; }
        finally { SavingProfile = false; }
    }

    /// <summary>팩 목록을 받는다 — force 가 아니면 10분 안에 받은 것은 다시 받지 않는다.</summary>
    public async Task LoadCatalog(bool force)
    {
        // The owned list refreshes even when the pack list is reused.
        if (IsLinked) LoadOwned();
        // An empty pack list is always fetched again.
        if (!force && checkedAt is { } at && DateTime.Now - at < TimeSpan.FromMinutes(10) && allPacks.Count > 0) return;
        try
        {
            var json = await DrariRiaHttp.SendJson(HttpMethod.Get, "/api/app/packs", null, Announcer.CloudToken);
            allPacks = json["packs"].Deserialize<List<Pack>>(SettingsStore.Json) ?? [];
            checkedAt = DateTime.Now;
            // Catalog is reset to the full list here, and the query overload filters it afterward.
            Catalog = allPacks;
            SaveCache();
        }
        catch (Exception e) { Log.Write("음원 팩 목록을 못 받음: " + e.Message); }
    }

    /// <summary>검색어(제목·분류·장면)와 산 팩만 보기로 거른 목록.</summary>
    public async Task LoadCatalog(string query, bool onlyOwned)
    {
        await LoadCatalog(false);
        var q = query.Trim();
        // An empty query keeps every pack. onlyOwned checks against Owned as last loaded.
        Catalog = allPacks.Where(p => (!onlyOwned || IsOwned(p.Slug)) && (q.Length == 0
            || p.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || p.Category.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (p.Scene?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false))).ToList();
    }

    /// <summary>이 계정이 산(또는 무료로 받은) 팩.</summary>
    public async void LoadOwned()
    {
        if (Announcer.CloudToken is not { } token) return;
        try
        {
            var json = await DrariRiaHttp.SendJson(HttpMethod.Get, "/api/app/owned", null, token);
            Owned = json["packs"].Deserialize<List<OwnedPack>>(SettingsStore.Json) ?? [];
            SaveCache();
        }
        catch (Exception e) { Log.Write("산 팩 목록을 못 받음: " + e.Message); }
    }

    public List<PackTrack>? CachedPackTracks(string slug) =>
        packTracks.TryGetValue(slug, out var t) ? t : null;

    /// <summary>팩의 곡 목록(미리듣기 주소 포함). 받지 못하면 null.</summary>
    public async Task<List<PackTrack>?> PackTracks(string slug)
    {
        try
        {
            // The slug is escaped so it stays a single path segment.
            var json = await DrariRiaHttp.SendJson(HttpMethod.Get, $"/api/app/packs/{Uri.EscapeDataString(slug)}/tracks", null, Announcer.CloudToken);
            var tracks = json["tracks"].Deserialize<List<PackTrack>>(SettingsStore.Json) ?? [];
            lock (packTracks) packTracks[slug] = tracks;
            return tracks;
        }
        catch (Exception e)
        {
            Log.Write("팩 곡 목록을 못 받음: " + e.Message);
            return null;
        }
    }

    /// <summary>산 팩의 곡을 음악\DrariRia\팩 이름 폴더로 받고, 받은 파일들을 done 에 넘긴다
    /// (취소하거나 하나도 못 받으면 빈 목록).</summary>
    public async void Download(OwnedPack pack, Action<List<string>> done)
    {
        // Only one download runs at a time, and a second call returns without calling done.
        if (Downloading != null || Announcer.CloudToken is not { } token) return;
        // Tracks without a URL are skipped, and file numbering follows this filtered list.
        var items = pack.Tracks.Where(t => t.Url != null).ToList();
        var cts = download = new CancellationTokenSource();
        Downloading = (pack.Slug, 0, items.Count);
        var files = new List<string>();
        var bad = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name becomes '-'.
        string Clean(string s) => new(s.Select(c => bad.Contains(c) ? '-' : c).ToArray());
        var dir = Path.Combine(DownloadDir, Clean(pack.Title));
        try
        {
            Directory.CreateDirectory(dir);
            for (int i = 0; i < items.Count; i++)
            {
                var url = new Uri(items[i].Url!);
                // Track index 2 titled "Intro" with a .mp3 URL path is saved as "03 Intro.mp3".
                var dest = Path.Combine(dir, $"{i + 1:00} {Clean(items[i].Title)}{Path.GetExtension(url.AbsolutePath)}");
                // A track that fails to download is left out of files but still advances the
                // progress count.
                if (await DrariRiaHttp.Download(url, token, dest, cts.Token)) files.Add(dest);
                Downloading = (pack.Slug, i + 1, items.Count);
            }
        }
        catch (Exception e)
        {
            // A cancel is not reported as an error.
            if (!cts.IsCancellationRequested) Error = Reason(e);
            Log.Write("팩 받기 멈춤: " + e.Message);
        }
        // Once the loop has started, this runs after success, failure and cancel alike.
        download = null;
        Downloading = null;
        // After a cancel, done gets an empty list even if some files were already written.
        done(cts.IsCancellationRequested ? [] : files);
    }

    public void CancelDownload() => download?.Cancel();

    /// <summary>방송 음성 충전 — 브라우저에서.</summary>
    public void OpenCharge() => OpenBrowser(DrariRiaHttp.Url("/charge"));

    public static void OpenBrowser(Uri url)
    {
        // UseShellExecute hands the URL to the system's default handler.
        try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("브라우저를 못 염: " + e.Message); }
    }

    /// <summary>
    /// A TaskCanceledException is reported as no server response, and other non-server errors as no
    /// connection.
    /// </summary>
    static string Reason(Exception e) => e switch
    {
        DrariRiaException cloud => cloud.Message,
        TaskCanceledException => "큐톤 서버가 응답하지 않아요",
        _ => "인터넷 연결이 안 돼요",
    };

    void Post(Action a)
    {
        if (context == null) a();
        else context.Post(_ => a(), null);
    }

    // 마지막으로 받은 계정 — 인터넷이 없을 때 보여 준다.
    sealed class Cache
    {
        public List<Pack>? Packs { get; set; }
        public DateTime? CheckedAt { get; set; }
        public List<OwnedPack>? Owned { get; set; }
        public string? Email { get; set; }
        public string? Nickname { get; set; }
        public string? GoogleName { get; set; }
        public string? Organization { get; set; }
        public int? Balance { get; set; }
        public DateTime? SyncedAt { get; set; }
    }

    void LoadCache()
    {
        try
        {
            // A missing file or an empty deserialization leaves the defaults in place.
            if (!File.Exists(storePath) || JsonSerializer.Deserialize<Cache>(File.ReadAllText(storePath), SettingsStore.Json) is not { } c) return;
            allPacks = catalog = c.Packs ?? [];
            checkedAt = c.CheckedAt;
            owned = c.Owned ?? [];
            (email, nickname, googleName, organization) = (c.Email, c.Nickname, c.GoogleName, c.Organization);
            balance = c.Balance;
            syncedAt = c.SyncedAt;
        }
        catch (Exception e) { Log.Write("계정 저장본을 못 읽음: " + e.Message); }
    }

    void SaveCache()
    {
        try
        {
            AtomicFile.WriteAllText(storePath, JsonSerializer.Serialize(new Cache
            {
                Packs = allPacks, CheckedAt = checkedAt, Owned = Owned, Email = Email, Nickname = Nickname,
                GoogleName = GoogleName, Organization = Organization, Balance = Balance, SyncedAt = SyncedAt,
            }, SettingsStore.Json));
        }
        catch (Exception e) { Log.Write("계정 저장 실패: " + e.Message); }
    }
}
