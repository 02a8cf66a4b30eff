/*
 * Accepts raw TCP connections, reads one HTTP/1.1 request per connection, hands it to a
 * caller-supplied Handler, and writes back a single JSON response before closing. AcceptLoop
 * checks each connection against a per-address counter and a shared pool of 16 slots, then runs
 * Serve. Serve feeds a growing buffer into RemoteHttpRequest.Parse until it returns a request or
 * throws. Parse reports size and syntax failures by exception, which Serve turns into 413 and 400
 * replies. Dispose cancels the shared token that ends the accept loops and the exchanges still
 * running.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
namespace CuePlayer.Core;

/// <summary>실제 HTTP/1.1 요청 1개. 본문은 별도 한도(Content-Length).</summary>
public sealed class RemoteHttpRequest
{
    public required string Method { get; init; }
    /// <summary>쿼리까지 포함한 원본 경로.</summary>
    public required string Path { get; init; }
    /// <summary>
    /// Parse stores keys lower-cased and compares them ordinally, so Header must be called with a
    /// lower-case name; with duplicate header lines the last one wins.
    /// </summary>
    public required Dictionary<string, string> Headers { get; init; }
    public byte[] Body { get; init; } = [];
    public string? Header(string name)
        => Headers.GetValueOrDefault(name);

    public const int MaxHeader = 8192;
    public const int MaxBody = 8192;
    /// <summary>
    /// The CRLF CRLF sequence that ends the header block.
    /// </summary>
    static readonly byte[] End = [13, 10, 13, 10];

    public sealed class TooLarge : Exception;
    public sealed class Bad : Exception;

    /// <summary>
    /// 누적 버퍼에서 완성된 요청을 꺼낸다. 아직 다 안 왔으면 null.
    /// 너무 크면 Too Large, 구조가 틀리면 Bad — HTTP 상태로만 답한다.
    /// </summary>
    public static RemoteHttpRequest? Parse(ReadOnlySpan<byte> data)
    {
        // Index of the blank line: the head is everything before it, and the body starts four
        // bytes later.
        int end = data.IndexOf(End);
        if (end < 0)
        {
            // With no terminator yet, more than MaxHeader bytes can never become a valid head, so
            // the request is rejected instead of waiting for more.
            if (data.Length > MaxHeader) throw new TooLarge();
            return null;
        }
        if (end > MaxHeader) throw new TooLarge();
        string head;
        // The strict decoder throws on invalid UTF-8, which is reported as Bad.
        try { head = new UTF8Encoding(false, true).GetString(data[..end]); }
        catch { throw new Bad(); }
        var lines = head.Split("\r\n");
        var first = lines[0].Split(' ');
        // The request line must split on single spaces into exactly three non-empty parts, e.g.
        // GET /state HTTP/1.1; an extra space changes the count and is rejected.
        if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal)
            || first[0].Length == 0 || first[1].Length == 0) throw new Bad();
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in lines.Skip(1))
        {
            int c = line.IndexOf(':');
            if (c <= 0) throw new Bad();
            headers[line[..c].Trim().ToLowerInvariant()] = line[(c + 1)..].Trim();
        }
        // 우리가 만든 API는 chunked·keep-alive를 쓰지 않는다 — 정의된 요청만 받는다
        if (headers.ContainsKey("transfer-encoding")) throw new Bad();
        int bodyLen = 0;
        // NumberStyles.None accepts only digits, so a sign, inner whitespace or a value past
        // int.MaxValue makes the request Bad; with no header the body length is zero.
        if (headers.TryGetValue("content-length", out var cl)
            && !int.TryParse(cl, NumberStyles.None, CultureInfo.InvariantCulture, out bodyLen)) throw new Bad();
        if (bodyLen > MaxBody) throw new TooLarge();
        int start = end + End.Length;
        // Waits for the full body; bytes beyond Content-Length are ignored.
        if (data.Length - start < bodyLen) return null;
        return new()
        {
            Method = first[0],
            Path = first[1],
            Headers = headers,
            Body = data.Slice(start, bodyLen).ToArray()
        };
    }
}

/// <summary>
/// 최소 HTTP/1.1 서버. 요청마다 한 번만 읽고 써서 보낸다 — Keep-Alive·chunked 없음.
/// 여기서는 "맞는 요청인지"와 "너무 많이 붙었는지"만 본다.
/// </summary>
public sealed class RemoteHttpServer : IDisposable
{
    readonly List<TcpListener> listeners = [];
    readonly CancellationTokenSource stop = new();
    public delegate Task<(int status, byte[] body)> Handler(RemoteHttpRequest request, string peer);
    readonly Handler handler;
    /// <summary>
    /// Limit on concurrent connections from one address, keyed by PeerOf's string.
    /// </summary>
    public const int MaxPerPeer = 6;
    /// <summary>
    /// Server-wide cap on concurrent connections across all peers.
    /// </summary>
    readonly SemaphoreSlim slots = new(16);
    readonly Dictionary<string, int> perPeer = [];
    /// <summary>
    /// Static, so it applies to every server instance; it bounds the whole exchange in Serve,
    /// including the handler and the send.
    /// </summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

    public RemoteHttpServer(IReadOnlyList<IPAddress> addresses, int port, Handler handler)
    {
        this.handler = handler;
        try
        {
            // The index makes only the first address mandatory.
            foreach (var (a, i) in addresses.Select((a, i) => (a, i)))
            {
                var l = new TcpListener(a, port);
                // :: 으로 열 때는 IPv4 연결도 함께 받는다
                if (a.Equals(IPAddress.IPv6Any)) l.Server.DualMode = true;
                // Backlog of 32 pending connections.
                try { l.Start(32); }
                catch (SocketException) when (i > 0)
                {
                    // 첫 번째가 아닌 주소는 못 열면 건너뛴다. 첫 번째가 못 열면 실패 처리
                    continue;
                }
                listeners.Add(l);
                // 포트를 0으로 잡았으면 처음 받은 번호를 나머지 주소에도 쓴다
                if (port == 0) port = ((IPEndPoint)l.LocalEndpoint).Port;
            }
        }
        catch { Dispose(); throw; }
        // Accept loops start only after every listener is open, so a constructor that throws
        // leaves no loops running.
        foreach (var l in listeners) _ = AcceptLoop(l);
    }

    /// <summary>
    /// After the port-0 case, the first listener's port is also the port of every other listener.
    /// </summary>
    public int Port => listeners.Count > 0 ? ((IPEndPoint)listeners[0].LocalEndpoint).Port : 0;

    public void Dispose()
    {
        if (!stop.IsCancellationRequested) stop.Cancel();
        foreach (var l in listeners) { try { l.Stop(); } catch { } }
        listeners.Clear();
    }

    async Task AcceptLoop(TcpListener l)
    {
        while (!stop.IsCancellationRequested)
        {
            Socket c;
            // Cancellation from Dispose or a stopped listener makes the accept throw, which ends
            // this loop.
            try { c = await l.AcceptSocketAsync(stop.Token); }
            catch { break; }
            string peer = PeerOf(c);
            // The peer count is taken first; if no global slot is free, it is given back before
            // closing.
            if (!TakePeer(peer)) { c.Close(0); continue; }
            // 한도를 넘으면 받지 않고 닫는다 — 끝없이 쌓지 않도록
            if (!slots.Wait(0)) { ReleasePeer(peer); c.Close(0); continue; }
            // The slot and peer count are released when Serve completes, whatever its outcome.
            _ = Serve(c).ContinueWith(_ => { slots.Release(); ReleasePeer(peer); },
                TaskScheduler.Default);
        }
    }

    bool TakePeer(string peer)
    {
        lock (perPeer)
        {
            perPeer.TryGetValue(peer, out int n);
            if (n >= MaxPerPeer) return false;
            perPeer[peer] = n + 1;
            return true;
        }
    }

    void ReleasePeer(string peer)
    {
        lock (perPeer)
        {
            // An entry is removed instead of dropping to zero, so the map holds only peers with
            // open connections.
            if (perPeer.TryGetValue(peer, out int n) && n > 1) perPeer[peer] = n - 1;
            else perPeer.Remove(peer);
        }
    }

    /// <summary>클라이언트 주소를 문자열로 — 한도를 걸 때와 보고할 때가 같은 값을 써야 한다</summary>
    static string PeerOf(Socket s) => s.RemoteEndPoint is IPEndPoint e
        ? (e.Address.IsIPv4MappedToIPv6 ? e.Address.MapToIPv4() : e.Address).ToString().Split('%')[0] : "?";

    async Task Serve(Socket s)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        cts.CancelAfter(Timeout);
        try
        {
            // Room for a maximal head, its four terminator bytes and a maximal body.
            byte[] buf = new byte[RemoteHttpRequest.MaxHeader + RemoteHttpRequest.MaxBody + 4];
            int len = 0;
            (int status, byte[] body) reply;
            while (true)
            {
                try
                {
                    var req = RemoteHttpRequest.Parse(buf.AsSpan(0, len));
                    if (req is null)
                    {
                        // A full buffer with no parsed request is answered with 413 rather than
                        // read further.
                        if (len == buf.Length) { reply = (413, RemoteControl.ErrorBody("too_large", "요청이 너무 커요")); break; }
                        int n = await s.ReceiveAsync(buf.AsMemory(len), SocketFlags.None, cts.Token);
                        if (n == 0)
                            return; // 상대가 요청을 다 보내지 않고 끊으면 할 일이 없다
                        len += n;
                        continue;
                    }
                    // The handler gets the same peer string used for the limits; WaitAsync stops
                    // waiting at the timeout or on Dispose.
                    reply = await handler(req, PeerOf(s)).WaitAsync(cts.Token);
                }
                catch (RemoteHttpRequest.TooLarge)
                { reply = (413, RemoteControl.ErrorBody("too_large", "요청이 너무 커요")); }
                catch (RemoteHttpRequest.Bad)
                { reply = (400, RemoteControl.ErrorBody("bad_request", "HTTP 요청을 읽지 못했어요")); }
                break;
            }
            // Every reply is JSON, not cached, and the connection is closed after it.
            string headText = $"HTTP/1.1 {reply.status} {Reason(reply.status)}\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {reply.body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] all = [.. Encoding.ASCII.GetBytes(headText), .. reply.body];
            int sent = 0;
            while (sent < all.Length)
                sent += await s.SendAsync(all.AsMemory(sent), SocketFlags.None, cts.Token);
            // FIN을 보낸 뒤 상대가 닫을 때까지 잠시 읽어 버린다 — 바로 닫으면 RST로 응답이 잘릴 수 있다
            s.Shutdown(SocketShutdown.Send);
            using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            // Draining lasts at most one second and is still bounded by the overall timeout.
            drainCts.CancelAfter(1000);
            var drain = new byte[512];
            // Any socket error or cancellation during the exchange is swallowed; the finally block
            // closes the socket either way.
            while (await s.ReceiveAsync(drain, SocketFlags.None, drainCts.Token) > 0) { }
        }
        catch { }
        finally { try { s.Close(); } catch { } }
    }

    /// <summary>
    /// Status codes not listed get the reason phrase Error.
    /// </summary>
    static string Reason(int code) => code switch
    {
        200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden",
        404 => "Not Found", 405 => "Method Not Allowed", 409 => "Conflict",
        413 => "Payload Too Large", 429 => "Too Many Requests", 503 => "Service Unavailable",
        _ => "Error"
    };
}
