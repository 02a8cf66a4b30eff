/*
 * Keeps a WebSocket link to the cloud relay open while the phone remote is allowed and a token
 * exists, sends hello, pings and status snapshots out, and passes incoming command requests to
 * RemoteControl, sending back one result per request. Refresh, Tick and Lost decide between
 * connecting, disconnecting and retrying, and Connect then ReceiveLoop run one connection until it
 * fails. A generation counter, bumped by every Disconnect, lets each delayed callback and loop see
 * that its connection is gone and do nothing. Callbacks go back to the constructing thread's
 * SynchronizationContext through Post, so the fields are read and written there when one exists.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CuePlayer.Core.Cloud;
using QRCoder;

namespace CuePlayer.Core;

// Phone-remote link. It does nothing until the phone remote is allowed; from then
// on it carries a status view out and command requests in through the cloud relay.
// `remoteName` is echoed back so the last phone that acted can be shown.
public sealed class RemoteRelay : Observable, IDisposable
{
    /// <summary>
    /// Off when the remote is not allowed, NoAccount when there is no token, Connecting during the
    /// handshake, Online after it, Retrying after a loss or a refused server address.
    /// </summary>
    public enum LinkState { Off, NoAccount, Connecting, Online, Retrying }

    /// <summary>
    /// Delay before a queued status push, so a burst of StateMayHaveChanged events becomes one
    /// send.
    /// </summary>
    public const int CoalesceMs = 60;

    /// <summary>
    /// Limit on a whole reassembled message, not on one fragment.
    /// </summary>
    private const int MaxReceiveBytes = 64 * 1024;
    private const string Path = "/remote/v1/device";

    /// <summary>
    /// With any watcher the link pings every 15 s, otherwise every 30 s; Tick uses
    /// PingIntervalOverride instead when it is set.
    /// </summary>
    public static TimeSpan PingIntervalFor(int watchers) => TimeSpan.FromSeconds(watchers > 0 ? 15 : 30);

    /// <summary>
    /// True only while the latest ping is still unanswered (nothing received since) and the timeout
    /// has run out; e.g. ping at t=100 s, nothing since, timeout 10 s: overdue from t=110 s.
    /// </summary>
    public static bool PongOverdue(DateTime lastPing, DateTime lastReceived, DateTime now, TimeSpan timeout) =>
        lastReceived < lastPing && now - lastPing >= timeout;

    /// <summary>
    /// Each sample is server time minus local monotonic time; a delayed message lowers it, so the
    /// largest value seen is kept. E.g. 5000 at 1000 gives 4000; a later 9000 at 5200 gives 3800,
    /// and 4000 stays.
    /// </summary>
    public static double UpdatedOffset(double? offset, double serverNow, double localMono) =>
        offset is { } o ? Math.Max(o, serverNow - localMono) : serverNow - localMono;

    // Null until the server has told us what time it is. Until then a deadline
    // proves nothing, and refusing a command because this device's clock runs fast would be a
    // self-inflicted outage with no way for the user to see why.
    public static bool IsExpired(double? deadline, double? offset, double localMono) =>
        deadline is { } d && offset is { } o && localMono + o > d;

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; it only moves forward and ignores wall-clock
    /// changes.
    /// </summary>
    public static double StopwatchMs() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    public LinkState Link { get => link; private set => Set(ref link, value); }
    public string? LinkError { get => linkError; private set => Set(ref linkError, value); }
    public string? LastPhone { get => lastPhone; private set => Set(ref lastPhone, value); }
    public (string Code, DateTime At)? PairCode { get => pairCode; private set => Set(ref pairCode, value); }
    public string? PairError { get => pairError; private set => Set(ref pairError, value); }

    /// <summary>
    /// Reset to zero on each connect and changed only by the server's "watchers" messages; status
    /// is sent only while it is above zero.
    /// </summary>
    public int Watchers => watchers;
    public TimeSpan? PingIntervalOverride { get; set; }
    /// <summary>
    /// Raised for every outgoing message, even when there is no socket and nothing reaches the
    /// wire.
    /// </summary>
    public event Action<string>? Sending;

    /// <summary>
    /// Each supplier is called at the moment of use, so a changed token, address or name takes
    /// effect on the next Refresh or Connect.
    /// </summary>
    public Func<string?> Token { get; init; } = () => Announcer.CloudToken;
    public Func<Uri> Base { get; init; } = () => DrariRiaHttp.Base;
    public Func<string> DeviceId { get; init; } = () => "";
    public Func<string> Name { get; init; } = () => Environment.MachineName;
    public Func<string> AppVersion { get; init; } = () => "dev";
    /// <summary>
    /// Now drives tick, ping and resend timing; MonoMs drives the server clock offset and position
    /// prediction.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;
    public Func<double> MonoMs { get; set; } = StopwatchMs;
    public TimeSpan PongTimeout { get; set; } = DefaultPongTimeout;

    /// <summary>
    /// Retry waits in seconds: attempts 1 to 5 wait 1, 2, 4, 8 and 15, and every later attempt
    /// waits 15.
    /// </summary>
    public static readonly double[] Backoff = [1, 2, 4, 8, 15];
    public static readonly TimeSpan DefaultPongTimeout = TimeSpan.FromSeconds(10);

    // Relaxed escaping keeps non-ASCII text readable on the wire.
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly RemoteControl remote;
    private readonly SynchronizationContext? context;
    private LinkState link;
    private string? linkError;
    private string? lastPhone;
    private string? pairError;
    private (string Code, DateTime At)? pairCode;
    private ClientWebSocket? ws;
    private string? connectedToken;
    /// <summary>
    /// Incremented by each Disconnect; async work captures it and drops its result when the value
    /// has moved on.
    /// </summary>
    private int generation;
    /// <summary>
    /// Counts consecutive failures for Backoff; any complete text message resets it to zero.
    /// </summary>
    private int attempt;
    private int watchers;
    /// <summary>
    /// True while a backoff delay is pending, so Refresh and Tick do not start a second Connect.
    /// </summary>
    private bool retryPending;
    /// <summary>
    /// True while Flush is draining the outbox, so there is only ever one SendAsync loop.
    /// </summary>
    private bool sending;
    private bool pushScheduled;
    /// <summary>
    /// -1 on each connect so the first status check never matches a real revision.
    /// </summary>
    private int sentRevision = -1;
    private DateTime lastSent;
    private DateTime lastPing;
    private DateTime lastTick;
    private DateTime lastReceived;
    private double? serverOffset;
    /// <summary>
    /// Position, whether it was advancing and the monotonic time of the last sent status, for
    /// predicting where playback should be now.
    /// </summary>
    private (double Position, bool Anchored, double At)? sentPosition;
    private readonly Queue<string> outbox = new();

    public RemoteRelay(RemoteControl remote)
    {
        this.remote = remote;
        // Captured here, so the relay must be built on the thread that should run its state
        // changes; with none, Post runs callbacks inline.
        context = SynchronizationContext.Current;
        // Only a change of PhoneAllowed reconnects or disconnects; other property changes are
        // ignored here.
        remote.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RemoteControl.PhoneAllowed)) Refresh();
        };

        remote.StateMayHaveChanged += StatusMayHaveChanged;
    }

    void StatusMayHaveChanged()
    {
        // Nobody watching, not online, or a push already queued: nothing to do.
        if (watchers <= 0 || Link != LinkState.Online || pushScheduled) return;
        pushScheduled = true;
        var gen = generation;
        // The delay finishes on the thread pool, and Post moves the send back to the captured
        // context.
        _ = Task.Delay(CoalesceMs).ContinueWith(_ => Post(() =>
        {
            pushScheduled = false;
            // The push is dropped if the connection it was queued for has been replaced.
            if (gen == generation && Link == LinkState.Online) SendStatus(Now(), false);
        }), TaskScheduler.Default);
    }

    // Idempotent: it is called from the UI thread and from its own callbacks, and
    // restarting a live socket every time someone flips phoneAllowed would break
    // the one promise the consent checkbox makes.
    public void Refresh()
    {
        // Not allowed: close any socket and clear the error, whatever the state was.
        if (!Wanted) { Disconnect(); Link = LinkState.Off; LinkError = null; return; }
        var token = Token();
        if (token is null) { Disconnect(); Link = LinkState.NoAccount; return; }
        // A changed token means the open socket was authorized as someone else, so it is closed
        // and reopened below.
        if (ws is not null && token != connectedToken) Disconnect();
        // Connecting only when idle keeps repeated calls from restarting a live socket or racing a
        // pending retry.
        if (ws is null && !retryPending) _ = Connect();
    }

    private bool Wanted => remote.PhoneAllowed;

    private void Disconnect()
    {
        // Bumping first makes every pending delay, push and receive loop of the old socket stale
        // before it is closed.
        generation++;
        retryPending = false;
        // Queued messages belong to the old connection and are not replayed on the next one.
        outbox.Clear();
        var old = ws;
        if (old is null) return;
        ws = null;
        connectedToken = null;
        // Closing runs in the background with a one-second limit so a stuck server cannot block
        // the caller; any close failure is ignored and the socket is disposed either way.
        _ = Task.Run(async () =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await old.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token);
            }
            catch { }
            old.Dispose();
        });
    }

    public void Dispose() => Disconnect();

    public static Uri DeviceUrl(Uri baseUri, string deviceId) =>
        new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == "http" ? "ws" : "wss",
            Port = baseUri.IsDefaultPort ? -1 : baseUri.Port,
            Path = Path,
            Query = "deviceId=" + Uri.EscapeDataString(deviceId),
        }.Uri;

    private async Task Connect()
    {
        // Starts from a clean slate and takes a fresh generation for this attempt.
        Disconnect();
        if (!Wanted || Token() is not { } token) return;
        var gen = generation;
        var baseUri = Base();

        // For a server that IsTrusted rejects no socket is made and the token is never sent; the
        // link shows Retrying with a message.
        if (!DrariRiaHttp.IsTrusted(baseUri))
        {
            Link = LinkState.Retrying;
            LinkError = "큐톤 서버 주소가 아니에요";
            return;
        }

        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.CollectHttpResponseDetails = true;
        ws = socket;
        connectedToken = token;
        // Per-connection state is reset so the first status after connecting is always sent in
        // full.
        watchers = 0;
        sentRevision = -1;
        sentPosition = null;
        serverOffset = null;
        Link = LinkState.Connecting;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(DeviceUrl(baseUri, DeviceId()), cts.Token);
        }
        catch (Exception e)
        {
            if (gen == generation)
            {
                // CollectHttpResponseDetails makes the handshake status readable; 0 means no HTTP
                // response came back, so the exception text is shown instead.
                var code = socket.HttpStatusCode;
                Lost(code switch
                {
                    HttpStatusCode.Unauthorized => "큐톤 계정 연결이 끊겼어요",
                    HttpStatusCode.TooManyRequests => "연결한 기기가 너무 많아요",
                    0 => e.InnerException?.Message ?? e.Message,
                    _ => $"서버 응답 {(int)code}",
                });
            }
            // The failed socket was already detached by Lost, so it is disposed here.
            socket.Dispose();
            return;
        }

        // Disconnect or Refresh ran during the handshake; this socket is no longer wanted.
        if (gen != generation) { socket.Dispose(); return; }
        Link = LinkState.Online;
        LinkError = null;
        // Starting both clocks together means no ping is counted as overdue and the first ping
        // waits a full interval.
        lastPing = Now();
        lastReceived = lastPing;
        Send(Hello(DeviceId(), Name(), AppVersion()));
        // The loop runs for the life of the connection, so this task ends only when the link is
        // lost or replaced.
        await ReceiveLoop(socket, gen);
    }

    private async Task ReceiveLoop(ClientWebSocket socket, int gen)
    {
        // Assembling the whole message first is non-negotiable: ReceiveAsync may
        // hand back any fragment of a message, and acting on the first one is
        // exactly how a half-written verb gets executed.
        var chunk = new byte[16 * 1024];
        // Fragments collect here until EndOfMessage, then the buffer is reused for the next
        // message.
        using var assembled = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r;
            try { r = await socket.ReceiveAsync(chunk, CancellationToken.None); }
            catch (Exception e)
            {
                if (gen == generation) Lost(e.Message);
                return;
            }
            // A newer connection has taken over; this loop stops without reporting a loss.
            if (gen != generation) return;

            if (r.MessageType == WebSocketMessageType.Close)
            {
                Lost("서버가 연결을 닫았어요" + (socket.CloseStatusDescription is { Length: > 0 } d ? $" ({d})" : ""));
                return;
            }
            assembled.Write(chunk, 0, r.Count);
            // Checked after each fragment, so an oversized message drops the link before it is
            // fully read.
            if (assembled.Length > MaxReceiveBytes)
            {
                Lost("너무 큰 메시지");
                return;
            }
            // Any fragment counts as a sign of life for PongOverdue.
            lastReceived = Now();
            if (!r.EndOfMessage) continue;

            if (r.MessageType == WebSocketMessageType.Text)
            {
                // A whole text message proves the link works, so backoff starts over.
                attempt = 0;
                // The monotonic time is taken once the message is complete, and handler errors are
                // logged without ending the loop; binary messages are read and discarded.
                try { HandleMessage(Encoding.UTF8.GetString(assembled.GetBuffer(), 0, (int)assembled.Length), MonoMs()); }
                catch (Exception e) { Log.Write($"휴대폰 리모컨 메시지 처리 오류: {e}"); }
            }
            assembled.SetLength(0);
        }
    }

    private void Lost(string why)
    {
        // Without permission or a token there is no retry; Refresh shows Off or NoAccount instead.
        Disconnect();
        if (!Wanted || Token() is null) { Refresh(); return; }
        attempt++;
        // E.g. the third loss in a row waits Backoff[2] = 4 s.
        var wait = Backoff[Math.Min(attempt - 1, Backoff.Length - 1)];
        Link = LinkState.Retrying;
        LinkError = why;
        retryPending = true;
        var gen = generation;
        _ = Task.Delay(TimeSpan.FromSeconds(wait)).ContinueWith(_ => Post(() =>
        {
            // A Disconnect or Refresh during the wait cancels the retry.
            if (gen != generation || !retryPending) return;
            retryPending = false;
            _ = Connect();
        }), TaskScheduler.Default);
    }

    public int Attempt => attempt;

    private void Post(Action a)
    {
        // No context: the action runs on whichever thread completed the delay.
        if (context is null) { a(); return; }
        context.Post(_ => a(), null);
    }

    // ------------------------------------------------------ outbound (messages)

    private void Send(string text)
    {
        // Listeners see the text before the socket check.
        Sending?.Invoke(text);
        if (ws is null) return;
        outbox.Enqueue(text);
        // Messages leave in queue order; a running Flush picks up this one too.
        if (!sending) _ = Flush();
    }

    private async Task Flush()
    {
        sending = true;
        try
        {
            while (outbox.Count > 0)
            {
                // The socket is read again on each pass so a Disconnect mid-drain stops the loop.
                var socket = ws;
                if (socket is null || socket.State != WebSocketState.Open) break;
                var data = Encoding.UTF8.GetBytes(outbox.Dequeue());
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await socket.SendAsync(data, WebSocketMessageType.Text, true, cts.Token);
                }
                catch { return; }
            }
        }
        finally { sending = false; }
    }

    // Runs at most four times a second. Everything in here is a cheap comparison
    // on the common path and a single send on the uncommon one.
    public void Tick()
    {
        var now = Now();
        // Calls closer than 250 ms apart return at once.
        if ((now - lastTick).TotalSeconds < 0.25) return;
        lastTick = now;

        var token = Wanted ? Token() : null;
        // Calls Refresh only when the shown state disagrees with what is wanted: a socket or
        // non-Off link while not allowed, no token but not NoAccount, or a token with no socket
        // and no retry, or a socket opened under a different token.
        if (!Wanted ? ws is not null || Link != LinkState.Off
            : token is null ? Link != LinkState.NoAccount
            : ws is null && !retryPending || ws is not null && token != connectedToken)
            Refresh();

        if (Link != LinkState.Online || ws?.State != WebSocketState.Open) return;
        if (PongOverdue(lastPing, lastReceived, now, PongTimeout)) { Lost("서버 응답 없음"); return; }
        // A new ping goes out only after the last one was answered, so at most one is outstanding.
        if (lastReceived >= lastPing && now - lastPing >= (PingIntervalOverride ?? PingIntervalFor(watchers)))
        {
            lastPing = now;
            Send(Ping());
        }
        // Without a force flag this resends only on change or after five seconds.
        if (watchers > 0) SendStatus(now, false);
    }

    // Sends only when something a watcher can see has changed, or five seconds
    // have passed. The position test compares against a clock-extrapolated
    // prediction rather than the last raw value.
    private void SendStatus(DateTime now, bool force)
    {
        if (watchers <= 0) return;
        var status = remote.Status();
        var revision = remote.Revision;
        var mono = MonoMs();

        var position = Num(status, "position") ?? 0;
        var state = Str(status, "state");
        var anchored = state is "playing" or "fading";
        // E.g. sent 10.0 s while playing at mono 1000 ms; at 4000 ms the prediction is 13.0, so
        // 13.5 is not a move and 15.0 is. A paused position is predicted to stay put.
        var moved = sentPosition is { } prev
            && Math.Abs(position - (prev.Position + (prev.Anchored ? (mono - prev.At) / 1000.0 : 0))) > 1;

        // Revision unchanged, position as predicted and under five seconds since the last send:
        // nothing goes out.
        if (!force && revision == sentRevision && !moved && (now - lastSent).TotalSeconds < 5) return;
        sentRevision = revision;
        lastSent = now;
        sentPosition = (position, anchored, mono);
        Send(StatusMessage(status));
    }

    // ----------------------------------------------------- inbound (processing)

    public void HandleMessage(string text, double? receivedMono = null)
    {
        var o = Parse(text);
        if (o is null) return;
        // Any message carrying a numeric "now" refines the offset, using the time the message
        // finished arriving when one is given.
        if (Num(o, "now") is { } serverNow) serverOffset = UpdatedOffset(serverOffset, serverNow, receivedMono ?? MonoMs());
        switch (Str(o, "type"))
        {
            case "watchers":
                // A missing or non-numeric count reads as zero and fractions are truncated;
                // negatives are clamped to zero.
                var count = (o["count"] as JsonValue)?.GetValueKind() == JsonValueKind.Number
                    ? (int)o["count"]!.GetValue<double>() : 0;
                var rose = count > watchers;
                watchers = Math.Max(count, 0);
                // A new watcher gets a full status at once instead of waiting for the next change.
                if (rose && Link == LinkState.Online) SendStatus(Now(), true);
                return;

            case "command":
                var id = Str(o, "requestId");
                // Without a request id there is nowhere to send a result, so the command is
                // dropped.
                if (id is null) return;
                var name = Str(o, "remoteName");
                var phone = name is null ? "휴대폰" : "휴대폰 · " + name;
                // Expired commands are answered with 408 and never reach RemoteControl; LastPhone
                // stays unchanged.
                if (IsExpired(Num(o, "deadline"), serverOffset, MonoMs()))
                { Send(Result(id, 408, RemoteControl.ErrorBody("expired", ExpiredMessage))); return; }
                LastPhone = phone;
                // Runs without being awaited, so later messages are handled while this command is
                // in progress.
                _ = RunCommand(Str(o, "method") ?? "", Str(o, "path") ?? "", o["body"] as JsonObject, id, phone);
                return;
        }
    }

    public const string ExpiredMessage = "늦게 도착한 명령이라 실행하지 않았어요";

    private async Task RunCommand(string method, string path, JsonObject? body, string requestId, string phone)
    {
        (int Code, byte[] Body) result;
        // Any exception becomes a 500 result so the phone always gets an answer for its request
        // id.
        try { result = await remote.HandleRelayAsync(method, path, body, requestId, phone, waitForList: true); }
        catch (Exception e)
        {
            Log.Write($"휴대폰 명령 오류: {e}");
            result = (500, RemoteControl.ErrorBody("error", "앱 안에서 오류가 났어요"));
        }
        Send(Result(requestId, result.Code, result.Body));
        // Anything other than GET may have changed state, so a fresh status follows the result.
        if (!method.Equals("GET", StringComparison.OrdinalIgnoreCase) && Link == LinkState.Online)
            SendStatus(Now(), true);
    }

    // ----------------------------------------------------- wire encoding (pure)

    private static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Str and Num return null for a missing key or the wrong JSON kind, never throwing on type
    /// mismatches.
    /// </summary>
    private static double? Num(JsonObject o, string key) =>
        o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : null;

    // Not JSON, not an object, or no type: null, and the caller does nothing.
    // An unrecognized message from a newer server is not an error.
    public static JsonObject? Parse(string text)
    {
        // "type" only needs to be a JSON value here; a non-string type gives null from Str and
        // matches no case.
        try { return JsonNode.Parse(text) is JsonObject o && o["type"] is JsonValue ? o : null; }
        catch { return null; }
    }

    /// <summary>
    /// All outgoing objects share the relaxed escaping options.
    /// </summary>
    private static string Encode(JsonObject o) => o.ToJsonString(Json);

    /// <summary>
    /// remoteAllowed is always true because a connection only exists while the remote is allowed.
    /// </summary>
    public static string Hello(string deviceId, string name, string appVersion) => Encode(new()
    {
        ["type"] = "hello",
        ["deviceId"] = deviceId,
        ["name"] = name,
        ["platform"] = "windows",
        ["appVersion"] = appVersion,
        ["remoteAllowed"] = true,
    });

    // Takes the object RemoteControl.Status() already built rather than building it again.
    public static string StatusMessage(JsonObject status) => Encode(new()
    {
        ["type"] = "status",
        ["status"] = status.DeepClone(),
    });

    /// <summary>
    /// Fixed text, needing no serialization.
    /// </summary>
    public static string Ping() => """{"type":"ping"}""";

    public static string Result(string requestId, int code, byte[] body)
    {
        JsonNode parsed;
        // A body that is not valid JSON is sent as an empty object rather than failing the whole
        // result.
        try { parsed = JsonNode.Parse(body)!; }
        catch { parsed = new JsonObject(); }
        return Encode(new()
        {
            ["type"] = "result",
            ["requestId"] = requestId,
            ["code"] = code,
            ["body"] = parsed,
        });
    }

    // -------------------------------------------------------------- pairing QR

    // Minting needs a signed-in account; when there is none the QR command says
    // so rather than showing a card the phone cannot redeem.
    public async void MakePairCode()
    {
        // Without a token nothing is requested and only PairError changes.
        if (Token() is not { } token)
        {
            PairError = "큐톤 계정을 먼저 연결해 주세요";
            return;
        }
        PairError = null;
        try
        {
            var json = await DrariRiaHttp.SendJson(HttpMethod.Post, "/remote/v1/pair/start",
                new { label = Name() }, token, timeoutSeconds: 10);
            if (json["code"] is JsonValue cv && cv.GetValueKind() == JsonValueKind.String
                && cv.GetValue<string>() is { Length: > 0 } code)
            {
                // Lifetime in seconds from the server, 300 when absent or not a number.
                var expires = json["expiresIn"] is JsonValue ev && ev.GetValueKind() == JsonValueKind.Number
                    ? ev.GetValue<double>() : 300;
                // Stored as an absolute local expiry time rather than a duration.
                PairCode = (code, Now().AddSeconds(expires));
            }
            else PairError = "코드를 만들지 못했어요. 잠시 뒤 다시 눌러 주세요";
        }
        catch (DrariRiaException ex) when (ex.Status == 401) { PairError = ex.Message; }
        catch { PairError = "코드를 만들지 못했어요. 인터넷 연결을 확인해 주세요"; }
    }

    /// <summary>
    /// Hides the QR; nothing is sent to the server.
    /// </summary>
    public void ClearPairCode() => PairCode = null;

    // Sets the shown states directly, without a socket run.
    public void Preview(LinkState state, string? phone, (string Code, DateTime At)? pair)
    {
        // Link errors, sockets and timers are left untouched.
        Link = state; LastPhone = phone; PairCode = pair;
    }

    // This is what the camera has to recognize.
    public static string PairLink(string code) => "cueremote://pair?" + Uri.EscapeDataString("code") + "=" + Uri.EscapeDataString(code);

    // Raster QR of a pair link, as PNG bytes.
    public static byte[] QrPng(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var code = new PngByteQRCode(data);
        return code.GetGraphic(pixelsPerModule);
    }
}
