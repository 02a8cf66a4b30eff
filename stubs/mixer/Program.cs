// Stand-in for a networked mixing desk, for running CuePlayer's mixer link and fader start
// without one. It is not a desk: it answers, on 127.0.0.1 only, what CuePlayer sends and reads,
// from a state of its own — channel names, mutes, solos, fader positions and meter levels.
//
//   dotnet MixerStandIn.dll x32|xair|wing [port]
//
// x32 / xair: OSC over UDP on the port (/xinfo, /meters subscriptions with level blobs, /xremote
// pushes, queries of names, mutes, solos and faders). wing: "WING?" discovery and the TCP meter
// request on port-1, OSC queries on the port, meter frames over UDP. With port 0 or none it picks
// free ports; the first line it prints is the OSC port.
//
// Lines on standard input change the desk, and changes are pushed to whoever asked for them:
//   fader /ch/03 0.75     a fader moves
//   scene 0.5             every input fader moves at once (a scene recall)
//   level /ch/05 -12      a channel's meter level, in dB
//   name /ch/01 사회자     a channel's name
//   mute /ch/02 1         a channel muted (0: unmuted)
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

var kind = args.Length > 0 ? args[0].ToLowerInvariant() : "x32";
var wing = kind == "wing";
int port = args.Length > 1 ? int.Parse(args[1]) : 0;
var loopback = IPAddress.Loopback;

UdpClient osc;
UdpClient? discovery = null;
TcpListener? meterRequests = null;
if (wing)
{
    // WING answers discovery and takes the meter request one port below its OSC port.
    for (int tries = 0; ; tries++)
    {
        int p = port != 0 ? port : Random.Shared.Next(20000, 60000);
        try
        {
            osc = new UdpClient(new IPEndPoint(loopback, p));
            discovery = new UdpClient(new IPEndPoint(loopback, p - 1));
            meterRequests = new TcpListener(loopback, p - 1);
            meterRequests.Start();
            break;
        }
        catch (SocketException) when (port == 0 && tries < 50) { }
    }
}
else osc = new UdpClient(new IPEndPoint(loopback, port));
int oscPort = ((IPEndPoint)osc.Client.LocalEndPoint!).Port;

var desk = new Desk(kind);
var meterSubs = new ConcurrentDictionary<(IPEndPoint To, string Bank), DateTime>();
var pushSubs = new ConcurrentDictionary<IPEndPoint, DateTime>();
var wingMeters = new ConcurrentDictionary<int, byte[]>();   // app's UDP port → meter id

void Reply(IPEndPoint to, string address, params object[] a)
{
    var data = Osc.Encode(address, a);
    try { osc.Send(data, data.Length, to); } catch (SocketException) { }
}

void Push(string address, object value)
{
    foreach (var (to, until) in pushSubs)
        if (until > DateTime.UtcNow) Reply(to, address, value);
}

// OSC: what the link asks.
new Thread(() =>
{
    var from = new IPEndPoint(IPAddress.Any, 0);
    while (true)
    {
        byte[] d;
        try { d = osc.Receive(ref from); } catch (SocketException) { continue; } catch (ObjectDisposedException) { return; }
        if (Osc.Decode(d) is not var (address, a)) continue;
        var to = new IPEndPoint(from.Address, from.Port);
        switch (address)
        {
            case "/xinfo" when !wing:
                Reply(to, "/xinfo", "127.0.0.1", desk.Name, desk.Model, "4.06");
                break;
            case "/meters" when a is [string bank]:
                meterSubs[(to, bank)] = DateTime.UtcNow.AddSeconds(10);
                break;
            case "/xremote":
                pushSubs[to] = DateTime.UtcNow.AddSeconds(10);
                break;
            default:
                if (a.Count == 0 && desk.Answer(address) is { } value) Reply(to, address, value);
                break;
        }
    }
}) { IsBackground = true }.Start();

if (wing)
{
    // Discovery: "WING?" → "WING,ip,name,model,serial,firmware", from the discovery port.
    new Thread(() =>
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] d;
            try { d = discovery!.Receive(ref from); } catch (SocketException) { continue; }
            if (!d.AsSpan().SequenceEqual("WING?"u8)) continue;
            var reply = Encoding.UTF8.GetBytes($"WING,127.0.0.1,{desk.Name},{desk.Model},S0001,3.0.5");
            discovery!.Send(reply, reply.Length, from);
        }
    }) { IsBackground = true }.Start();
    // The meter request over TCP: DF D1, then DF D3 D3 <UDP port> D4 <id> DC <collections> DE DF D1,
    // with DF escaped as DF DE. Renewals (DF D3 D4 <id> DF D1) keep the link; it ends when the
    // connection closes.
    new Thread(() =>
    {
        while (true)
        {
            var client = meterRequests!.AcceptTcpClient();
            new Thread(() =>
            {
                var stream = client.GetStream();
                var seen = new List<byte>();
                var buffer = new byte[4096];
                int? udpPort = null;
                try
                {
                    int n;
                    while ((n = stream.Read(buffer)) > 0)
                    {
                        seen.AddRange(buffer.AsSpan(0, n).ToArray());
                        if (udpPort == null && WingRequest(seen) is var (p, id))
                        {
                            udpPort = p;
                            wingMeters[p] = id;
                        }
                    }
                }
                catch (IOException) { }
                if (udpPort is { } gone) wingMeters.TryRemove(gone, out _);
                client.Dispose();
            }) { IsBackground = true }.Start();
        }
    }) { IsBackground = true }.Start();
}

