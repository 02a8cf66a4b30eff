using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CuePlayer.Core;

/// <summary>DrariRia가 제공하는 무료 효과음. 목록은 BaseUrl의 index.json, 파일은 그 옆의 &lt;id&gt;.m4a.
/// 목록은 켤 때와 ↻ 누를 때만 받고 받은 것은 %AppData%\CuePlayer\sfx\index.json에
/// 남겨 다음 실행 때 인터넷 없이 바로 보이게 합니다.
///
/// 환경변수 CUEPLAYER_SFX_BASE로 기본 주소를 바꿀 수 있음. file:// 주소나 디스크 경로면
/// 그 폴더를 직접 읽습니다.</summary>
public sealed class SfxLibrary : Observable
{
    public const string NoListMessage = "목록을 받지 못했어요 · 인터넷에 연결되면 무료 효과음 목록을 받아요";
    public const string LoginBanner = "valritia 로그인하면 무료 효과음 550여 개를 쓸 수 있어요";
    public const string LoginMessage = "valritia 로그인하면 무료 효과음을 받을 수 있어요";
    // 무료 효과음이 로그인에 막힐 때 버튼별로 가는 짧은 문구
    public const string LoginToPut = "valritia 로그인하면 넣을 수 있어요";
    public const string LoginToUse = "valritia 로그인하면 들어 보고 칸에 넣을 수 있어요";
    public const string LoginToGetAll = "valritia 로그인하면 받을 수 있어요";
    public const string LoginToFetchSlot = "valritia 로그인하면 서버에서 받아요";
    public const string RateLimitedMessage = "효과음을 한꺼번에 많이 받았어요 · 잠시 뒤에 다시 해 보세요"; // 429
    public static string OfflineMessage(string name) => $"인터넷에 연결되지 않아 '{name}'을(를) 받지 못했어요";
    public static string BadFileMessage(string name) => $"'{name}' 파일이 제대로 오지 않았어요 · 다시 눌러 보세요";

    /// <summary>효과음 파일 하나의 최대 크기</summary>
    public const long MaxFileBytes = 30000000L;
    /// <summary>목록(index.json)의 최대 크기</summary>
    private const int MaxIndexBytes = 2000000;

    private readonly SynchronizationContext? context;
    private readonly Dictionary<string, Task<bool>> downloads = new();
    private readonly ConcurrentDictionary<string, DateTime> failed = new(); // 최근 실패(1분간 다시 시도 안 함)
    private List<SfxEntry> entries = new();
    private DateTime? fetchedAt;
    private bool hasCache;
    private string? error;
    private Task? refreshing; // 같은 목록을 동시에 두 번 받지 않음
    private Dictionary<string, Verified> verified = new();
    private readonly Lock verifiedGate = new();
    private readonly Lock verifiedWriteGate = new();
    /// <summary>verified.json에 남긴 실제 파일별 지문 확인본(SHA-256, 크기, 마지막 수정 시각).</summary>
    public sealed record Verified(string Sha256, long Bytes, long Modified);
    private bool needsLogin;

    /// <summary>401 — 로그인이 필요할 때.</summary>
    private sealed class LoginRequiredException : Exception
    {
        public LoginRequiredException() : base("로그인 필요") { }
    }
    /// <summary>429 — 받기가 너무 잦을 때</summary>
    private sealed class RateLimitedException : Exception
    {
        public RateLimitedException() : base("받기 속도 제한") { }
    }
    /// <summary>로그인 실패 신호.</summary>
    public event Action? LoginRequired;
    private int loginFailures;

    public SfxLibrary()
    {
        context = SynchronizationContext.Current;
        LoadCache();
    }

