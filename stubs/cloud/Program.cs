// Stand-in for the cloud service that CuePlayer talks to: the voice service, the account, the
// song-pack shop and the phone relay. It is not the real service; it answers, on 127.0.0.1 only,
// what the program calls under its test-server address (DrariRiaHttp.AllowTestServer and the
// `draririaBase` setting), from state it keeps in memory.
//
//   dotnet CloudStandIn.dll [port]      (port 0 or none: a free one; the first line printed is the address)
//
// Speech is made for real by espeak-ng and returned as WAV. Sign-in and billing are the user's
// doing in a browser, so nothing here grants them: an account starts with no voice balance and no
// packs, and only the calls under /stand-in/ (a test's own calls) link an account, grant balance
// or packs, and drive the phone relay.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.UseWebSockets();

var accounts = new ConcurrentDictionary<string, Account>();
var links = new ConcurrentDictionary<string, string?>();   // link code → token once approved
var devices = new ConcurrentDictionary<string, Device>();
var feedback = new ConcurrentQueue<JsonNode?>();
var catalog = new[]
{
    new ShopPack("wedding", "웨딩 입장", "웨딩", 5500, ["신부 입장", "행진", "퇴장"], 2, 1, "웨딩", 1),
    new ShopPack("awards", "시상식 팡파르", "시상", 3300, ["팡파르", "수상자 입장"], 1, 3, "시상", 2),
    new ShopPack("lobby", "로비 대기곡", "대기곡", 0, ["기다림", "쉬는 시간"], 3, 2, null, null),
};

Account? Caller(HttpContext c) =>
    c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.Ordinal)
    && accounts.TryGetValue(h[7..], out var a) ? a : null;
string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
IResult Unauthorized() => Results.Json(new { error = "unauthorized" }, statusCode: 401);

// ---- voice
app.MapPost("/api/app/tts", async (HttpContext c) =>
{
    if (Caller(c) is not { } a) return Unauthorized();
    var body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject;
    var text = (string?)body?["text"] ?? "";
    var requestId = (string?)body?["requestId"];
    double tempo = body?["tempo"] is JsonValue t && t.TryGetValue<double>(out var tv) ? tv : 1;
    if (text.Trim().Length == 0) return Results.Json(new { error = "empty" }, statusCode: 400);
    lock (a)
    {
        // A repeated request id is the same request: it is not charged twice.
        if (requestId is null || !a.Requests.Contains(requestId))
        {
            if (a.Balance < text.Length)
                return Results.Json(new { error = "balance", balance = a.Balance }, statusCode: 402);
            a.Balance -= text.Length;
            if (requestId is not null) a.Requests.Add(requestId);
        }
    }
    var wav = await Speak(text, tempo);
    if (wav is null) return Results.Json(new { error = "voice" }, statusCode: 500);
    c.Response.Headers["X-Balance"] = a.Balance.ToString();
    return Results.File(wav, "audio/wav");
});

// ---- account
app.MapPost("/api/app/link/start", (HttpContext c) =>
{
    var code = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..8];
    links[code] = null;
    return Results.Json(new { code, url = $"{Base(c)}/link?code={code}", expiresIn = 600 });
});
app.MapPost("/api/app/link/poll", async (HttpContext c) =>
{
    var code = (string?)(await JsonNode.ParseAsync(c.Request.Body))?["code"] ?? "";
    if (!links.TryGetValue(code, out var token)) return Results.Json(new { error = "expired" }, statusCode: 410);
    if (token is null) return Results.Json(new { pending = true }, statusCode: 202);
    links.TryRemove(code, out _);
    return Results.Json(new { token });
});
app.MapGet("/api/app/account", (HttpContext c) =>
    Caller(c) is { } a ? Results.Json(a.Profile()) : Unauthorized());
app.MapPost("/api/app/account/profile", async (HttpContext c) =>
{
    if (Caller(c) is not { } a) return Unauthorized();
    var body = await JsonNode.ParseAsync(c.Request.Body);
    a.Nickname = ((string?)body?["nickname"])?.Trim() ?? a.Nickname;
    a.Organization = ((string?)body?["organization"])?.Trim() ?? a.Organization;
    return Results.Json(a.Profile());
});
app.MapPost("/api/app/feedback", async (HttpContext c) =>
{
    feedback.Enqueue(await JsonNode.ParseAsync(c.Request.Body));
    return Results.Json(new { ok = true });
});

