using System.Buffers.Binary;
using System.Net.Sockets;
namespace CuePlayer.Core;
/// <summary>
/// Wing's meter protocol: the discovery datagram and its reply, the meter request naming the
/// UDP port the meters come back on, its renewal, and decoding of the meter datagrams into one
/// level per strip.
/// </summary>
public static class WingProto
{
    public const string Stream = "wing";
    public const int DiscoveryPort = 2222, OscPort = 2223, Strips = 76, WordsPerStrip = 8,
                     InputStrips = 48, PacketSize = 1220;
    public static readonly byte[] Discovery = "WING?"u8.ToArray();

    /// <summary>Collection ids of the meter request, each with the number of index bytes that
    /// follow it.</summary>
    private static readonly (byte Id, int Words)[] Collection =
        [(160, 40), (161, 8), (162, 16), (163, 4), (164, 8)];
    /// <summary>
    /// A 0xDF inside data is doubled to 0xDF 0xDE, so it cannot be read as the start of a frame
    /// marker.
    /// </summary>
    private static IEnumerable<byte> Escaped(IEnumerable<byte> b)
        => b.SelectMany(x => x == 0xDF ? (byte[])[0xDF, 0xDE] : [x]);
    public static byte[] Request(int udpPort, byte[] id)
    {
        var f = new List<byte> { 0xDF, 0xD3, 0xD3 };
        // The UDP port is sent high byte first, and a 0xDF byte inside it is escaped like any
        // other 0xDF in the data.
        f.AddRange(Escaped([(byte)(udpPort >> 8), (byte)udpPort]));
        f.Add(0xD4); f.AddRange(Escaped(id)); f.Add(0xDC);
        // Each collection id is followed by its index bytes 0 to n-1; 40+8+16+4+8 adds up to 76,
        // the number of strips.
        foreach (var (k, n) in Collection) { f.Add(k); for (int i = 0; i < n; i++) f.Add((byte)i); }
        f.AddRange([0xDE, 0xDF, 0xD1]);
        return [.. f];
    }
    /// <summary>The renewal frame: the escaped id followed by 0xDF 0xD1.</summary>
    public static byte[] Renew(byte[] id)
    {
        var f = new List<byte> { 0xDF, 0xD3, 0xD4 };
        f.AddRange(Escaped(id));
        f.AddRange([0xDF, 0xD1]);
        return [.. f];
    }
    /// <summary>Each strip's level: the larger of its two Q8.8 words, floored at -120 dB and
    /// capped at 12 dB. Null when the packet is not a meter packet for this id.</summary>
    public static float[]? Levels(byte[] b, byte[] id)
    {
        // Only a datagram of exactly 1220 bytes that starts with this link's 4-byte id is a meter
        // packet; anything else is ignored.
        if (b.Length != PacketSize || id.Length != 4 ||
            b[0] != id[0] || b[1] != id[1] || b[2] != id[2] || b[3] != id[3]) return null;
        // Each word is signed big-endian Q8.8, for example 0xF400 is -3072 / 256, which gives -12
        // dB; the words start after the 4-byte id.
        float W(int i) => BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(4 + i * 2, 2)) / 256f;
        var s = new float[Strips];
        for (int i = 0; i < Strips; i++)
        {
            // Input strips start at word i*8; the strips after them are shifted 2 more words, so
            // strip 48 starts at word 386.
            int at = i * WordsPerStrip + (i < InputStrips ? 0 : 2);
            float v = Math.Max(W(at), W(at + 1));
            // The floor at -120 dB also catches the most negative word, 0x8000, which is -128.
            s[i] = v < -120f ? -120f : Math.Min(v, 12f);
        }
        return s;
    }
    /// <summary>The discovery reply: "WING,&lt;ip&gt;,&lt;name&gt;,&lt;model&gt;,&lt;serial&gt;,&lt;firmware&gt;".</summary>
    public static (string Name, string Model, string Firmware)? ParseReply(byte[] b)
    {
        // A reply larger than 400 bytes is rejected before it is decoded; this check and the
        // 64-byte field limit bound the strings that get returned.
        if (b.Length > 400 || !b.AsSpan().StartsWith("WING,"u8)) return null;
        var f = System.Text.Encoding.UTF8.GetString(b).Split(',');
        // The firmware is optional and becomes an empty string when the reply has fewer than six
        // fields.
        return f.Length < 4 || f.Any(x => System.Text.Encoding.UTF8.GetByteCount(x) > 64)
            ? null : (f[2], f[3], f.Length > 5 ? f[5] : "");
    }
    /// <summary>
    /// Each id byte is between 1 and 46, so it is never 0xDF and needs no escaping.
    /// </summary>
    public static byte[] NewId() => [.. Enumerable.Range(0, 4).Select(_ => (byte)Random.Shared.Next(1, 47))];
}