// Meters, twenty times a second, to whoever subscribed.
new Thread(() =>
{
    using var sender = new UdpClient(new IPEndPoint(loopback, 0));
    while (true)
    {
        Thread.Sleep(50);
        foreach (var ((to, bank), until) in meterSubs)
        {
            if (until < DateTime.UtcNow) { meterSubs.TryRemove((to, bank), out _); continue; }
            Reply(to, bank, desk.MeterBlob(bank));
        }
        foreach (var (udpPort, id) in wingMeters)
        {
            var frame = desk.WingFrame(id);
            try { sender.Send(frame, frame.Length, new IPEndPoint(loopback, udpPort)); } catch (SocketException) { }
        }
    }
}) { IsBackground = true }.Start();

Console.WriteLine(oscPort);
Console.Out.Flush();

// Standard input: the desk's own changes.
string? line;
while ((line = Console.ReadLine()) != null)
{
    var w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length < 2) continue;
    switch (w[0])
    {
        case "fader" when w.Length == 3:
            Push(desk.SetFader(w[1], float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture)), desk.Fader(w[1]));
            break;
        case "scene":
            var v = float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture);
            foreach (var ch in desk.Inputs) Push(desk.SetFader(ch, v), v);
            break;
        case "level" when w.Length == 3:
            desk.Levels[w[1]] = float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture);
            break;
        case "name" when w.Length == 3:
            desk.Names[w[1]] = w[2];
            Push(desk.NameAddress(w[1]), w[2]);
            break;
        case "mute" when w.Length == 3:
            desk.Muted[w[1]] = w[2] == "1";
            Push(desk.MuteAddress(w[1]), desk.Answer(desk.MuteAddress(w[1]))!);
            break;
    }
}

// The UDP port and meter id in a WING meter request, once the whole frame has arrived.
static (int Port, byte[] Id)? WingRequest(List<byte> raw)
{
    var b = new List<byte>();
    for (int i = 0; i < raw.Count; i++)
    {
        if (raw[i] == 0xDF && i + 1 < raw.Count && raw[i + 1] == 0xDE) { b.Add(0xDF); i++; }
        else b.Add(raw[i]);
    }
    for (int i = 0; i + 9 < b.Count; i++)
        if (b[i] == 0xDF && b[i + 1] == 0xD3 && b[i + 2] == 0xD3 && b[i + 5] == 0xD4 && b[i + 10] == 0xDC)
            return ((b[i + 3] << 8) | b[i + 4], b.GetRange(i + 6, 4).ToArray());
    return null;
}

/// <summary>The desk's state, addressed by channel root: "/ch/03" on X32 and X Air, "/ch/3" on WING.</summary>
sealed class Desk
{
    public readonly string Kind;
    public string Name => Kind switch { "wing" => "Stand-in WING", "xair" => "Stand-in XR18", _ => "Stand-in X32" };
    public string Model => Kind switch { "wing" => "wing-rack", "xair" => "XR18", _ => "X32" };
    public readonly ConcurrentDictionary<string, string> Names = new();
    public readonly ConcurrentDictionary<string, bool> Muted = new();
    public readonly ConcurrentDictionary<string, float> Faders = new();
    public readonly ConcurrentDictionary<string, float> Levels = new();
    readonly int inputs;

    public Desk(string kind)
    {
        Kind = kind;
        inputs = kind switch { "wing" => 40, "xair" => 16, _ => 32 };
        Names[Ch(1)] = "사회자";
        Names[Ch(2)] = "축가";
        Muted[Ch(3)] = true;
    }

    string Ch(int n) => Kind == "wing" ? $"/ch/{n}" : $"/ch/{n:00}";
    public IEnumerable<string> Inputs => Enumerable.Range(1, inputs).Select(Ch);
    public string NameAddress(string root) => root + (Kind == "wing" ? "/name" : "/config/name");
    public string MuteAddress(string root) => root + (Kind == "wing" ? "/mute" : "/mix/on");
    public float Fader(string root) => Faders.GetValueOrDefault(root);
    public string SetFader(string root, float v) { Faders[root] = v; return root + "/mix/fader"; }

