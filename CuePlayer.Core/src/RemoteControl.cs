/*
 * Serves an HTTP remote-control API for the cue player, plus an entry point for commands that
 * arrive through the phone relay. The server hands each request to Receive, which posts it to the
 * captured synchronisation context. HandleAsync then applies its gates in a fixed order: the
 * enabled switch, browser headers, the Host header, the scope, and for Lan a per-peer failure
 * limit followed by either an HMAC signature or a bearer token. After that it parses the route,
 * returns a cached answer for a repeated request id, and calls Run. Run acts on the engine's
 * player, pads and announcer and usually answers with Status, which also advances Revision when
 * the stable part of the status changes. Each switch is saved through the settings store when it
 * changes, and Enabled, ReceiveFrom and Port also restart the listener.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CuePlayer.Core;

// Remote control over HTTP: a controller on this computer (or, with the Lan
// scope, another device on the network) reads the player's status and sends
// transport, pad and announcement commands. A phone reaches the same routes
// through the relay.
//
// Thread model: requests arrive on the server's threads, but every command
// runs on the UI thread (through the synchronisation context) and the answer
// waits for it.

public sealed class RemoteControl : Observable, IDisposable
{
    /// <summary>
    /// Reads every switch from settings, with off as the default. A stored scope other than the
    /// exact text lan means Local, and a stored port outside 1024–65535 falls back to DefaultPort.
    /// The constructor doesn't open the listener even when remoteEnabled is stored as true, so
    /// Restart has to be called for that. Subscribing to the three engine objects turns their
    /// property changes into StateMayHaveChanged, and Dispose removes the same handlers.
    /// </summary>
    public RemoteControl(CueEngine engine, RemoteHost host,
                         SynchronizationContext? context, SettingsStore settings, Func<DateTime>? now = null)
    {
        this.engine = engine;
        this.host = host;
        this.context = context;
        this.settings = settings;
        // Now is the clock behind signature windows, failure counting, request-id expiry and log
        // times, and a caller can pass its own.
        Now = now ?? (() => DateTime.Now);

        enabled = settings.Get<bool?>("remoteEnabled") ?? false;
        phoneAllowed = settings.Get<bool?>("remotePhoneAllowed") ?? false;
        announceAllowed = settings.Get<bool?>("remoteAnnounceAllowed") ?? false;
        scope = string.Equals(settings.Get<string>("remoteScope"), "lan", StringComparison.Ordinal)
            ? Scope.Lan : Scope.Local;
        // Only a stored int from 1024 to 65535 is kept, so a stored 80 or a missing value both
        // give 53100.
        port = settings.Get<int?>("remotePort") is { } p and >= 1024 and <= 65535 ? p : DefaultPort;
        // A missing stored token, or one of 8 characters or fewer, is replaced with a fresh one,
        // which is saved so it stays the same at the next start.
        token = settings.Get<string>("remoteToken") ?? "";
        if (token.Length <= 8) RegenerateToken();

        // These handlers only forward the notice; OnEngineChanged doesn't look at which property
        // changed.
        engine.Player.PropertyChanged += OnEngineChanged;
        engine.Pads.PropertyChanged += OnEngineChanged;
        engine.Announcer.PropertyChanged += OnEngineChanged;
    }

    /// <summary>
    /// Reported as apiVersion in every status answer.
    /// </summary>
    public const int ApiVersion = 1;
    public const int DefaultPort = 53100;
    public const string LoginRequiredMessage = "큐플레이어에서 valritia 로그인이 필요해요";

    readonly CueEngine engine;
    readonly RemoteHost host;
    readonly SynchronizationContext? context;
    readonly SettingsStore settings;
    RemoteHttpServer? server;
    // Answers to commands by request id, so a retried command isn't run twice.
    readonly Dictionary<string, (DateTime At, int Code, byte[] Body)> recent = new();
    /// <summary>
    /// Times of failed token checks, keyed by peer address text. A peer's list is trimmed to the
    /// last 60 seconds only when that peer sends another Lan request.
    /// </summary>
    readonly Dictionary<string, List<DateTime>> failures = new();
    /// <summary>
    /// JSON text of the stable part of the last status, compared to decide whether Revision moves.
    /// </summary>
    string? lastSnapshot;
    bool enabled;
    bool listening;
    bool phoneAllowed;
    bool announceAllowed;
    Scope scope;
    int port;
    string token;
    /// <summary>
    /// Text shown to the user when the listener couldn't be opened; Restart clears it first.
    /// </summary>
    string? problem;
    /// <summary>
    /// Newest first, at most 20 lines. Note replaces the list instead of changing it, so a list
    /// already handed out through Log is never modified.
    /// </summary>
    List<LogLine> log = new();
    DateTime? lastCommandAt;
    /// <summary>
    /// Nonces of accepted signed requests, with the time they were accepted. Entries at least twice
    /// the signature window old are dropped on each signed check.
    /// </summary>
    readonly Dictionary<string, DateTime> nonces = new();

    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// How far a signed request's time may be from this computer's clock, in either direction.
    /// </summary>
    public static readonly TimeSpan SignatureWindow = TimeSpan.FromMinutes(5);
    static readonly Regex Dotted = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Optional capabilities, listed in every status answer.
    /// </summary>
    public static readonly string[] Features = { "padSound", "padLoop", "goButton" };

    /// <summary>
    /// A new id each time the object is built, which lets a remote notice that it is talking to a
    /// new instance.
    /// </summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString("D");
    /// <summary>
    /// Starts at 0 and only Status increments it.
    /// </summary>
    public int Revision { get; private set; }
    public static string Label(Scope s) => s == Scope.Lan ? "같은 네트워크" : "이 컴퓨터만";

    // Addresses to listen on instead of the scope's own (loopback, or every
    // interface).
    public IReadOnlyList<IPAddress>? BindOverride { get; set; }
    public Func<DateTime> Now { get; set; }

    /// <summary>
    /// Carries no detail about what changed; listeners have to read the state themselves.
    /// </summary>
    public event Action? StateMayHaveChanged;
    void OnEngineChanged(object? sender, PropertyChangedEventArgs e) => StateMayHaveChanged?.Invoke();

    /// <summary>
    /// When Set reports no change the setter returns early, so assigning the same value neither
    /// saves nor restarts. A real change saves the value and restarts the listener.
    /// </summary>
    public bool Enabled
    {
        get => enabled;
        set
        {
            if (!Set(ref enabled, value)) return;
            settings.Set("remoteEnabled", value);
            Raise(nameof(AnyOn));
            Restart();
        }
    }

    /// <summary>
    /// Gates only HandleRelayAsync. The HTTP listener doesn't depend on it, so no restart is
    /// needed.
    /// </summary>
    public bool PhoneAllowed
    {
        get => phoneAllowed;
        set
        {
            if (!Set(ref phoneAllowed, value)) return;
            settings.Set("remotePhoneAllowed", value);
            Raise(nameof(AnyOn));
        }
    }

    /// <summary>
    /// Depends on both switches, which is why both setters raise it.
    /// </summary>
    public bool AnyOn => enabled || phoneAllowed;

    // Announcements are the one thing on this service that puts a voice in the
    // audience's ears, so they have their own switch instead of riding on
    // transport.
    public bool AnnounceAllowed
    {
        get => announceAllowed;
        set
        {
            // Read by Run for Announce and reported as enabled by AnnounceInfo; changing it
            // doesn't touch the listener.
            if (!Set(ref announceAllowed, value)) return;
            settings.Set("remoteAnnounceAllowed", value);
        }
    }

    /// <summary>
    /// Each setter saves its own value, and turning Enabled off also closes the listener through
    /// Restart.
    /// </summary>
    public void TurnAllOff()
    {
        Enabled = false;
        PhoneAllowed = false;
    }

    // Whose requests are taken. Lan binds the wildcard and every request must
    // carry the token: signed, or as a bearer header from this computer only.
    public Scope ReceiveFrom
    {
        get => scope;
        set
        {
            if (!Set(ref scope, value)) return;
            // Saved as lan or local, the two forms the constructor reads back.
            settings.Set("remoteScope", value == Scope.Lan ? "lan" : "local");
            Restart();
        }
    }

    // A fixed, memorable place to reach rather than one redrawn every start.
    public int Port
    {
        get => port;
        set
        {
            // There is no range check here. Restart reports an out-of-range port as Problem
            // instead of binding, and it lets 0 through, in which case BoundPort shows the port
            // the server reports.
            if (!Set(ref port, value)) return;
            settings.Set("remotePort", value);
            Restart();
        }
    }

    /// <summary>
    /// Used as the HMAC key and compared against bearer headers. After construction only
    /// RegenerateToken changes it.
    /// </summary>
    public string Token
    {
        get => token;
        private set => Set(ref token, value);
    }

    /// <summary>
    /// True only after the server was constructed without throwing.
    /// </summary>
    public bool Listening
    {
        get => listening;
        private set => Set(ref listening, value);
    }

    public string? Problem
    {
        get => problem;
        private set => Set(ref problem, value);
    }

    public IReadOnlyList<LogLine> Log => log;

    /// <summary>
    /// Set by Note for successful command lines only, so refused or failed commands leave it
    /// unchanged.
    /// </summary>
    public DateTime? LastCommandAt
    {
        get => lastCommandAt;
        private set => Set(ref lastCommandAt, value);
    }

    /// <summary>
    /// 0 while there is no server.
    /// </summary>
    public int BoundPort => server?.Port ?? 0;

    /// <summary>
    /// 24 random bytes encode to exactly 32 Base64 characters with no padding. Swapping + and / for
    /// - and _ leaves only URL-safe characters, and 32 characters passes the constructor's length
    /// check at the next start.
    /// </summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public void RegenerateToken()
    {
        Token = NewToken();
        settings.Set("remoteToken", token);
    }

    /// <summary>
    /// Always closes the old server and clears Listening and Problem first, so calling it while
    /// disabled just closes the listener.
    /// </summary>
    public void Restart()
    {
        server?.Dispose();
        server = null;
        Listening = false;
        Problem = null;
        if (!enabled) return;

        // Port 0 is let through. Any other value outside 1024–65535 becomes a Problem without an
        // attempt to bind.
        if (port != 0 && (port < 1024 || port > 65535))
        {
            Problem = "포트는 1024~65535 사이로 정해 주세요";
            return;
        }

        // Local binds both loopback addresses so that IPv4 and IPv6 clients on this computer can
        // connect. A BindOverride replaces either list.
        IReadOnlyList<IPAddress> addresses = BindOverride ?? (scope == Scope.Lan
            ? new[] { IPAddress.IPv6Any }
            : new[] { IPAddress.Loopback, IPAddress.IPv6Loopback });
        try
        {
            // Receive is the callback the server invokes for each request.
            server = new RemoteHttpServer(addresses, port, Receive);
            Listening = true;
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            Problem = $"포트 {port} 를 다른 프로그램이 쓰고 있어요. 다른 번호로 바꿔 주세요";
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AccessDenied)
        {
            Problem = $"포트 {port} 를 윈도우가 막아 두었어요. 다른 번호로 바꿔 주세요";
        }
        catch (Exception exception)
        {
            Problem = "원격 조작을 열지 못했어요: " + exception.Message;
        }
        // The failure is also written to the app log, after Problem has been set for the UI.
        if (Problem is { } failure)
            CuePlayer.Core.Log.Write("원격 조작: " + failure);
    }

    /// <summary>
    /// Removes the same three handlers the constructor added, then closes the server. Listening
    /// keeps its last value.
    /// </summary>
    public void Dispose()
    {
        engine.Player.PropertyChanged -= OnEngineChanged;
        engine.Pads.PropertyChanged -= OnEngineChanged;
        engine.Announcer.PropertyChanged -= OnEngineChanged;
        server?.Dispose();
        server = null;
    }

    /// <summary>
    /// With no context, the request is handled directly on the server's thread. Otherwise the whole
    /// handler runs on the context, and the server thread gets a task that completes when the
    /// handler finishes. RunContinuationsAsynchronously keeps the server's own continuation from
    /// running inline on the context's thread, and an exception becomes a 500 answer instead of a
    /// faulted task.
    /// </summary>
    Task<(int, byte[])> Receive(RemoteHttpRequest req, string peer)
    {
        if (context is null) return HandleAsync(req, peer);

        var done = new TaskCompletionSource<(int, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The async lambda starts on the context, and its awaits resume there because it is the
        // current context while the lambda runs.
        context.Post(async _ =>
        {
            try
            {
                done.TrySetResult(await HandleAsync(req, peer));
            }
            catch (Exception exception)
            {
                CuePlayer.Core.Log.Write($"원격 조작 오류: {exception}");
                done.TrySetResult((500, ErrorBody("error", "앱 안에서 오류가 났어요")));
            }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// Collects IPv4 addresses of adapters that are up, in adapter order. It skips loopback
    /// adapters, link-local 169.254.x.x addresses and duplicates. If an exception occurs, the
    /// addresses gathered before it are still returned.
    /// </summary>
    public static List<string> LocalAddresses()
    {
        var addresses = new List<string>();
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string text = unicast.Address.ToString();
                    if (!text.StartsWith("169.254.", StringComparison.Ordinal) && !addresses.Contains(text))
                        addresses.Add(text);
                }
            }
        }
        catch
        {
            // An unreadable adapter list only means there is nothing to show.
        }
        return addresses;
    }

    /// <summary>
    /// Produces {"ok":false,"error":code,"message":message}, the shape of every error answer.
    /// </summary>
    public static byte[] ErrorBody(string code, string message) =>
        JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["ok"] = false,
            ["error"] = code,
            ["message"] = message,
        }, Json);

    /// <summary>
    /// Matches only these three exact text forms, so any other 127.x address or a differently
    /// written loopback form counts as remote.
    /// </summary>
    public static bool IsLoopback(string peer) =>
        peer is "127.0.0.1" or "::1" or "::ffff:127.0.0.1";

    /// <summary>
    /// The signed message joins, with newlines, the text v1, the upper-cased method, the target,
    /// the time text, the nonce and the lowercase hex SHA-256 of the body. The HMAC-SHA256 key is
    /// the token's UTF-8 bytes, and the result is v1= followed by 64 lowercase hex characters. An
    /// empty body still contributes the hash of zero bytes.
    /// </summary>
    public static string Signature(string token, string method, string target, string time, string nonce, byte[] body)
    {
        string bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
        string message = $"v1\n{method.ToUpperInvariant()}\n{target}\n{time}\n{nonce}\n{bodyHash}";
        return "v1=" + Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(message)));
    }

    /// <summary>
    /// Malformed headers and a wrong signature give Bad, and a time outside the window gives Clock
    /// before any HMAC is computed. A nonce is recorded only after the signature matches, so
    /// requests with bad signatures never take space in the nonce table.
    /// </summary>
    SignatureCheck CheckSignature(RemoteHttpRequest req, DateTime now)
    {
        // The time must be whole Unix seconds, and its exact header text is what gets signed. The
        // nonce must be 16 to 64 characters, each an ASCII letter, a digit, - or _.
        if (req.Header("x-cue-time") is not { } time || !long.TryParse(time, out long seconds)
            || req.Header("x-cue-nonce") is not { Length: >= 16 and <= 64 } nonce
            || !nonce.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            || req.Header("x-cue-signature") is not { } signature)
            return SignatureCheck.Bad;

        // Example: with now at 1000000 seconds and a header time of 999650, the gap is 350
        // seconds, which is over the 300 allowed, so the result is Clock.
        if (Math.Abs(new DateTimeOffset(now).ToUnixTimeSeconds() - seconds) > SignatureWindow.TotalSeconds)
            return SignatureCheck.Clock;

        string expected = Signature(token, req.Method, req.Path, time, nonce, req.Body);
        // The fixed-time comparison takes the same time however many leading characters match, and
        // inputs of different lengths just fail.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(signature), Encoding.UTF8.GetBytes(expected)))
            return SignatureCheck.Bad;

        // A replay carries the same signed time, which must be within 5 minutes of the clock both
        // when first used and when replayed. A replay can therefore only arrive within 10 minutes
        // of first use, and pruning at twice the window keeps the nonce at least that long.
        foreach (var old in nonces.Where(kv => now - kv.Value >= SignatureWindow * 2)
                                  .Select(kv => kv.Key).ToList())
            nonces.Remove(old);
        // Once 4096 nonces are held, every further signed request is refused as Replayed until
        // older entries age out.
        if (nonces.ContainsKey(nonce) || nonces.Count >= 4096)
            return SignatureCheck.Replayed;
        nonces[nonce] = now;
        return SignatureCheck.Ok;
    }

    // Only IP literals and localhost: a name could be rebound to this
    // computer by someone else's DNS.
    public static bool HostAllowed(string? host)
    {
        // Accepts an empty rest, or a colon followed by at least one ASCII digit. The size of the
        // number isn't checked.
        static bool PortOk(string rest) =>
            rest.Length == 0 || rest[0] == ':' && rest.Length > 1 && rest.Skip(1).All(char.IsAsciiDigit);

        if (string.IsNullOrEmpty(host)) return false;
        string lower = host.ToLowerInvariant();
        // The bracketed form must hold a parseable IPv6 address, such as [::1]:53100.
        if (lower.StartsWith('['))
        {
            int close = lower.IndexOf(']');
            return close > 1
                && IPAddress.TryParse(lower.Substring(1, close - 1), out var v6)
                && v6.AddressFamily == AddressFamily.InterNetworkV6
                && PortOk(lower.Substring(close + 1));
        }
        // Unbracketed text is split at the first colon. A bare IPv6 address such as ::1 leaves an
        // empty name and a rest of ::1, which fails PortOk.
        int colon = lower.IndexOf(':');
        string name = colon < 0 ? lower : lower.Substring(0, colon);
        if (colon >= 0 && !PortOk(lower.Substring(colon))) return false;
        return name == "localhost" || Dotted.IsMatch(name) && IPAddress.TryParse(name, out _);
    }

    /// <summary>
    /// Synchronous form for callers that can't await. It passes false so that it never waits for
    /// the sound list to be fetched.
    /// </summary>
    public (int, byte[]) Handle(RemoteHttpRequest req, string peer) =>
        HandleAsync(req, peer, false).GetAwaiter().GetResult();

    /// <summary>
    /// Each check returns at the first failure: the enabled switch (503), browser-marked headers,
    /// the Host header, the Local-scope peer check, then Lan authentication. Only after all of them
    /// is the body parsed and the route run.
    /// </summary>
    public async Task<(int, byte[])> HandleAsync(RemoteHttpRequest req, string peer, bool waitForList = true)
    {
        if (!enabled)
            return (503, ErrorBody("disabled", "원격 조작이 꺼져 있어요"));
        // Browsers add these headers to their fetches, so their presence alone is grounds for
        // refusal.
        if (req.Header("origin") is not null || req.Header("sec-fetch-site") is not null)
            return Reject(peer, req, 403, "browser", "웹 브라우저 요청은 받지 않아요");
        if (!HostAllowed(req.Header("host")))
            return Reject(peer, req, 403, "bad_host", "주소는 IP 로 보내 주세요");
        if (scope == Scope.Local && !IsLoopback(peer))
            return Reject(peer, req, 403, "local_only", "이 컴퓨터에서만 받도록 되어 있어요");

        if (scope == Scope.Lan)
        {
            // This peer's failures older than 60 seconds are dropped before counting. Ten or more
            // within the minute get a 429 without the credentials being looked at, and that answer
            // isn't logged.
            var now = Now();
            var peerFailures = (failures.GetValueOrDefault(peer) ?? new List<DateTime>())
                .Where(d => (now - d).TotalSeconds < 60).ToList();
            failures[peer] = peerFailures;
            if (peerFailures.Count >= 10)
                return (429, ErrorBody("too_many", "토큰이 여러 번 틀려서 1분 동안 막았어요"));

            // A signature header selects signed checking, and without one a bearer token is
            // checked. An Ok signature matches no case and falls through to the body.
            if (req.Header("x-cue-signature") is not null)
            {
                switch (CheckSignature(req, now))
                {
                    case SignatureCheck.Replayed:
                        return Reject(peer, req, 401, "replayed", "이미 쓴 요청이에요");
                    case SignatureCheck.Clock:
                        return Reject(peer, req, 401, "clock", "기기 시계가 5분 넘게 달라요");
                    // Only a wrong signature counts toward the limit; replays and clock errors
                    // don't.
                    case SignatureCheck.Bad:
                        peerFailures.Add(now);
                        return Reject(peer, req, 401, "unauthorized", "토큰이 없거나 틀려요");
                }
            }
            else
            {
                // The token is compared before the peer address is checked. A correct token from
                // another device therefore gets sign_required, while a wrong token counts as a
                // failure whichever device sent it.
                string authorization = req.Header("authorization") ?? "";
                if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                    || !CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(authorization.Substring(7)), Encoding.UTF8.GetBytes(token)))
                {
                    peerFailures.Add(now);
                    return Reject(peer, req, 401, "unauthorized", "토큰이 없거나 틀려요");
                }
                if (!IsLoopback(peer))
                    return Reject(peer, req, 401, "sign_required",
                        "다른 기기에선 토큰을 그대로 보내지 않아요 · Companion 모듈을 0.1.3 이상으로 업데이트해 주세요");
            }
        }

        // An empty body leaves body null. A non-empty body must parse to a JSON object, so an
        // array or a number is refused just like invalid JSON.
        JsonObject? body = null;
        if (req.Body.Length != 0)
        {
            try
            {
                body = JsonNode.Parse(req.Body) as JsonObject;
            }
            catch
            {
                // Not JSON: answered just below.
            }
            if (body is null)
                return (400, ErrorBody("bad_request", "본문은 JSON 객체여야 해요"));
        }

        // Route errors are answered directly and aren't written to the log.
        var (route, error, message) = RemoteRoute.Parse(req.Method, req.Path, body);
        switch (error)
        {
            case RemoteRoute.ParseError.NotFound:
                return (404, ErrorBody("not_found", "없는 주소예요"));
            case RemoteRoute.ParseError.MethodNotAllowed:
                return (405, ErrorBody("method_not_allowed", "메서드가 달라요 (읽기 GET · 조작 POST · 켜고 끄기 PUT)"));
            case RemoteRoute.ParseError.BadRequest:
                return (400, ErrorBody("bad_request", message ?? ""));
        }

        // A string requestId in the body takes precedence. A missing or non-string one falls back
        // to the X-Request-Id header.
        string? requestId = body?["requestId"] is JsonValue idValue && idValue.GetValueKind() == JsonValueKind.String
            ? idValue.GetValue<string>() : null;
        requestId ??= req.Header("x-request-id");

        // Entries 30 seconds old or more are dropped first, so a retry is answered from the cache
        // only within 30 seconds of the first answer.
        var at = Now();
        foreach (var stale in recent.Where(r => (at - r.Value.At).TotalSeconds >= 30)
                                    .Select(r => r.Key).ToList())
            recent.Remove(stale);
        // A cached answer is returned unchanged and isn't logged again, and the command doesn't
        // run a second time.
        if (requestId is not null && recent.TryGetValue(requestId, out var earlier))
            return (earlier.Code, earlier.Body);

        if (waitForList) await WaitForSoundList(route);
        var (code, response) = Run(route);
        // Reads aren't logged. A command that didn't return 200 is logged with a trailing mark and
        // doesn't update LastCommandAt.
        if (!route.IsRead)
            Note(peer, Describe(route) + (code == 200 ? "" : " ✕"), code == 200);
        // Only commands are stored, so reads always run fresh.
        if (requestId is not null && !route.IsRead)
            recent[requestId] = (at, code, response);
        return (code, response);
    }

    /// <summary>
    /// Synchronous form of the relay path, which skips the sound-list wait.
    /// </summary>
    public (int, byte[]) HandleRelay(string method, string path, JsonObject? body, string requestId, string peer) =>
        HandleRelayAsync(method, path, body, requestId, peer, false).GetAwaiter().GetResult();

    /// <summary>
    /// The relay path skips the enabled switch and the host, scope and token checks, and depends
    /// only on PhoneAllowed. Its requestId is required, so every relayed command is deduplicated.
    /// It shares the recent cache with HandleAsync, so the same id sent through both paths runs
    /// once within 30 seconds.
    /// </summary>
    public async Task<(int, byte[])> HandleRelayAsync(string method, string path, JsonObject? body,
                                                       string requestId, string peer, bool waitForList = true)
    {
        if (!phoneAllowed)
            return (403, ErrorBody("not_allowed", "큐플레이어에서 휴대폰 리모컨이 꺼져 있어요"));

        var (route, error, message) = RemoteRoute.Parse(method, path, body);
        switch (error)
        {
            case RemoteRoute.ParseError.NotFound:
                return (404, ErrorBody("not_found", "없는 주소예요"));
            case RemoteRoute.ParseError.MethodNotAllowed:
                return (405, ErrorBody("method_not_allowed", "메서드가 달라요"));
            case RemoteRoute.ParseError.BadRequest:
                return (400, ErrorBody("bad_request", message ?? ""));
        }

        var at = Now();
        foreach (var stale in recent.Where(r => (at - r.Value.At).TotalSeconds >= 30)
                                    .Select(r => r.Key).ToList())
            recent.Remove(stale);
        if (recent.TryGetValue(requestId, out var earlier))
            return (earlier.Code, earlier.Body);

        if (waitForList) await WaitForSoundList(route);
        var (code, response) = Run(route);
        if (!route.IsRead)
        {
            Note(peer, Describe(route) + (code == 200 ? "" : " ✕"), code == 200);
            recent[requestId] = (at, code, response);
        }
        return (code, response);
    }

    // A pad sound the drawer hasn't listed yet: give the first fetch of the
    // list a moment before the command looks it up.
    async Task WaitForSoundList(RemoteRoute route)
    {
        var pads = engine.Pads;
        // Waits only for a pad-sound command whose id doesn't start with lib-, that isn't found in
        // the drawer, and whose sound list has never been fetched. Every other route returns at
        // once.
        if (route.Kind != RemoteRouteKind.PadSound || route.SoundId is not { } soundId
            || soundId.StartsWith("lib-", StringComparison.Ordinal)
            || pads.DrawerSound(soundId) is not null
            || pads.Sfx.FetchedAt.HasValue)
            return;
        // The refresh gets up to 12 seconds. After a timeout Run still goes ahead and answers
        // not_found if the sound is still missing.
        await Task.WhenAny(pads.Sfx.Refresh(true), Task.Delay(TimeSpan.FromSeconds(12)));
        // Yielding queues the rest of the handler after work already posted to the current
        // context.
        await Task.Yield();
    }

    (int, byte[]) Reject(string peer, RemoteHttpRequest req, int code, string error, string message)
    {
        // The logged path drops its query string, so GET /status?x=1 is logged as /status.
        Note(peer, $"거절 {req.Method} {req.Path.Split('?')[0]} — {message}", false);
        return (code, ErrorBody(error, message));
    }

    void Note(string peer, string text, bool ok)
    {
        // Builds a new list and swaps it in, so a list handed out through Log is never changed
        // afterwards.
        var lines = log.ToList();
        lines.Insert(0, new LogLine(Now(), IsLoopback(peer) ? "이 컴퓨터" : peer, text, ok));
        // Keeps the 20 newest lines, since new lines are inserted at the front.
        if (lines.Count > 20) lines.RemoveRange(20, lines.Count - 20);
        log = lines;
        Raise(nameof(Log));
        if (ok) LastCommandAt = Now();
    }

    /// <summary>
    /// Short log text per command; reads and any kind without its own text get one generic line.
    /// For Seek and Skip the value is truncated toward zero, and Skip gets a + only when positive,
    /// so 10.9 shows as +10 and -5 as -5.
    /// </summary>
    static string Describe(RemoteRoute r) => r.Kind switch
    {
        RemoteRouteKind.Go => r.TrackId is null ? "재생 (고른 곡)" : "재생 (곡 지정)",
        RemoteRouteKind.Pause => "일시정지",
        RemoteRouteKind.Resume => "이어서 재생",
        RemoteRouteKind.Stop => "즉시 정지",
        RemoteRouteKind.Restart => "처음부터",
        RemoteRouteKind.Fadeout => "페이드 정지",
        RemoteRouteKind.GoButton => "GO 단추",
        RemoteRouteKind.GoButtonHold => "GO 길게",
        RemoteRouteKind.Next => "다음 곡",
        RemoteRouteKind.Previous => "이전 곡",
        RemoteRouteKind.Seek => $"위치 {(int)r.Value}초",
        RemoteRouteKind.Skip => $"{(r.Value > 0 ? "+" : "")}{(int)r.Value}초",
        RemoteRouteKind.Background => r.Enabled ? "보이스오버 켬" : "보이스오버 끔",
        RemoteRouteKind.StopAfter => r.Enabled ? "끝나면 멈춤 켬" : "끝나면 멈춤 끔",
        RemoteRouteKind.RepeatOne => r.Enabled ? "한 곡 반복 켬" : "한 곡 반복 끔",
        RemoteRouteKind.PadTrigger => $"효과음 {r.Slot}",
        RemoteRouteKind.PadStop => $"효과음 {r.Slot} 멈춤",
        RemoteRouteKind.PadsStop => "효과음 전부 멈춤",
        RemoteRouteKind.PadPageNext => "효과음 다음 뱅크",
        RemoteRouteKind.PadPagePrevious => "효과음 앞 뱅크",
        RemoteRouteKind.PadPage => $"효과음 뱅크 {(int)r.Value}",
        RemoteRouteKind.PadSound => "효과음 칸에 넣기",
        RemoteRouteKind.Announce => "방송: " + Head(r.Text ?? "", 20),
        RemoteRouteKind.AnnounceStop => "방송 멈춤",
        _ => "읽기",
    };

    /// <summary>
    /// Executes one parsed route against the engine and returns an HTTP code with a JSON body. A
    /// successful command falls through to the end and answers with the full status, while reads of
    /// lists, announcement data or composed text return their own shapes. Failures use 404 for
    /// unknown targets, 409 for a state that doesn't allow the command, 400 for bad input and 403
    /// for a switch or login refusal.
    /// </summary>
    public (int, byte[]) Run(RemoteRoute route)
    {
        var lib = engine.Library;
        var player = engine.Player;
        var pads = engine.Pads;

        switch (route.Kind)
        {
            case RemoteRouteKind.Status:
                return Ok();

            case RemoteRouteKind.Playlists:
            {
                var playlists = new JsonArray(lib.Playlists.Select(p => new JsonObject
                {
                    ["id"] = RemoteRoute.PlaylistID(p),
                    ["name"] = p.Name,
                    ["trackCount"] = p.Tracks.Count,
                    ["user"] = true,
                }).ToArray<JsonNode>());
                return Encode(new JsonObject { ["ok"] = true, ["playlists"] = playlists });
            }

            case RemoteRouteKind.Playlist:
            {
                var playlist = lib.Playlists.FirstOrDefault(p => RemoteRoute.PlaylistID(p) == route.PlaylistId);
                if (playlist is null)
                    return Fail(404, "not_found", "그런 목록이 없어요");

                JsonNode TrackNode(Track t)
                {
                    var node = new JsonObject
                    {
                        ["id"] = RemoteRoute.TrackID(t),
                        ["title"] = t.Title,
                        ["missing"] = t.Missing,
                    };
                    // duration is included only when the library knows it, rounded to tenths.
                    if (lib.Duration(t.Path) is { } duration)
                        node["duration"] = Round(duration);
                    return node;
                }

                var tracks = new JsonArray(playlist.Tracks.Select(TrackNode).ToArray());
                return Encode(new JsonObject
                {
                    ["ok"] = true,
                    ["playlist"] = new JsonObject
                    {
                        ["id"] = route.PlaylistId,
                        ["name"] = playlist.Name,
                        ["tracks"] = tracks,
                    },
                });
            }

            case RemoteRouteKind.Go:
            {
                string? trackId = route.TrackId;
                // With a trackId the track is looked up in the playlists. Without one, a cued
                // track toggles play and pause; failing that the host's selection plays; with
                // neither the answer is 409.
                if (trackId is not null)
                {
                    // The queue's own list first, then the one on screen, so a
                    // track that sits in several lists plays where it's expected.
                    string? queueId = player.QueueListID;
                    string? shown = host.ShownPlaylist();
                    // Candidates are limited to the requested list when one is given, then ranked
                    // queue list first, shown list second and all others after; the first list
                    // containing the track wins. OrderBy is stable, so lists of equal rank keep
                    // the library's order.
                    var list = lib.Playlists
                        .Where(p => route.PlaylistId is null || RemoteRoute.PlaylistID(p) == route.PlaylistId)
                        .OrderBy(p => p.Id == queueId ? 0 : p.Id == shown ? 1 : 2)
                        .ToList()
                        .FirstOrDefault(p => p.Tracks.Any(t => RemoteRoute.TrackID(t) == trackId));
                    if (list is null)
                        return Fail(404, "not_found", "그런 곡이 없어요");
                    // Missing tracks are removed before indexing, so the index passed to Play
                    // counts only playable tracks. With A, B (missing) and C, asking for C gives
                    // index 1.
                    var playable = list.Tracks.Where(t => !t.Missing).ToList();
                    int index = playable.FindIndex(t => RemoteRoute.TrackID(t) == trackId);
                    // The requested track exists in the list but its own file is missing.
                    if (index < 0)
                        return Fail(409, "missing_file", "곡 파일을 찾지 못했어요");
                    player.Play(playable, index, list.Id);
                }
                else if (player.Cued is not null)
                    player.TogglePlayPause();
                else if (host.HasSelection())
                    host.PlaySelected();
                else
                    return Fail(409, "no_track", "고른 곡이 없어요 (trackId 를 주거나 앱에서 곡을 골라 주세요)");
                break;
            }

            case RemoteRouteKind.Pause:
                // Only a playing player is toggled, so a repeated pause never resumes playback.
                if (player.IsPlaying) player.TogglePlayPause();
                break;

            case RemoteRouteKind.Resume:
                // Resume needs either a current or a cued track, and toggles only when not already
                // playing.
                if (player.Current is null && player.Cued is null)
                    return Fail(409, "no_track", "이어서 틀 곡이 없어요");
                if (!player.IsPlaying) player.TogglePlayPause();
                break;

            case RemoteRouteKind.Stop:
                // With nothing current the answer is still 200 with the status, so a repeated stop
                // succeeds.
                if (player.Current is null) return Ok();
                player.StopAndEnd();
                break;

            case RemoteRouteKind.Restart:
                if (player.Current is null)
                    return Fail(409, "no_track", "지금 곡이 없어요");
                player.RestartCurrent();
                break;

            case RemoteRouteKind.GoButton:
                host.GoPress();
                break;

            case RemoteRouteKind.GoButtonHold:
                host.GoHold();
                break;

            case RemoteRouteKind.Fadeout:
                // Fades only a playing track that isn't already fading.
                if (player.IsPlaying && !player.IsFadingOut) player.FadeOut();
                break;

            case RemoteRouteKind.Next:
                player.Next();
                break;

            case RemoteRouteKind.Previous:
                player.Previous();
                break;

            case RemoteRouteKind.Seek:
                if (player.Current is null)
                    return Fail(409, "no_track", "지금 곡이 없어요");
                // The target is capped at half a second before the play end, or at 0 when the end
                // is under 0.5. With an end of 180, a request for 500 seeks to 179.5.
                player.Seek(Math.Min(route.Value, Math.Max(player.PlayEnd - 0.5, 0)));
                break;

            case RemoteRouteKind.Skip:
                if (player.Current is null)
                    return Fail(409, "no_track", "지금 곡이 없어요");
                player.Skip(route.Value);
                break;

            case RemoteRouteKind.Background:
                // Toggles only when the current state differs, which turns the toggle into setting
                // an absolute value.
                if (player.VoiceoverActive != route.Enabled) player.ToggleBackground();
                break;

            case RemoteRouteKind.StopAfter:
            {
                var current = player.Current;
                if (current is null)
                    return Fail(409, "no_track", "지금 곡이 없어요");
                // Same absolute-value pattern for the current track's stop-after mark.
                if (player.StopsAfter(current) != route.Enabled)
                    player.ToggleStopAfter([current.Path]);
                break;
            }

            case RemoteRouteKind.RepeatOne:
                if (route.Enabled && player.Mode != PlayMode.RepeatOne)
                    player.Mode = PlayMode.RepeatOne;
                // Turning repeat off restores the mode the player recorded before repeat was
                // switched on.
                if (!route.Enabled && player.Mode == PlayMode.RepeatOne)
                    player.Mode = player.ModeBeforeRepeat;
                break;

            case RemoteRouteKind.PadTrigger:
            {
                // Slot numbers are 1-based here. A number above the count is refused before
                // Slots[Slot - 1] is read, and a slot with no path is reported as empty.
                if (route.Slot > pads.Slots.Count || pads.Slots[route.Slot - 1].Path is not { } padPath)
                    return Fail(404, "not_found", $"{route.Slot}번 효과음 칸이 비어 있어요");
                // The file check is skipped while the pad is already playing, so a playing pad can
                // be triggered even if its file is gone.
                if (!pads.Playing.Contains(pads.Slots[route.Slot - 1].Id) && !File.Exists(padPath))
                    return Fail(409, "missing_file", $"{route.Slot}번 효과음 파일을 찾지 못했어요");
                pads.TriggerAt(route.Slot);
                break;
            }

            case RemoteRouteKind.PadStop:
                if (route.Slot > pads.Slots.Count)
                    return Fail(404, "not_found", $"{route.Slot}번 효과음 칸이 없어요");
                pads.StopFromRemote(route.Slot);
                break;

            case RemoteRouteKind.PadsStop:
                pads.StopAll();
                break;

            case RemoteRouteKind.PadPageNext:
                pads.NextPage();
                break;

            case RemoteRouteKind.PadPagePrevious:
                pads.PreviousPage();
                break;

            case RemoteRouteKind.PadPage:
                // Bank numbers are 1-based in the request and 0-based for GoPage, so 2 selects
                // index 1. A fractional value such as 2.7 passes the range check and is truncated
                // to 2.
                if (route.Value < 1 || route.Value > pads.Pages.Count)
                    return Fail(404, "not_found", $"{(int)route.Value}번 뱅크가 없어요");
                pads.GoPage((int)route.Value - 1);
                break;

            case RemoteRouteKind.PadSound:
            {
                // Same 1-based slot number as PadTrigger.
                if (route.Slot > pads.Slots.Count)
                    return Fail(400, "bad_request", $"칸 번호는 1~{pads.Slots.Count}이에요");
                var sound = pads.DrawerSound(route.SoundId ?? "");
                if (sound is null)
                    return Fail(404, "not_found", "서랍에 없는 효과음이에요");
                // A sound that needs login is refused before the lock is checked, so a locked desk
                // still reports login_required for such a sound.
                if (pads.IsBlocked(sound))
                    return Fail(403, "login_required", LoginRequiredMessage);
                if (pads.IsLocked())
                    return Fail(409, "locked", "잠금 중에는 칸을 바꿀 수 없어요");

                int slotId = pads.Slots[route.Slot - 1].Id;
                // Readiness is read before Assign. A sound that wasn't ready answers pending with
                // the status right away, while the download continues.
                bool ready = pads.IsReady(sound);
                pads.Assign(slotId, sound);
                if (!ready)
                {
                    // The slot shows the sound at once; a failed download is
                    // reported on the desk, not to the remote that already left.
                    pads.EnsureReady(sound).ContinueWith(t =>
                    {
                        if (t.Status == TaskStatus.RanToCompletion && t.Result) return;
                        // The login message is chosen when login is needed or downloading isn't
                        // possible. Otherwise the library's error is shown, or an offline message
                        // for the sound.
                        bool login = pads.Sfx.NeedsLogin || !pads.Sfx.CanDownload;

                        void ShowProblem() => engine.Output.ShowProblem(login
                            ? LoginRequiredMessage
                            : pads.Sfx.Error ?? SfxLibrary.OfflineMessage(sound.Name));

                        if (context is null) ShowProblem();
                        else context.Post(_ => ShowProblem(), null);
                    }, TaskScheduler.Default);
                    return Encode(new JsonObject { ["ok"] = true, ["pending"] = true, ["status"] = Status() });
                }
                break;
            }

            case RemoteRouteKind.AnnounceInfo:
                return Encode(new JsonObject { ["ok"] = true, ["announce"] = AnnounceInfo() });

            case RemoteRouteKind.Announce:
            {
                // Refusals come in this order: the remote switch, the voice id, the chime id (none
                // is always accepted), readable text, a linked account, and a generation already
                // in progress.
                if (!announceAllowed)
                    return Fail(403, "announce_not_allowed", "CuePlayer 설정 → 원격 조작에서 '원격으로 방송 허용'이 꺼져 있어요");
                var announcer = engine.Announcer;
                string? voice = route.Voice;
                if (voice is not null && Announcer.Voices.All(v => v.Id != voice))
                    return Fail(400, "bad_request", "그런 목소리가 없어요");
                string? chime = route.Chime;
                if (chime is not null && chime != "none" && ChimeSet.All.All(c => c.Id != chime))
                    return Fail(400, "bad_request", "그런 알림음이 없어요");
                if (!Announcer.HasSpeech(route.Text ?? ""))
                    return Fail(400, "no_speech", "읽을 글자가 없어요 (기호·이모지만으로는 방송할 수 없어요)");
                if (Announcer.CloudToken is null)
                    return Fail(409, "not_linked", "큐플레이어에 valritia 계정을 연결해야 원격 방송을 할 수 있어요");
                if (announcer.Status == AnnounceStatus.Generating)
                    return Fail(409, "busy", "앞 방송을 만드는 중이에요. 잠시 뒤 다시 보내 주세요");

                // The route's voice and chime are passed as received and may be null. A Failed
                // status right after the call is answered as 409 with the announcer's failure
                // text.
                announcer.Broadcast(route.Text, route.Voice, chime: route.Chime);
                if (announcer.Status == AnnounceStatus.Failed)
                    return Fail(409, "announce_failed", announcer.Failure ?? "방송하지 못했어요");
                break;
            }

            case RemoteRouteKind.AnnounceStop:
                engine.Announcer.Stop();
                break;

            case RemoteRouteKind.AnnounceCompose:
            {
                // This route only builds text and returns it; nothing is broadcast.
                var template = AnnounceTemplate.All.FirstOrDefault(t => t.Id == route.TemplateId);
                if (template is null)
                    return Fail(404, "not_found", "그런 빠른 문장이 없어요");
                // Missing values are treated as an empty set, and a null result is answered as a
                // required field left empty.
                string? text = template.Build(route.Values ?? new Dictionary<string, string>());
                if (text is null)
                    return Fail(400, "bad_request", "꼭 채워야 하는 칸이 비어 있어요");
                return Encode(new JsonObject { ["ok"] = true, ["text"] = text });
            }
        }
        // Every route without its own return ends here with ok and the full status, including
        // kinds the switch doesn't list.
        return Ok();
    }

    /// <summary>
    /// Any status other than these three reads as idle.
    /// </summary>
    public static string AnnounceState(AnnounceStatus s) => s switch
    {
        AnnounceStatus.Generating => "generating",
        AnnounceStatus.OnAir => "onAir",
        AnnounceStatus.Failed => "failed",
        _ => "idle",
    };

    /// <summary>
    /// Gathers what a remote needs to compose an announcement: the switch, the current status,
    /// voice and chime choices, favourite and recent texts, templates with their fields, and
    /// account state.
    /// </summary>
    public JsonObject AnnounceInfo()
    {
        var announcer = engine.Announcer;

        JsonNode AnnouncementNode(Announcement x) => new JsonObject
        {
            ["text"] = x.Text,
            ["voice"] = x.VoiceID,
            ["voiceName"] = Announcer.VoiceName(x.VoiceID),
            ["cached"] = Announcer.IsCached(x.Text, x.VoiceID, announcer.Tempo, announcer.Style),
        };

        JsonNode FieldNode(AnnounceTemplate.Field f)
        {
            string? placeholder;
            // The place field's placeholder comes from the saved templatePlace setting, with a
            // fixed default when that is missing or empty.
            if (f.Key == "place")
            {
                string? place = settings.Get<string>("templatePlace");
                placeholder = place is { Length: > 0 } ? place : "본부석";
            }
            else
                placeholder = f.Placeholder;
            return new JsonObject
            {
                ["key"] = f.Key,
                ["label"] = f.Label,
                ["placeholder"] = placeholder,
                ["numeric"] = f.Numeric,
                ["required"] = f.Required,
            };
        }

        var info = new JsonObject
        {
            ["enabled"] = announceAllowed,
            ["status"] = AnnounceState(announcer.Status),
            ["voice"] = new JsonObject
            {
                ["id"] = announcer.VoiceID,
                ["name"] = Announcer.VoiceName(announcer.VoiceID),
            },
            ["chimes"] = new JsonArray(ChimeSet.All.Select(c => new JsonObject
            {
                ["id"] = c.Id,
                ["name"] = c.Name,
            }).ToArray<JsonNode>()),
            ["chime"] = announcer.ChimeSetID,
            ["chimeEnabled"] = announcer.Chime,
            ["favorites"] = new JsonArray(announcer.Favorites.Select(AnnouncementNode).ToArray()),
            ["recent"] = new JsonArray(announcer.Recent.Select(AnnouncementNode).ToArray()),
            ["linked"] = Announcer.CloudToken is not null,
            ["maxLength"] = 300,
            ["voices"] = new JsonArray(Announcer.Voices.Select(v =>
            {
                var node = new JsonObject { ["id"] = v.Id, ["name"] = v.Name };
                if (v.Preview is { } preview) node["preview"] = preview;
                return node;
            }).ToArray<JsonNode>()),
            ["templates"] = new JsonArray(AnnounceTemplate.All.Select(t => new JsonObject
            {
                ["id"] = t.Id,
                ["name"] = t.Name,
                ["icon"] = AnnounceTemplate.Icon(t.Id),
                ["fields"] = new JsonArray(t.Fields.Select(FieldNode).ToArray()),
            }).ToArray<JsonNode>()),
        };
        // error appears only while the status is Failed and a failure text exists.
        if (announcer.Status == AnnounceStatus.Failed && announcer.Failure is { } failure)
            info["error"] = failure;
        // balance appears only when the account reports one.
        if (engine.Account.Balance is { } balance)
            info["balance"] = balance;
        return info;
    }

    /// <summary>
    /// Counts text elements, so an emoji or a combined character is never cut in half. Text of 25
    /// elements with n of 20 gives the first 20 plus an ellipsis, and text of 20 elements comes
    /// back unchanged.
    /// </summary>
    static string Head(string s, int n)
    {
        var info = new StringInfo(s);
        return info.LengthInTextElements > n ? info.SubstringByTextElements(0, n) + "…" : s;
    }

    /// <summary>
    /// Rounds to one decimal with halves away from zero, so 12.345 becomes 12.3, 2.25 becomes 2.3
    /// and -2.25 becomes -2.3.
    /// </summary>
    static double Round(double v) => Math.Round(v * 10, MidpointRounding.AwayFromZero) / 10;

    (int, byte[]) Ok() => Encode(new JsonObject { ["ok"] = true, ["status"] = Status() });

    /// <summary>
    /// Always answers 200; callers use Fail for anything else.
    /// </summary>
    static (int, byte[]) Encode(JsonObject d) => (200, JsonSerializer.SerializeToUtf8Bytes(d, Json));

    internal static (int, byte[]) Fail(int code, string error, string message) => (code, ErrorBody(error, message));

    /// <summary>
    /// slot is 1-based. sfx appears only when the slot has a remote sound id, and edited and loop
    /// only for a slot that has a file.
    /// </summary>
    static JsonObject PadNode(EffectPads pads, EffectPads.Slot s, int i)
    {
        var node = new JsonObject
        {
            ["slot"] = i + 1,
            ["name"] = s.Name,
            ["playing"] = pads.Playing.Contains(s.Id),
            ["empty"] = s.Path is null,
        };
        if (EffectPads.RemoteSoundId(s) is { } sfx) node["sfx"] = sfx;
        if (s.Path is not null && s.Edit.ChangesSound) node["edited"] = true;
        if (s.Path is not null && s.Edit.Loop) node["loop"] = true;
        return node;
    }

    /// <summary>
    /// Builds the status in two passes. The first holds fields that change on user actions, and its
    /// JSON text decides whether Revision advances. The second adds pad timings, position, the
    /// ending track and remaining time, which change constantly, plus the version and identity
    /// fields.
    /// </summary>
    public JsonObject Status()
    {
        var player = engine.Player;
        var lib = engine.Library;
        var pads = engine.Pads;
        // With a current track, fading is reported ahead of playing or paused.
        string state = player.Current is null ? "stopped"
            : player.IsFadingOut ? "fading"
            : player.IsPlaying ? "playing" : "paused";

        JsonNode? TrackNode(Track? t)
        {
            if (t is null) return null;
            var node = new JsonObject { ["id"] = RemoteRoute.TrackID(t), ["title"] = t.Title };
            if (lib.Duration(t.Path) is { } duration)
                node["duration"] = Round(duration);
            return node;
        }

        JsonObject? current = null;
        if (player.Current is { } track)
        {
            current = new JsonObject
            {
                ["id"] = RemoteRoute.TrackID(track),
                ["title"] = track.Title,
                ["duration"] = Round(player.Duration),
            };
            // The playlist is named only when the queue's list id still resolves in the library.
            if (player.QueueListID is { } queueId && lib.Playlist(queueId) is { } playlist)
            {
                current["playlistId"] = RemoteRoute.PlaylistID(playlist);
                current["playlist"] = playlist.Name;
            }
        }

        var alert = engine.Output.Alert;
        // next is null when nothing is current or in repeat-one mode.
        var status = new JsonObject
        {
            ["state"] = state,
            ["current"] = current,
            ["cued"] = TrackNode(player.Cued),
            ["next"] = player.Current is null || player.Mode == PlayMode.RepeatOne ? null : TrackNode(player.Upcoming),
            ["background"] = player.VoiceoverActive,
            ["stopAfter"] = player.StopsAfter(player.Current),
            ["repeat"] = player.Mode == PlayMode.RepeatOne,
            ["locked"] = host.Locked(),
            ["pads"] = new JsonArray(pads.Slots.Select((s, i) => PadNode(pads, s, i)).ToArray<JsonNode>()),
            ["announcing"] = engine.Announcer.IsBusy,
            ["announce"] = AnnounceState(engine.Announcer.Status),
            ["output"] = new JsonObject
            {
                ["name"] = engine.Output.MainName,
                ["problem"] = alert is not null && alert.IsProblem ? alert.Text : null,
            },
            ["held"] = player.PadHolding ? "pad" : null,
            ["theme"] = host.Theme(),
        };
        status["padPage"] = new JsonObject
        {
            ["index"] = Math.Clamp(pads.PageIndex, 0, Math.Max(pads.Pages.Count - 1, 0)) + 1,
            ["count"] = pads.Pages.Count,
            ["name"] = pads.Page.Name,
            ["names"] = new JsonArray(pads.Pages.Select(pg => JsonValue.Create(pg.Name)).ToArray<JsonNode?>()),
        };
        if (pads.OtherPagePlaying is { } elsewhere)
            status["padPlayingElsewhere"] = new JsonObject
            {
                ["slot"] = elsewhere.Item1,
                ["name"] = elsewhere.Item2,
            };

        // The revision counts changes a remote would show, so it is taken
        // before the moving clock values are added.
        string snapshot = status.ToJsonString(Json);
        // lastSnapshot starts null, so the first call always moves Revision from 0 to 1.
        if (snapshot != lastSnapshot)
        {
            Revision++;
            lastSnapshot = snapshot;
        }

        // Replacing the pads array adds elapsed and duration for playing pads without affecting
        // the snapshot taken above.
        status["pads"] = new JsonArray(pads.Slots.Select((s, i) =>
        {
            var node = PadNode(pads, s, i);
            if (pads.Playing.Contains(s.Id) && pads.Timing(s.Id) is { } timing)
            {
                node["duration"] = Round(timing.Item2);
                node["elapsed"] = Round(timing.Item1);
            }
            return node;
        }).ToArray<JsonNode>());
        double position = player.Current is null ? 0 : player.Clock.Position;
        status["position"] = Round(position);
        status["ending"] = player.Outgoing is { } outgoing
            ? new JsonObject
            {
                ["id"] = RemoteRoute.TrackID(outgoing.Item1),
                ["title"] = outgoing.Item1.Title,
                ["remaining"] = Round(outgoing.Item2),
            }
            : null;
        // remaining is the play end minus the unrounded position, never below 0. An end of 200 and
        // a position of 185.26 give 14.7.
        status["remaining"] = player.Current is null ? 0 : Round(Math.Max(player.PlayEnd - position, 0));
        status["apiVersion"] = ApiVersion;
        status["features"] = new JsonArray(Features.Select(f => JsonValue.Create(f)).ToArray<JsonNode?>());
        status["appVersion"] = host.AppVersion();
        status["instanceId"] = InstanceId;
        status["revision"] = Revision;
        return status;
    }

    /// <summary>
    /// Peer holds a fixed label for loopback peers and the address text otherwise.
    /// </summary>
    public sealed record LogLine(DateTime Time, string Peer, string Text, bool Ok);

    public enum Scope
    {
        Local,
        Lan,
    }

    /// <summary>
    /// Ok lets the request through. Bad counts toward the failure limit, while Replayed and Clock
    /// are refused without counting.
    /// </summary>
    enum SignatureCheck
    {
        Ok,
        Bad,
        Replayed,
        Clock,
    }
}