// ---- song packs
app.MapGet("/api/app/packs", (HttpContext c) => Results.Json(new
{
    packs = catalog.Select(p => new
    {
        slug = p.Slug, title = p.Title, category = p.Category, price = p.Price, trackCount = p.Tracks.Length,
        cover = $"{Base(c)}/covers/{p.Slug}.png", previewUrl = $"{Base(c)}/files/preview/{p.Slug}/0.wav",
        buyUrl = $"{Base(c)}/shop/{p.Slug}", popularRank = p.PopularRank, newRank = p.NewRank,
        scene = p.Scene, sceneOrder = p.SceneOrder,
    }),
}));
app.MapGet("/api/app/packs/{slug}/tracks", (HttpContext c, string slug) =>
    catalog.FirstOrDefault(p => p.Slug == slug) is { } p
        ? Results.Json(new
        {
            tracks = p.Tracks.Select((t, i) => new { title = t, duration = 2.0, previewUrl = $"{Base(c)}/files/preview/{slug}/{i}.wav" }),
        })
        : Results.NotFound());
app.MapGet("/api/app/owned", (HttpContext c) =>
{
    if (Caller(c) is not { } a) return Unauthorized();
    return Results.Json(new
    {
        packs = catalog.Where(p => a.Packs.Contains(p.Slug)).Select(p => new
        {
            slug = p.Slug, title = p.Title, orderId = "order-" + p.Slug,
            tracks = p.Tracks.Select((t, i) => new { title = t, url = $"{Base(c)}/files/packs/{p.Slug}/{i}.wav" }),
        }),
    });
});
app.MapGet("/files/packs/{slug}/{file}", (HttpContext c, string slug, string file) =>
{
    if (Caller(c) is not { } a) return Unauthorized();
    if (!a.Packs.Contains(slug)) return Results.Json(new { error = "not_owned" }, statusCode: 403);
    return int.TryParse(Path.GetFileNameWithoutExtension(file), out var n) && catalog.FirstOrDefault(p => p.Slug == slug) is { } p
        && n >= 0 && n < p.Tracks.Length
        ? Results.File(Tone(330 + 110 * n, 2), "audio/wav") : Results.NotFound();
});
app.MapGet("/files/preview/{slug}/{file}", (string slug, string file) =>
    Results.File(Tone(440, 1), "audio/wav"));

// ---- phone relay
app.MapPost("/remote/v1/pair/start", (HttpContext c) =>
    Caller(c) is null ? Unauthorized()
        : Results.Json(new { code = Random.Shared.Next(100000, 1000000).ToString(), expiresIn = 300 }));
app.Map("/remote/v1/device", async (HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    if (Caller(c) is null) { c.Response.StatusCode = 401; return; }
    var id = c.Request.Query["deviceId"].ToString();
    using var socket = await c.WebSockets.AcceptWebSocketAsync();
    var device = devices.AddOrUpdate(id, _ => new Device(socket), (_, old) => old.Replace(socket));
    var buffer = new byte[64 * 1024];
    var message = new MemoryStream();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var node = JsonNode.Parse(message.ToArray()) as JsonObject;
            message.SetLength(0);
            if (node is null) continue;
            device.Received.Enqueue(node);
            switch ((string?)node["type"])
            {
                case "ping":
                    await device.Send(new JsonObject { ["type"] = "pong", ["now"] = Now() });
                    break;
                case "result" when (string?)node["requestId"] is { } rid && device.Waiting.TryRemove(rid, out var wait):
                    wait.TrySetResult(node);
                    break;
            }
        }
    }
    catch (WebSocketException) { }
    finally { device.Gone(socket); }
});