    /// <summary>경로가 이 앱의 효과음 폴더 안이고 verified.json에 같은 크기·수정 시각의 파일로 남아 있음.</summary>
    public bool IsVerifiedFile(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // Only files directly inside Dir qualify. Subfolders fail the check because the parent
            // folder must equal Dir exactly.
            if (!string.Equals(Path.GetDirectoryName(full)?.TrimEnd('\\'),
                               Path.GetFullPath(Dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return false;
            Verified? record;
            lock (verifiedGate)
                verified.TryGetValue(Path.GetFileName(full), out record);
            if (record == null) return false;
            var info = new FileInfo(full);
            // Equality of write time down to the tick is what detects a file changed after it was
            // verified. Touching the file without changing its content still counts as a change.
            return info.Exists && info.Length == record.Bytes
                && info.LastWriteTimeUtc.Ticks == record.Modified;
        }
        catch { return false; }
    }

    private void LoadVerified()
    {
        try
        {
            if (!File.Exists(VerifiedPath)) return;
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Verified?>>(
                File.ReadAllText(VerifiedPath), SettingsStore.Json);
            if (loaded != null)
                lock (verifiedGate)
                    verified = loaded.Where(x => x.Value != null)
                        .ToDictionary(x => x.Key, x => x.Value!);
        }
        catch (Exception ex) { Log.Write("효과음 확인 기록을 못 읽음: " + ex.Message); }
    }

    private bool MarkVerified(string file, string sha, string path)
    {
        // The outer lock serialises whole read-modify-write cycles, including the file write. The
        // inner lock only guards the dictionary, so readers are never blocked during disk IO.
        lock (verifiedWriteGate) try
        {
            var info = new FileInfo(path);
            string json;
            lock (verifiedGate)
            {
                verified[file] = new Verified(sha, info.Length, info.LastWriteTimeUtc.Ticks);
                json = JsonSerializer.Serialize(verified, SettingsStore.Json);
            }
            AtomicFile.WriteAllText(VerifiedPath, json);
            return true;
        }
        catch (Exception ex)
        {
            // The in-memory record is rolled back only when saving fails, so memory never claims a
            // file that verified.json does not have.
            lock (verifiedGate) verified.Remove(file);
            Log.Write("효과음 확인 기록 저장 실패: " + ex.Message);
            return false;
        }
    }

    /// <summary>효과음 기본 주소(끝 슬래시 붙임)</summary>
    public static string BaseUrl
    {
        get
        {
            string? over = Environment.GetEnvironmentVariable("CUEPLAYER_SFX_BASE");
            return string.IsNullOrEmpty(over)
                ? "https://drariria.example/cueplayer/sfx/"
                : over.TrimEnd('/', '\\') + "/";
        }
    }

    /// <summary>로컬 재료 폴더(BaseUrl이 file://이거나 디스크 경로일 때).</summary>
    private static string? LocalBase(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.IsFile) return u.LocalPath;
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? null : url;
    }

    // 라이브러리 파일(lib-NN.m4a)은 토큰 없이 받고, 나머지 .m4a에는 로그인 토큰을 실음.
    // 토큰은 신뢰하는 호스트에만 보냅니다.
    private static readonly HttpClient http = MakeClient();
    /// <summary>로그인 토큰을 내놓음(기본은 Announcer.CloudToken).</summary>
    public static Func<string?> TokenSource { get; set; } = () => Announcer.CloudToken;
    private static readonly Regex LibFile = new(@"^lib-[0-9]{2}\.m4a$",
        RegexOptions.Compiled);

    /// <summary>
    /// Every .m4a needs the token except names of the form lib-NN.m4a. Files of any other type,
    /// such as index.json, never do.
    /// </summary>
    public static bool NeedsAuth(string name) =>
        name.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) && !LibFile.IsMatch(name);

    private static bool AuthHost(Uri u) => Cloud.DrariRiaHttp.IsTrusted(u);

