/*
 * Builds and parses OSC 1.0 packets with string, int32, float32 and blob arguments, all big-endian
 * and padded to four bytes. It also gates which addresses and argument shapes may go out to a live
 * mixer, using the fader-channel and Wing-query checks. Meter blobs are read little-endian, unlike
 * the OSC framing, and converted to dB. The records describe a discovered mixer and the strips and
 * groups shown for it. A mixer's family comes from its model text, with the port as a fallback.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CuePlayer.Core;

/// <summary>
/// OSC 1.0 — X32/M32, XR, MR 계열(10024)과 Wing(2223) 공용. 이 앱에 필요한 최소 집합만 구현합니다.
/// </summary>
public static class Osc
{
    public const string WingSelIdx = "/$ctl/$stat/selidx";

    public static byte[] Encode(string address, params object[] args)
    {
        var d = new System.Collections.Generic.List<byte>();
        // Writes the UTF-8 bytes plus at least one null, then pads to a multiple of four, so
        // "/xinfo" (6 bytes) takes 8 bytes and an 8-byte string takes 12.
        void Str(string s)
        {
            d.AddRange(Encoding.UTF8.GetBytes(s)); d.Add(0);
            while (d.Count % 4 != 0) d.Add(0);
        }
        // Writes the value big-endian, most significant byte first, as OSC requires for int and
        // float arguments.
        void Be(uint v) { d.Add((byte)(v >> 24)); d.Add((byte)(v >> 16)); d.Add((byte)(v >> 8)); d.Add((byte)v); }
        Str(address);
        // The type-tag string is built before any argument is written, so an unsupported argument
        // type throws before the arguments go out. For example, ("x", 1, 0.5f) gives ",sif".
        Str("," + string.Concat(args.Select(a => a is string ? "s" : a is int ? "i" : a is float ? "f" : a is byte[] ? "b" : throw new ArgumentException("OSC 인자"))));
        foreach (object a in args)
        {
            switch (a)
            {
                case string s: Str(s); break;
                case int i: Be((uint)i); break;
                case float f: Be(BitConverter.SingleToUInt32Bits(f)); break;
                case byte[] b:
                    // OSC `b` 블롭: 32비트 길이 프리픽스 + 원시 바이트 + 4바이트 패딩 (길이 프리픽스는 패딩에 포함하지 않음)
                    Be((uint)b.Length); d.AddRange(b);
                    while (d.Count % 4 != 0) d.Add(0);
                    break;
            }
        }
        return d.ToArray();
    }

    /// <summary>OSC 메시지 → (address, 인자). 실패하면 null.</summary>
    public static (string Address, List<object> Args)? Decode(ReadOnlySpan<byte> b)
    {
        int p = 0;
        static string? Str(ReadOnlySpan<byte> b, ref int p)
        {
            if (p >= b.Length) return null;
            int n = b[p..].IndexOf((byte)0);
            if (n < 0) return null;
            n += p;
            string s = Encoding.UTF8.GetString(b.Slice(p, n - p));
            // Skips the null and its padding: a null at offset 6 or 7 moves p to 8, and a null at
            // offset 8 moves it to 12. The padding bytes themselves are not checked.
            p = (n / 4 + 1) * 4;
            return s;
        }
        static uint? U32(ReadOnlySpan<byte> b, ref int p)
        {
            if (p + 4 > b.Length) return null;
            uint v = (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]);
            p += 4; return v;
        }
        // A first string that is missing or doesn't start with '/' makes the whole decode fail.
        if (Str(b, ref p) is not { } a || !a.StartsWith('/')) return null;
        var args = new List<object>();
        // A message that ends after its address, or whose second string doesn't start with ',',
        // still decodes with no arguments instead of failing.
        if (p >= b.Length) return (a, args);
        if (Str(b, ref p) is not { } tags || !tags.StartsWith(',')) return (a, args);
        foreach (char tag in tags[1..])
        {
            switch (tag)
            {
                case 's': if (Str(b, ref p) is not { } s) return null; args.Add(s); break;
                case 'i': if (U32(b, ref p) is not { } i) return null; args.Add((int)i); break;
                case 'f': if (U32(b, ref p) is not { } f) return null; args.Add(BitConverter.UInt32BitsToSingle(f)); break;
                // 블롭 길이만큼 p를 건너뜁니다 — 길이가 남은 버퍼보다 크면 파싱 불가.
                case 'b':
                    // The length is compared as a uint against the bytes left, so an oversized
                    // prefix fails here before the cast to int.
                    if (U32(b, ref p) is not { } blen || blen > b.Length - p) return null;
                    int n = (int)blen;
                    args.Add(b.Slice(p, n).ToArray());
                    // Clamped to the buffer end, so a blob at the very end may omit its trailing
                    // padding.
                    p = Math.Min((p + n + 3) / 4 * 4, b.Length);
                    break;
                // Any tag outside s, i, f and b rejects the whole message, because later offsets
                // could not be known.
                default: return null;
            }
        }
        return (a, args);
    }

    // ---- 주소 타입별 화이트리스트: 대상 주소 + 인자 형태까지 이중 검증 ----

    /// <summary>라이브 믹서로 보낼 수 있는 OSC 메시지인지.</summary>
    public static bool AllowedToSend(string address, object[] args) => address switch
    {
        "/xinfo" or "/xremote" or "/-stat/selidx" or "/-stat/rtasource" or WingSelIdx => args.Length == 0,
        "/meters" => args is [string s] && s.StartsWith("/meters/"),
        _ when args.Length != 0 => false,
        _ when IsWingQuery(address) || address.EndsWith("/config/name") || address.EndsWith("/mix/on")
            || address.StartsWith("/-stat/solosw/") || IsFaderAddress(address) => true,
        _ when address.StartsWith("/ch/") => MixerChannel.Suffixes.Any(x => address.EndsWith(x) && address.Length == 6 + x.Length),
        _ => false,
    };

    // ---- 믹서 ----

    /// <summary>`/ch/01/mix/fader` 같은 페이더 주소 판별.</summary>
    public static bool IsFaderAddress(string address) =>
        address.EndsWith(FaderSuffix) && IsFaderChannel(address[..^FaderSuffix.Length]);

    // `/ch/nn/…`(32채널), `/auxin/nn/…`(8채널), `/rtn/aux` 끝에 붙는 페이더 주소 조각.
    public const string FaderSuffix = "/mix/fader";

    /// <summary>`/ch/01`–`/ch/32`, `/auxin/01`–`/auxin/08`, `/rtn/aux` 중 하나인지.</summary>
    public static bool IsFaderChannel(string p)
    {
        // Needs exactly two digits within range: "/ch/07" passes, while "/ch/7" and "/ch/33" fail,
        // and "/auxin/09" fails against its limit of 8.
        foreach (var (prefix, max) in new[] { ("/ch/", 32), ("/auxin/", 8) })
        {
            if (p.StartsWith(prefix))
            {
                string n = p[prefix.Length..];
                return n.Length == 2 && n.All(char.IsAsciiDigit) && int.Parse(n) is >= 1 && int.Parse(n) <= max;
            }
        }
        return p == "/rtn/aux";
    }

    /// <summary>Wing의 채널 이름·뮤트·솔로 주소(`/ch/1/name` 등)인지.</summary>
    public static bool IsWingQuery(string address)
    {
        string[] a = address.Split('/');
        // The index must be a plain decimal without sign, spaces or leading zeros, checked by
        // round-tripping through ToString. So "/ch/1/name" passes but "/ch/01/name" does not, and
        // "/bus/17/mute" fails against the bus limit of 16.
        bool b = a.Length == 4 && a[0].Length == 0
            && int.TryParse(a[2], System.Globalization.NumberStyles.None, null, out int n) && n.ToString() == a[2]
            && WingKinds.TryGetValue(a[1], out int max) && n >= 1 && n <= max
            && a[3] is "name" or "mute" or "$solo";
        return b;
    }

    public static readonly Dictionary<string, int> MeterMinCount = new()
    {
        ["/meters/0"] = 70,
        ["/meters/1"] = 96,
        ["/meters/15"] = 100,
    };

    /// <summary>미터 블롭(개수 + float32 또는 int16 배열)을 dB로. int16은 1/256 dB 단위.</summary>
    public static float[]? MeterDb(byte[] blob, bool int16)
    {
        if (blob.Length < 4) return null;
        // Read as a long, so count * 2 below cannot overflow.
        long count = BinaryPrimitives.ReadUInt32LittleEndian(blob);
        var body = blob.AsSpan(4);
        if (int16)
        {
            int n = body.Length / 2;
            // In int16 mode the count may equal the value count or half of it, rounded up. A
            // 10-byte body holds 5 values and accepts a count of 5 or 3. Each value is in 1/256 dB
            // steps, so -2560 gives -10 dB.
            if (body.Length % 2 != 0 || count != n && count * 2 != n && count * 2 != n + 1) return null;
            var r = new float[n];
            for (int i = 0; i < n; i++) r[i] = BinaryPrimitives.ReadInt16LittleEndian(body.Slice(i * 2, 2)) / 256f;
            return r;
        }
        if (body.Length % 4 != 0 || count != body.Length / 4) return null;
        var db = new float[body.Length / 4];
        for (int i = 0; i < db.Length; i++)
        {
            float lin = BinaryPrimitives.ReadSingleLittleEndian(body.Slice(i * 4, 4));
            // Float values are linear: 1.0 gives 0 dB and 2.0 gives about 6.02 dB, capped at 12.
            // NaN, infinities and anything at or below 1e-6 become -120.
            db[i] = float.IsFinite(lin) && lin > 1e-6f ? MathF.Min(20 * MathF.Log10(lin), 12) : -120;
        }
        return db;
    }

    /// <summary>
    /// Highest valid index for each Wing strip kind, used by IsWingQuery.
    /// </summary>
    static readonly Dictionary<string, int> WingKinds = new() { ["ch"] = 40, ["aux"] = 8, ["bus"] = 16, ["main"] = 4, ["mtx"] = 8 };
}

/// <summary>발견된 믹서 한 대.</summary>
public sealed record MixerInfo(string Host, int Port, string Name, string Model, string Version)
{
    public MixerFamily Family => FamilyOf(Model, Port);

    public string Key => $"{Host}:{Port}";

    public static bool IsKnownModel(string model)
    {
        string m = model.ToUpperInvariant();
        // Matching is case-insensitive, by model prefix or by the contained words XAIR, X AIR and
        // WING.
        return new[] { "X32", "M32", "XR", "MR", "X18", "NGC" }.Any(m.StartsWith)
            || m.Contains("XAIR") || m.Contains("X AIR") || m.Contains("WING");
    }

    /// <summary>
    /// Wing models are named from "compact" or "rack" appearing anywhere in the model text,
    /// ignoring case; every other family shows its raw model.
    /// </summary>
    public string DisplayModel => Family == MixerFamily.Wing
        ? Model.Contains("compact", StringComparison.OrdinalIgnoreCase) ? "WING Compact"
        : Model.Contains("rack", StringComparison.OrdinalIgnoreCase) ? "WING Rack"
        : "WING"
        : Model;

    /// <summary>
    /// Joins model, name and host with " · " and drops empty parts. The name is also blanked when
    /// it repeats the model, so a mixer named "X32" shows as "X32 · host".
    /// </summary>
    public string Label => string.Join(" · ",
        new[] { DisplayModel, Name == Model || Name == DisplayModel ? "" : Name, Host }.Where(s => s.Length > 0));

    public static MixerFamily FamilyOf(string model, int port)
    {
        string m = model.ToUpperInvariant();
        // Checked in order Wing, then XAir, then X32, so "NGC…" maps to Wing and "XR18" to XAir.
        // Only an unrecognised model falls back to the port.
        if (m.StartsWith("NGC") || m.Contains("WING")) return MixerFamily.Wing;
        if (m.StartsWith("XR") || m.StartsWith("X18") || m.StartsWith("MR") || m.Contains("XAIR") || m.Contains("X AIR")) return MixerFamily.XAir;
        if (m.StartsWith("X32") || m.StartsWith("M32")) return MixerFamily.X32;
        return port switch
        {
            10024 => MixerFamily.XAir,
            2223 => MixerFamily.Wing,
            _ => MixerFamily.X32,
        };
    }
}

/// <summary>믹서의 채널 스트립 하나 — 이름 주소와 미터 위치, 뮤트·솔로·선택 정보.</summary>
public sealed record MixerStrip(string Label, string NameAddress, int Stream, int Index)
{
    public string? Mute { get; init; }
    public int? Solo { get; init; }
    public string? SoloAddress { get; init; }
    public int? Sel { get; init; }
}

/// <summary>제목이 붙은 스트립 묶음.</summary>
public sealed record MixerGroup(string Title, params MixerStrip[] Strips);