// ---- a test's own calls
app.MapPost("/stand-in/grant", async (HttpContext c) =>
{
    var body = (JsonObject)(await JsonNode.ParseAsync(c.Request.Body))!;
    var token = (string?)body["token"] ?? "tok-" + Guid.NewGuid().ToString("N");
    var a = accounts.GetOrAdd(token, t => new Account(t));
    if (body["balance"] is JsonValue b) a.Balance = b.GetValue<int>();
    foreach (var p in body["packs"]?.AsArray() ?? []) a.Packs.Add((string)p!);
    return Results.Json(new { token, balance = a.Balance });
});
app.MapPost("/stand-in/link/approve", async (HttpContext c) =>
{
    // The user signing in at the browser: the code given, or the one waiting.
    var code = (string?)(await JsonNode.ParseAsync(c.Request.Body))?["code"]
        ?? links.Where(l => l.Value is null).Select(l => l.Key).FirstOrDefault() ?? "";
    if (!links.ContainsKey(code)) return Results.NotFound();
    var token = "tok-" + Guid.NewGuid().ToString("N");
    accounts[token] = new Account(token);
    links[code] = token;
    return Results.Json(new { token });
});
app.MapGet("/stand-in/feedback", () => Results.Json(feedback.ToArray()));
app.MapPost("/stand-in/relay/watchers", async (HttpContext c) =>
{
    var body = (await JsonNode.ParseAsync(c.Request.Body))!;
    if (!devices.TryGetValue((string)body["deviceId"]!, out var d) || !d.Online) return Results.NotFound();
    await d.Send(new JsonObject { ["type"] = "watchers", ["count"] = (int)body["count"]!, ["now"] = Now() });
    return Results.Json(new { ok = true });
});
app.MapPost("/stand-in/relay/command", async (HttpContext c) =>
{
    var body = (JsonObject)(await JsonNode.ParseAsync(c.Request.Body))!;
    if (!devices.TryGetValue((string)body["deviceId"]!, out var d) || !d.Online) return Results.NotFound();
    var requestId = (string?)body["requestId"] ?? Guid.NewGuid().ToString();
    var wait = d.Waiting.GetOrAdd(requestId, _ => new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously));
    var now = Now();
    await d.Send(new JsonObject
    {
        ["type"] = "command", ["requestId"] = requestId, ["method"] = (string?)body["method"] ?? "GET",
        ["path"] = (string?)body["path"] ?? "/api/v1/status", ["body"] = body["body"]?.DeepClone(),
        ["remoteName"] = "테스트 폰", ["now"] = now,
        ["deadline"] = now + (body["deadlineMs"] is JsonValue dl ? dl.GetValue<long>() : 10_000),
    });
    var done = await Task.WhenAny(wait.Task, Task.Delay(10_000));
    return done == wait.Task ? Results.Json(wait.Task.Result) : Results.Json(new { error = "no_result" }, statusCode: 504);
});
app.MapGet("/stand-in/relay/messages", (string deviceId) =>
    devices.TryGetValue(deviceId, out var d) ? Results.Json(d.Received.ToArray()) : Results.Json(Array.Empty<JsonObject>()));

await app.StartAsync();
Console.WriteLine(app.Urls.First());
await app.WaitForShutdownAsync();

// Speech for real, by espeak-ng, as WAV bytes.
static async Task<byte[]?> Speak(string text, double tempo)
{
    var file = Path.Combine(Path.GetTempPath(), "cloud-stand-in-" + Guid.NewGuid().ToString("N") + ".wav");
    var start = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true, RedirectStandardOutput = true };
    foreach (var a in new[] { "-v", "ko", "-s", ((int)(175 * Math.Clamp(tempo, 0.5, 2))).ToString(), "-w", file, "--", text })
        start.ArgumentList.Add(a);
    try
    {
        using var p = Process.Start(start)!;
        await p.WaitForExitAsync();
        return p.ExitCode == 0 && File.Exists(file) ? await File.ReadAllBytesAsync(file) : null;
    }
    finally { File.Delete(file); }
}

// A plain sine tone as 16-bit mono WAV bytes: the stand-in's own pack songs.
static byte[] Tone(double hz, double seconds)
{
    const int rate = 22050;
    int n = (int)(rate * seconds);
    var ms = new MemoryStream();
    var w = new BinaryWriter(ms);
    w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
    w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2);
    for (int i = 0; i < n; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate)));
    return ms.ToArray();
}

sealed record ShopPack(string Slug, string Title, string Category, int Price, string[] Tracks,
    int PopularRank, int NewRank, string? Scene, int? SceneOrder);

sealed class Account(string token)
{
    public string Token { get; } = token;
    public int Balance { get; set; }
    public HashSet<string> Packs { get; } = [];
    public HashSet<string> Requests { get; } = [];
    public string Nickname { get; set; } = "";
    public string Organization { get; set; } = "";
    public object Profile() => new
    {
        email = $"user-{Token[^6..]}@cueplayer.example", googleName = "큐톤 사용자",
        nickname = Nickname, organization = Organization, balance = Balance,
    };
}

sealed class Device(WebSocket socket)
{
    WebSocket socket = socket;
    readonly SemaphoreSlim sending = new(1);
    public ConcurrentQueue<JsonObject> Received { get; } = new();
    public ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> Waiting { get; } = new();
    public bool Online => socket.State == WebSocketState.Open;

    public Device Replace(WebSocket fresh) { socket = fresh; return this; }

    public void Gone(WebSocket old) { if (ReferenceEquals(old, socket)) foreach (var w in Waiting.Values) w.TrySetCanceled(); }

    public async Task Send(JsonObject message)
    {
        await sending.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sending.Release(); }
    }
}