    private static async Task<Stream> Open(string name, string? query, string? bearer, CancellationToken token)
    {
        string url0 = BaseUrl;
        string? local = LocalBase(url0);
        // A local base skips the HTTP path entirely. That means no 401, no 429 and no redirects,
        // and a missing file surfaces as a plain IO exception.
        if (local != null) return File.OpenRead(Path.Combine(local, name));
        // The query is appended after escaping. Only the file name is escaped, so the caller must
        // pass the query already well formed.
        var url = new Uri(url0 + Uri.EscapeDataString(name) + query);
        // 라이브러리 파일은 무료라 로그인 토큰을 보내지 않음
        var auth = bearer != null && NeedsAuth(name) && AuthHost(url) ? bearer : null;
        // 리다이렉트가 처음 서버 밖이나 신뢰하지 않는 호스트로 향하면 토큰을 떼고 따라감(상대 Location도 해석)
        var first = url;
        // Follows at most five redirects by hand. On the sixth 3xx, or a 3xx with no Location, the
        // loop falls through and the status check below throws an HttpRequestException.
        for (int hop = 0; ; hop++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (auth != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth);
            var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token)
                .ConfigureAwait(false); // 다운로드는 UI 스레드로 돌아오지 않음
            int code = (int)res.StatusCode;
            if (code is >= 300 and < 400 && res.Headers.Location != null && hop < 5)
            {
                res.Dispose();
                // The old response is disposed before Location is read. This relies on the headers
                // object staying readable after Dispose. A relative Location is resolved against
                // the URL that was just requested, not against the first URL.
                url = res.Headers.Location.IsAbsoluteUri
                    ? res.Headers.Location : new Uri(url, res.Headers.Location);
                // Once the token is dropped it never comes back, even if a later hop returns to
                // the first server. It is dropped if the scheme, host or port differs from the
                // first request, or if the host is not trusted.
                if (auth != null && (Uri.Compare(url, first, UriComponents.SchemeAndServer,
                        UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0 || !AuthHost(url)))
                    auth = null;
                continue;
            }
            if (res.StatusCode == HttpStatusCode.Unauthorized)
            { res.Dispose(); throw new LoginRequiredException(); }
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
            { res.Dispose(); throw new RateLimitedException(); }
            if (res.StatusCode != HttpStatusCode.OK)
            { res.Dispose(); throw new HttpRequestException($"HTTP {(int)res.StatusCode}"); }
            return await res.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>리다이렉트를 직접 따라가는 공유 HttpClient. 연결은 5분마다 새로 만듭니다.</summary>
    private static HttpClient MakeClient()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AllowAutoRedirect = false,   // 리다이렉트마다 호스트를 검사(토큰 유출 방지)
        };
        // The timeout is turned off here, because each caller sets its own limit through a
        // cancellation token: 10 s for the list and 60 s per file.
        var c = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            "CuePlayer-Windows/" + typeof(SfxLibrary).Assembly.GetName().Version?.ToString(3));
        return c;
    }

    /// <summary>로그인 토큰이 있는지. 없으면 로그인이 필요한 파일은 받지 않습니다.</summary>
    public bool CanDownload => TokenSource() != null;

    /// <summary>로그인이 필요한 효과음이 401에 막혔는지.</summary>
    public bool NeedsLogin
    {
        get => needsLogin;
        private set => Set(ref needsLogin, value);
    }

    /// <summary>이 항목이 로그인에 막혀 있는지 — 로그인이 필요한 파일이면서 토큰이 없고
    /// 받아 둔 파일도 없을 때.</summary>
    public bool Blocked(SfxEntry e) => NeedsAuth(e.File) && !CanDownload && !IsDownloaded(e);

    /// <summary>계정이 바뀌면(로그인/로그아웃) 로그인 필요 표시와 최근 실패 기록을 지웁니다.</summary>
    public void AccountChanged()
    {
        NeedsLogin = false;
        failed.Clear();
        Raise(nameof(CanDownload));
        Raise(nameof(Entries)); // 버튼이 "받기"로 돌아오도록(목록은 다시 받지 않음)
    }

    /// <summary>%AppData%\CuePlayer\sfx — 받은 파일과 index.json이 있는 폴더. 읽을 때마다 폴더를 만듭니다.</summary>
    public static string Dir
    {
        get
        {
            string dir = Path.Combine(AppPaths.Roaming, "sfx");
            // Every read of Dir creates the folder, so the paths built from it can be written
            // without a separate existence check.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string IndexPath => Path.Combine(Dir, "index.json");
    private static string VerifiedPath => Path.Combine(Dir, "verified.json"); // 실제 파일 지문 확인본

    public IReadOnlyList<SfxEntry> Entries => entries;

    /// <summary>지금 보여 줄 목록이 있음(캐시 포함)</summary>
    public bool HasList => hasCache || entries.Count > 0;

    public string? Error { get => error; private set => Set(ref error, value); }

    public bool Refreshing => refreshing is { IsCompleted: false };

    /// <summary>목록을 마지막으로 받은 시각</summary>
    public DateTime? FetchedAt => fetchedAt;

    public SfxEntry? Entry(string id) => entries.FirstOrDefault(e => e.Id == id);

    /// <summary>목록의 파일 이름 규칙.</summary>
    private static readonly Regex SafeFile =
        new(@"^[a-z0-9][a-z0-9-]{0,63}\.m4a$", RegexOptions.Compiled);
    public static string LocalPath(SfxEntry e) => Path.Combine(Dir, e.File);
    /// <summary>목록에 있으면 그 항목의 파일, 없으면 &lt;id&gt;.m4a의 경로.</summary>
    public string LocalPath(string id) =>
        Path.Combine(Dir, (Entry(id)?.File ?? id + ".m4a"));

    /// <summary>받아 둔 파일이 목록의 크기·지문과 같고, verified.json에 남긴 크기·수정 시각과
    /// 지금 파일이 같을 때만 true.</summary>
    public bool IsDownloaded(SfxEntry e)
    {
        var path = LocalPath(e);
        Verified? file;
        lock (verifiedGate)
            verified.TryGetValue(e.File, out file);
        if (file == null || file.Sha256 != e.Sha256 || file.Bytes != e.Bytes) return false;
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length == file.Bytes
                && info.LastWriteTimeUtc.Ticks == file.Modified;
        }
        catch
        {
            return false;
        }
    }

    public bool IsDownloading(string id) =>
        downloads.TryGetValue(id, out var t) && !t.IsCompleted;

    public bool RecentlyFailed(string id) =>
        failed.TryGetValue(id, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(1);

    /// <summary>라이브러리 폴더 안의 파일이면 그 파일의 효과음 ID</summary>
    public string? IdForPath(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            if (!string.Equals(Path.GetDirectoryName(full)?.TrimEnd('\\'),
                Path.GetFullPath(Dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return null;
            string name = Path.GetFileName(full);
            return entries.FirstOrDefault(e =>
                string.Equals(e.File, name, StringComparison.OrdinalIgnoreCase))?.Id;
        }
        catch { return null; }
    }

    public void ReloadCache()
    {
        LoadCache();
        Raise(nameof(Entries));
    }

    private void LoadCache()
    {
        LoadVerified();
        try
        {
            if (!File.Exists(IndexPath)) return;
            var list = Parse(File.ReadAllText(IndexPath));
            if (list == null) return;
            entries = list;
            hasCache = true;
        }
        catch (Exception ex) { Log.Write("효과음 목록(저장본)을 못 읽음: " + ex.Message); }
    }

    /// <summary>index.json 파싱. 형식이 틀리면 null(저장본을 덮어쓰지 않도록)</summary>
    public static List<SfxEntry>? Parse(string text)
    {
        // Any structure other than an object holding a "sounds" array gives null. Invalid JSON
        // throws instead, and the callers catch that.
        if (JsonNode.Parse(text) is not JsonObject root || root["sounds"] is not JsonArray arr)
            return null;
        var list = new List<SfxEntry>();
        // id가 겹치면 처음 것만 씀
        var seen = new HashSet<string>();
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            string? id = (string?)o["id"], file = (string?)o["file"];
            // id/파일명은 경로·키로 쓰이니 엄격히 검사하고, 어긋난 항목은 건너뜀
            if (string.IsNullOrWhiteSpace(id) || id!.Length > 80
                || id.Any(char.IsControl) || file is null || !SafeFile.IsMatch(file) || !seen.Add(id))
                continue;
            // The hash must be exactly 64 hex characters after lowercasing. An entry with a
            // missing or short hash is skipped.
            string sha = ((string?)o["sha256"] ?? "").ToLowerInvariant();
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) continue;
            double? duration = o["duration"] is JsonValue dv && dv.TryGetValue<double>(out double d) ? d : null;
            long bytes = o["bytes"] is JsonValue bv && bv.TryGetValue<long>(out long b) ? b : 0;
            // 크기가 범위를 벗어난 항목은 목록에서 건너뜀
            if (bytes is <= 0 or > MaxFileBytes) continue;
            bool loop = o["loop"] is JsonValue lv && lv.TryGetValue<bool>(out bool lb) && lb;
            // Category and name fall back to "효과음" and the id. Duration may stay null, and loop
            // defaults to false.
            list.Add(new SfxEntry(id!, (string?)o["category"] ?? "효과음", (string?)o["name"] ?? id!, file,
                      duration, loop, bytes, sha));
        }
        return list;
    }

    /// <summary>목록을 받음(1시간 안이면 생략). force면 항상. 실패는 무시 — 캐시가 있으면 그대로</summary>
    public Task Refresh(bool force = false)
    {
        // 받는 중이면 그 작업을 돌려줌(1시간 제한보다 먼저 확인)
        if (refreshing is { IsCompleted: false } running)
            return running;
        // fetchedAt is set only on a successful fetch. After a failure the one-hour skip does not
        // apply, and the next call tries again.
        if (!force && fetchedAt is { } at && DateTime.UtcNow - at < TimeSpan.FromHours(1))
            return Task.CompletedTask;
        refreshing = RefreshNow();
        Raise(nameof(Refreshing));
        return refreshing;
    }

    private async Task RefreshNow()
    {
        List<SfxEntry>? fresh = null;
        string? text = null;
        try
        {
            // 스트리밍으로 받되 2MB까지만 읽음 — 본문 전체를 메모리에 올렸다가 잘라내지 않음.
            // 10초 안에 못 받으면 포기
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var src = await Open("index.json", null, null, cts.Token).ConfigureAwait(false);
            try
            {
                using var buf = new MemoryStream();
                var chunk = new byte[16384];
                int n;
                while ((n = await src.ReadAsync(chunk, cts.Token).ConfigureAwait(false)) > 0)
                {
                    // The check runs before writing the chunk, so the body is capped at 2,000,000
                    // bytes. One byte more throws, and the existing list is kept.
                    if (buf.Length + n > MaxIndexBytes) throw new InvalidDataException("목록이 너무 큼");
                    buf.Write(chunk, 0, n);
                }
                text = Encoding.UTF8.GetString(buf.ToArray());
                fresh = Parse(text);
            }
            finally { await src.DisposeAsync(); }
        }
        catch (Exception ex) { Log.Write("효과음 목록을 못 받음: " + ex.Message); }

        Post(() =>
        {
            // A parse that returns null, or any exception, leaves entries and index.json as they
            // were. The stored copy is overwritten only with text that parsed.
            if (fresh != null && text != null)
            {
                entries = fresh;
                fetchedAt = DateTime.UtcNow;
                hasCache = true;
                try { AtomicFile.WriteAllText(IndexPath, text); }
                catch (Exception ex) { Log.Write("효과음 목록 저장 실패: " + ex.Message); }
                if (Error == NoListMessage) Error = null; // 다운로드 실패 문구는 건드리지 않음
                Raise(nameof(Entries));
            }
            else if (!HasList) Error = NoListMessage;
            Raise(nameof(Refreshing));
        });
    }

    /// <summary>파일을 받아 크기와 SHA-256을 확인(같은 항목은 동시에 한 번만)</summary>
    /// <returns>받기(또는 이미 받아 둠) 됨.</returns>
    public Task<bool> Download(SfxEntry e)
    {
        if (IsDownloaded(e)) return Task.FromResult(true);
        // 로그인이 필요한 파일인데 토큰이 없으면 받지 않음
        if (NeedsAuth(e.File) && !CanDownload) return Task.FromResult(false);
        if (downloads.TryGetValue(e.Id, out Task<bool>? running) && !running.IsCompleted) return running;

        var t = DownloadNow(e);
        // Only the UI thread registers entries here, and finished tasks stay in the map until the
        // same id is downloaded again.
        downloads[e.Id] = t;
        Raise(nameof(Entries)); // 버튼이 "받는 중"으로 바뀌도록
        return t;
    }

    private async Task<bool> DownloadNow(SfxEntry e)
    {
        string target = LocalPath(e);
        string tmp = Path.Combine(Dir, $".{e.File}.{Guid.NewGuid():N}.part");
        string? problem = null;
        bool login = false;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // 지문 앞부분을 쿼리로 붙여 파일 내용이 바뀌면 캐시를 우회함
            var src = await Open(e.File, "?v=" + e.Sha256[..12], TokenSource(), cts.Token).ConfigureAwait(false);
            try
            {
                using var sha = SHA256.Create();
                long size = 0;
                var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                try
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        size += n;
                        // Stops reading once the running total exceeds the expected size. The
                        // oversized chunk is neither hashed nor written, so the size check below
                        // rejects the file. For example, with Bytes=1000, a 1200-byte body stops
                        // at size 1200.
                        if (size > e.Bytes || size > MaxFileBytes) break;
                        sha.TransformBlock(buf, 0, n, null, 0);
                        await file.WriteAsync(buf.AsMemory(0, n), cts.Token).ConfigureAwait(false);
                    }
                }
                finally { await file.DisposeAsync(); }
                sha.TransformFinalBlock([], 0, 0);
                string hash = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
                // The e.Bytes > 0 guard never skips the size check for parsed entries, because
                // Parse drops any entry whose bytes are 0 or less. The hash comparison works
                // because both sides are lowercase hex.
                if (e.Bytes > 0 && size != e.Bytes || hash != e.Sha256)
                    problem = BadFileMessage(e.Name);
                else
                {
                    // The temporary file sits in the same folder as the target, so this move
                    // replaces an existing file in a single step. The record is written after the
                    // move, because it captures the target's length and write time.
                    File.Move(tmp, target, true);
                    // A failed write of the record leaves the file on disk but unverified.
                    // IsDownloaded then stays false, and the next attempt downloads the file
                    // again.
                    if (!MarkVerified(e.File, e.Sha256, target)) problem = BadFileMessage(e.Name);
                }
            }
            finally { await src.DisposeAsync(); }
        }
        catch (RateLimitedException) { problem = RateLimitedMessage; Log.Write("효과음을 못 받음 " + e.File + ": 받기 속도 제한 (429)"); }
        catch (LoginRequiredException) { problem = LoginMessage; login = true; Log.Write("효과음을 못 받음 " + e.File + ": 로그인 필요 (401)"); }
        catch (Exception ex) { problem = OfflineMessage(e.Name); Log.Write("효과음을 못 받음 " + e.File + ": " + ex.Message); }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        // This compares against a freshly built message, so it matches only the bad-file path and
        // not an offline failure.
        if (problem == BadFileMessage(e.Name)) Log.Write("효과음 파일이 목록과 다름 " + e.File);

        bool ok = problem == null;
        if (login) Interlocked.Increment(ref loginFailures);
        // A failure is stamped off the UI thread, and RecentlyFailed keeps reporting it for one
        // minute.
        if (ok) { failed.TryRemove(e.Id, out _); } else failed[e.Id] = DateTime.UtcNow;
        Post(() =>
        {
            if (login)
            {
                // LoginRequired fires once per change from not-blocked to blocked. AccountChanged
                // resets the flag and lets it fire again.
                if (!NeedsLogin)
                {
                    NeedsLogin = true;
                    LoginRequired?.Invoke();
                }
            }
            else if (!ok) Error = problem;
            else if (Error != null && entries.All(x => !IsDownloading(x.Id) || x.Id == e.Id))
                Error = null;
            Raise(nameof(Entries));
        });
        return ok;
    }

    /// <summary>아직 없는 것을 3개씩 받음. 로그인 실패가 생기거나 한 묶음이 모두 실패하면 멈춤</summary>
    public async Task DownloadAll()
    {
        var missing = entries.Where(e => !IsDownloaded(e)).ToList();
        // Takes a snapshot of the login-failure count. Any 401 in an earlier batch changes the
        // count and stops the remaining batches.
        int level = Volatile.Read(ref loginFailures);
        foreach (var batch in missing.Chunk(3))
        {
            if (!CanDownload || Volatile.Read(ref loginFailures) != level) break;
            // Stops only when every download in a batch fails. A batch with a mix of success and
            // failure keeps the loop going.
            if ((await Task.WhenAll(batch.Select(Download))).All(ok => !ok)) break;
        }
    }

    public int MissingCount => entries.Count(e => !IsDownloaded(e));

    /// <summary>
    /// Without a captured SynchronizationContext, for example when the class is built off a UI
    /// thread, the callback runs inline on the calling thread.
    /// </summary>
    private void Post(Action a)
    {
        if (context == null) a();
        else context.Post(_ => a(), null);
    }
}