    /// <summary>The value a query reads, or null for an address the desk does not answer.</summary>
    public object? Answer(string address)
    {
        int cut = address.LastIndexOf('/');
        if (cut <= 0) return null;
        string root = address[..cut], leaf = address[(cut + 1)..];
        if (address.StartsWith("/-stat/solosw/") || address is "/-stat/selidx" or "/-stat/rtasource" or "/$ctl/$stat/selidx") return 0;
        if (address.EndsWith("/config/name")) return Names.GetValueOrDefault(address[..^"/config/name".Length], "");
        if (address.EndsWith("/mix/on")) return Muted.GetValueOrDefault(address[..^"/mix/on".Length]) ? 0 : 1;
        if (address.EndsWith("/mix/fader")) return Fader(address[..^"/mix/fader".Length]);
        return leaf switch
        {
            "name" => Names.GetValueOrDefault(root, ""),
            "mute" => Muted.GetValueOrDefault(root) ? 1 : 0,
            "$solo" => 0,
            _ => null,
        };
    }

    float Level(string root) => Levels.GetValueOrDefault(root, -120f);

    /// <summary>An OSC meter blob: a little-endian count, then linear floats (X32) or 1/256 dB
    /// shorts (X Air and the RTA bank). Input channels sit first, in order.</summary>
    public byte[] MeterBlob(string bank)
    {
        bool shorts = Kind == "xair" || bank == "/meters/15";
        int count = bank switch { "/meters/0" => 70, "/meters/15" => 100, _ => 96 };
        bool inputsHere = bank is "/meters/0" || Kind == "xair" && bank == "/meters/2";
        var blob = new byte[4 + count * (shorts ? 2 : 4)];
        BinaryPrimitives.WriteUInt32LittleEndian(blob, (uint)count);
        for (int i = 0; i < count; i++)
        {
            float db = inputsHere && i < inputs ? Level(Ch(i + 1)) : -120f;
            if (shorts) BinaryPrimitives.WriteInt16LittleEndian(blob.AsSpan(4 + i * 2), (short)(db * 256));
            else BinaryPrimitives.WriteSingleLittleEndian(blob.AsSpan(4 + i * 4), db <= -120 ? 0 : MathF.Pow(10, db / 20));
        }
        return blob;
    }

    /// <summary>A WING meter frame: the id, then 76 strips of eight big-endian Q8.8 words
    /// (inputs first; after the 48 inputs each strip's words start two later).</summary>
    public byte[] WingFrame(byte[] id)
    {
        var f = new byte[1220];
        id.CopyTo(f, 0);
        for (int s = 0; s < 76; s++)
        {
            short v = (short)((s < inputs ? Level(Ch(s + 1)) : -120f) * 256);
            int at = s * 8 + (s < 48 ? 0 : 2);
            BinaryPrimitives.WriteInt16BigEndian(f.AsSpan(4 + at * 2), v);
            BinaryPrimitives.WriteInt16BigEndian(f.AsSpan(4 + (at + 1) * 2), v);
        }
        return f;
    }
}

/// <summary>OSC 1.0 messages: the address, the type tags, and string, int, float and blob arguments.</summary>
static class Osc
{
    public static byte[] Encode(string address, params object[] args)
    {
        var d = new List<byte>();
        void Pad() { while (d.Count % 4 != 0) d.Add(0); }
        void Str(string s) { d.AddRange(Encoding.UTF8.GetBytes(s)); d.Add(0); Pad(); }
        void Be(uint v) { d.Add((byte)(v >> 24)); d.Add((byte)(v >> 16)); d.Add((byte)(v >> 8)); d.Add((byte)v); }
        Str(address);
        Str("," + string.Concat(args.Select(a => a switch { string => "s", int => "i", float => "f", _ => "b" })));
        foreach (var a in args)
            switch (a)
            {
                case string s: Str(s); break;
                case int i: Be((uint)i); break;
                case float f: Be(BitConverter.SingleToUInt32Bits(f)); break;
                case byte[] b: Be((uint)b.Length); d.AddRange(b); Pad(); break;
            }
        return d.ToArray();
    }

    public static (string Address, List<object> Args)? Decode(byte[] b)
    {
        int p = 0;
        string? Str()
        {
            int z = Array.IndexOf(b, (byte)0, p);
            if (z < 0) return null;
            var s = Encoding.UTF8.GetString(b, p, z - p);
            p = (z / 4 + 1) * 4;
            return s;
        }
        if (Str() is not { } address || !address.StartsWith('/')) return null;
        var args = new List<object>();
        if (p >= b.Length || Str() is not { } tags || !tags.StartsWith(',')) return (address, args);
        foreach (var t in tags[1..])
        {
            if (t == 's') { if (Str() is { } s) args.Add(s); else return null; }
            else if (p + 4 > b.Length) return null;
            else
            {
                uint v = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p));
                p += 4;
                if (t == 'i') args.Add((int)v);
                else if (t == 'f') args.Add(BitConverter.UInt32BitsToSingle(v));
                else return null;
            }
        }
        return (address, args);
    }
}
