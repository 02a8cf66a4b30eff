/*
 * Talks to one voice server through a single shared HttpClient and keeps the bearer token in
 * Windows Credential Manager. Every request URL is resolved against Base, which uses a settings
 * override only while AllowTestServer is set and IsTrusted accepts that URL. SendJson and Speak
 * turn non-success statuses into DrariRiaException. Download and GetBytes report failure by
 * returning false or null instead. TokenStore stores the token as a UTF-16 blob under the current
 * TargetName.
 */
using System.Text.Json.Nodes;

namespace CuePlayer.Core.Cloud;

/// <summary>큐톤 음성 API 오류 — Status≠0 이면 HTTP 응답</summary>
public sealed class DrariRiaException(string message, int status = 0, bool final = false) : Exception(message)
{
    /// <summary>
    /// The HTTP status the error came from; it stays 0 when the constructor is given none.
    /// </summary>
    public int Status { get; } = status;
    /// <summary>
    /// Speak sets this for 401, 402, 429 and 400, and for other statuses when the server sends
    /// X-TTS-Final: 1. SendJson always leaves it false.
    /// </summary>
    public bool Final { get; } = final;
}

/// <summary>Mac DrariRiaHTTP — HttpClient + 자동 리다이렉트 끔 + 앱 UA</summary>
public static class DrariRiaHttp
{
    // SocketsHttpHandler 공유: 연결 풀·TLS 세션 캐시를
    // 큐 항목 간에 재사용 (항목마다 TLS 핸드셰이크 방지)
    private static readonly HttpClient client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    })
    { Timeout = Timeout.InfiniteTimeSpan }; // 요청별 CTS로 시간 제한

    static DrariRiaHttp() =>
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "CuePlayer-Windows/" + typeof(DrariRiaHttp).Assembly.GetName().Version?.ToString(3));

    // DrariRiaBase: 내부 테스트 전용(settings.json 직접 편집) — 기본은 고정 공식 도메인.
    // 개발 판본 전용. 릴리스 판본은 항상 공식 서버, 설정이 있어도 무시.
    public static bool AllowTestServer { get; set; }
    public static Uri Base => AllowTestServer &&
        SettingsStore.Shared.Get<string?>("draririaBase") is { } raw &&
        Uri.TryCreate(raw, UriKind.Absolute, out var u) && IsTrusted(u)
        ? u : new Uri("https://tts-service.example");
    /// <summary>
    /// Only the scheme and host are checked, so any port or path on an accepted host passes.
    /// </summary>
    public static bool IsTrusted(Uri u) =>
        (u.Scheme == "https" && u.Host == "tts-service.example") ||
        (AllowTestServer && u.Scheme == "http" &&
            u.Host is "localhost" or "127.0.0.1");

    /// <summary>
    /// A path beginning with "/" replaces any path in Base and keeps only its scheme, host and
    /// port.
    /// </summary>
    public static Uri Url(string path) => new(Base, path);

    public static async Task<JsonObject> SendJson(HttpMethod method, string path,
        object? body, string? token, int timeoutSeconds = 20)
    {
        using var req = new HttpRequestMessage(method, Url(path));
        if (token != null) req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8,
            "application/json");
        // The timeout covers both sending the request and reading the whole body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var resp = await client.SendAsync(req, cts.Token);
        // The body is parsed before the status check. A body that is missing, not valid JSON or
        // not a JSON object becomes an empty object.
        var json = TryParse(await resp.Content.ReadAsStringAsync(cts.Token)) as JsonObject ?? new JsonObject();
        var status = (int)resp.StatusCode;
        // Any status outside 200–299 throws. 401 gets the account-disconnected message, and every
        // other failure reports the numeric status.
        if (status is < 200 or >= 300)
            throw new DrariRiaException(status == 401 ? "큐톤 계정 연결이 끊겼어요" : $"큐톤 서버 오류 {status}",
                status, false);
        return json;
    }

    /// <summary>큐톤 음성 생성 — 본문은 MP3, X-Balance. previous/next = 인접 멘트 이어읽기</summary>
    public static async Task<(byte[] Body, int? Balance)> Speak(string token, string text,
        string voice, double tempo, string style, string? previous, string? next,
        string? requestId = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url("/api/app/tts"));
        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = new Dictionary<string, object?> { ["text"] = text, ["voice"] = voice,
            ["tempo"] = tempo, ["style"] = style };
        // The optional fields are added only when non-null, so the JSON omits them entirely rather
        // than sending null.
        if (requestId != null) body["requestId"] = requestId; // 서버 중복 요청 감지
        if (previous != null) body["previous"] = previous;
        if (next != null) body["next"] = next;
        req.Content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        // The 45-second limit covers the request and the full read of the audio body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45)); // 항목당 합성 최대 45초
        using var resp = await client.SendAsync(req, cts.Token);
        var data = await resp.Content.ReadAsByteArrayAsync(cts.Token);
        int? balance = null;
        // The balance comes first from the X-Balance header. Only when that is absent or not an
        // integer is the body tried as JSON with a "balance" field.
        if (resp.Headers.TryGetValues("X-Balance", out var bh) &&
            int.TryParse(bh.FirstOrDefault(), out var b))
            balance = b;
        if (balance is null && TryParse(System.Text.Encoding.UTF8.GetString(data)) is JsonObject obj &&
            obj["balance"]?.GetValue<int>() is { } b2) balance = b2;
        // X-TTS-Final: 큐톤 서버의 최종 판단 — 그 밖의 오류 응답에 적용
        var final = resp.Headers.TryGetValues("X-TTS-Final", out var fv) && fv.Contains("1");
        // Only 200 returns the audio. Every other status throws, and 400 is always marked final.
        return (int)resp.StatusCode switch
        {
            200 => (data, balance),
            402 => throw new DrariRiaException("방송 음성 충전 잔액이 부족해요", 402, true),
            401 => throw new DrariRiaException("큐톤 계정 연결이 끊겼어요", 401, true),
            429 => throw new DrariRiaException("방송 음성 요청이 많아요. 잠시 뒤 다시", 429, true),
            var s => throw new DrariRiaException($"큐톤 음성 서버 오류 {s}", s, final || s == 400),
        };
    }

    /// <summary>앱 안내음 파일 다운로드 — 인증 헤더로 받아 원자적 저장(.part→이동)</summary>
    public static async Task<bool> Download(Uri url, string token, string dest,
        CancellationToken cancellation = default)
    {
        // 큐톤 파일 서버만 — 인증 토큰을 다른 호스트로 보내지 않음
        if (!IsTrusted(url) || url.Host != Base.Host) return false;
        // The host was checked above, so the token goes only to the same trusted host as Base.
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The linked source stops the transfer when the caller cancels or after three minutes,
        // whichever comes first.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        cts.CancelAfter(TimeSpan.FromMinutes(3));
        // ResponseHeadersRead streams the body to disk instead of buffering it. Network errors and
        // cancellation still propagate; only a non-200 status returns false.
        using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        if (resp.StatusCode != System.Net.HttpStatusCode.OK) return false;
        // Writing to dest + ".part" and then moving it means dest never holds a partial file. The
        // finally block removes the .part file when the copy or the move fails.
        var tmp = dest + ".part";
        try
        {
            await using (var fs = File.Create(tmp)) await resp.Content.CopyToAsync(fs, cts.Token);
            File.Move(tmp, dest, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
        return true;
    }

    /// <summary>
    /// Sends no token and accepts any URL. A timeout, network error or non-success status all yield
    /// null.
    /// </summary>
    public static async Task<byte[]?> GetBytes(Uri url)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await client.GetAsync(url, cts.Token);
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(cts.Token) : null;
        }
        catch { return null; }
    }

    /// <summary>run finished/aborted 같은 best-effort 호출</summary>
    public static void FireAndForget(HttpMethod method, string path, string? token) =>
        _ = Task.Run(async () => { try { await SendJson(method, path, null, token, 10); } catch { } });

    /// <summary>
    /// Returns null for empty or malformed text, so callers can test the result with a type
    /// pattern.
    /// </summary>
    private static JsonNode? TryParse(string text)
    {
        try { return JsonNode.Parse(text); } catch { return null; }
    }
}

/// <summary>Mac DrariRiaTokenStore — Windows 자격 증명 관리자 저장(CRED_PERSIST_LOCAL_MACHINE = DPAPI)</summary>
public static class TokenStore
{
    /// <summary>
    /// Read, Save and Delete all use the value current at call time, so changing it switches which
    /// credential is used.
    /// </summary>
    public static string TargetName { get; set; } = "kr.dalberix.cueplayer.drariria";
    private const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Mirrors the native CREDENTIAL layout field by field with Unicode strings, so the order of
    /// the fields must not change.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags, Type;
        public string? TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);
    [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);
    [System.Runtime.InteropServices.DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    public static string? Read()
    {
        // Returns null when no generic credential exists under TargetName.
        if (!CredRead(TargetName, CRED_TYPE_GENERIC, 0, out var ptr)) return null;
        try
        {
            var c = System.Runtime.InteropServices.Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // CredentialBlobSize counts bytes, so it is halved to get UTF-16 characters; a 10-byte
            // blob gives 5 characters.
            return c.CredentialBlobSize > 0
                ? System.Runtime.InteropServices.Marshal.PtrToStringUni(c.CredentialBlob, c.CredentialBlobSize / 2)
                : null;
        }
        finally { CredFree(ptr); }
    }

    /// <summary>
    /// An empty token writes a zero-length blob, which Read then returns as null.
    /// </summary>
    public static bool Save(string token)
    {
        // The UTF-16 bytes are copied into an unmanaged buffer for CredWrite, and that buffer is
        // freed once the call returns.
        var bytes = System.Text.Encoding.Unicode.GetBytes(token);
        var blob = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length);
        try
        {
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, blob, bytes.Length);
            var c = new CREDENTIAL { Type = CRED_TYPE_GENERIC, TargetName = TargetName, UserName = "app-token",
                CredentialBlob = blob, CredentialBlobSize = bytes.Length, Persist = CRED_PERSIST_LOCAL_MACHINE };
            return CredWrite(ref c, 0);
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// The result is ignored, so deleting a credential that does not exist does nothing.
    /// </summary>
    public static void Delete() => CredDelete(TargetName, CRED_TYPE_GENERIC, 0);
}
