using System.Linq;
namespace CuePlayer.Core;

/// <summary>
/// A local copy of one mixer channel's DSP settings--the gate, compressor and 4-band
/// parametric EQ you see on a DM7 channel--plus a gain/EQ/compressor response curve
/// you can actually draw. The full channel strip in miniature.
/// </summary>
public sealed record MixerChannel
{
    static readonly string[] NormalizedEnds = ["/f", "/g", "/q", "/hpf", "/thr", "/range", "/knee", "/attack", "/release", "/mgain"];

    /// <summary>
    /// Whether one incoming /ch/NN/... value is accepted. Ends with whether it's a
    /// normalized float (returned clamped to 0..1 rather than rejected) or an
    /// enumeration index (must already be a whole number in range; a raw float or an
    /// out-of-range index is rejected outright rather than being coerced).
    /// </summary>
    public static float? Validate(string key, object arg)
    {
        if (NormalizedEnds.Any(key.EndsWith))
        {
            // A small tolerance outside 0..1 absorbs float rounding from the sender. Those values
            // are then clamped rather than rejected.
            if (arg is not float f || !float.IsFinite(f) || f < -0.01f || f > 1.01f)
                return null;
            return Math.Clamp(f, 0, 1);
        }

        var i = arg switch
        {
            int n => n,
            float f when float.IsFinite(f) && MathF.Round(f) == f && MathF.Abs(f) < 1000 => (int?)f,
            _ => null,
        };
        if (i is null)
            return null;
        // Upper bounds match the tables: /type 0..5 (EqTypes), /ratio 0..11 (Ratios), gate mode
        // 0..4, HP slope 0..2. Every other integer key is an on/off switch, 0..1.
        var max = key.EndsWith("/type") ? 5 : key.EndsWith("/ratio") ? 11
            : key is "/gate/mode" ? 4 : key is "/preamp/hpslope" ? 2 : 1;
        return i < 0 || i > max ? null : i.Value;
    }

    /// <summary>
    /// Builds the denormalized DSP numbers from a <c>/ch/NN/...</c> -&gt; value map.
    /// Any value not present falls back to this record's own default, the same
    /// defaults an unpatched channel sits at; frequencies are log-scaled up from 20 Hz,
    /// levels are linear in dB, and enumerations are rounded indices.
    /// </summary>
    public static MixerChannel From(IReadOnlyDictionary<string, float> v)
    {
        var bands = new Band[4];
        // Each band falls back on its own default, so a map that covers only some bands still
        // keeps the usual 100/500/2000/8000 Hz layout for the rest.
        var defaults = new MixerChannel().Bands;
        for (int b = 0; b < 4; b++)
        {
            var pfx = $"/eq/{b + 1}/";
            var d = defaults[b];
            var type = VInt(pfx + "type") is { } tn ? Math.Clamp(tn, 0, 5) : d.Type;
            // Log scale over three decades: 0 gives 20 Hz, 0.5 gives about 632 Hz, 1 gives 20 kHz.
            var freq = VF(pfx + "f") is { } f ? 20 * Math.Pow(1000, f) : d.Freq;
            var gain = VF(pfx + "g") is { } g ? -15 + 30 * g : d.Gain;
            // Inverse log scale: 0 gives Q 10, 1 gives Q 0.3.
            var q = VF(pfx + "q") is { } qn ? 10 * Math.Pow(0.03, qn) : d.Q;
            bands[b] = new(type, freq, gain, q);
        }
        var preset = new MixerChannel
        {
            Loaded = v.Count > 0,
            HpKnown = HasAll(["/preamp/hpon", "/preamp/hpf"]),
            HpSlopeKnown = HasAll(["/preamp/hpslope"]),
            EqKnown = HasAll([.. new[] { "/eq/on" }.Concat(Enumerable.Range(1, 4).SelectMany(b => new[] { "type", "f", "g", "q" }.Select(x => $"/eq/{b}/{x}")))]),
            GateKnown = HasAll(["/gate/on", "/gate/mode", "/gate/thr", "/gate/range"]),
            DynKnown = HasAll(["/dyn/on", "/dyn/mode", "/dyn/thr", "/dyn/ratio", "/dyn/knee", "/dyn/attack", "/dyn/release", "/dyn/mgain"]),
            HpOn = VInt("/preamp/hpon") is { } hon && hon != 0,
            Hpf = VF("/preamp/hpf") is { } hf ? 20 * Math.Pow(20, hf) : 20,
            HpSlope = VInt("/preamp/hpslope") is { } hs ? Math.Clamp(hs, 0, 2) : 0,
            EqOn = VInt("/eq/on") is { } eon && eon != 0,
            Bands = bands,
            GateOn = VInt("/gate/on") is { } gon && gon != 0,
            GateMode = VInt("/gate/mode") is { } gm ? Math.Clamp(gm, 0, 4) : 3,
            GateThr = VF("/gate/thr") is { } gt ? -80 + 80 * gt : -80,
            GateRange = VF("/gate/range") is { } gr ? 3 + 57 * gr : 60,
            DynOn = VInt("/dyn/on") is { } don && don != 0,
            DynMode = VInt("/dyn/mode") is { } dm ? Math.Clamp(dm, 0, 1) : 0,
            DynThr = VF("/dyn/thr") is { } dt ? -60 + 60 * dt : 0,
            Ratio = VInt("/dyn/ratio") is { } rr ? Math.Clamp(rr, 0, 11) : 5,
            Knee = VF("/dyn/knee") is { } kn ? Math.Round(5 * kn) : 0,
            Attack = VF("/dyn/attack") is { } at ? Math.Round(120 * at) : 10,
            Release = VF("/dyn/release") is { } rl ? 5 * Math.Pow(800, rl) : 100,
            Makeup = VF("/dyn/mgain") is { } mg ? 24 * mg : 0,
        };
        return preset;

        double? VF(string k) => v.TryGetValue(k, out var f) ? f : null;
        // Rounding lets a float that holds an enumeration index map to the nearest whole index.
        int? VInt(string k) => v.TryGetValue(k, out var f) ? (int?)Math.Round((double)f) : null;
        bool HasAll(string[] keys) => keys.All(v.ContainsKey);
    }

    public sealed record Band(int Type = 2, double Freq = 1000, double Gain = 0, double Q = 2);

    public bool HpOn { get; init; }
    public double Hpf { get; init; } = 20;           // Hz
    public int HpSlope { get; init; }                // /preamp/hpslope: 0=12dB/oct, 1=18dB/oct, 2=24dB/oct
    public bool EqOn { get; init; }
    public Band[] Bands { get; init; } = [new(Type: 0, Freq: 100), new(Freq: 500), new(Freq: 2000), new(Type: 4, Freq: 8000)];
    public bool GateOn { get; init; }
    public int GateMode { get; init; } = 3;          // 0=EXP2 1=EXP3 2=EXP4 3=GATE 4=DUCK
    public double GateThr { get; init; } = -80;      // dBFS
    public double GateRange { get; init; } = 60;     // dB
    public bool DynOn { get; init; }
    public int DynMode { get; init; }                // /dyn/mode: 0=COMP 1=EXP
    public double DynThr { get; init; }              // dBFS, input level
    public int Ratio { get; init; } = 5;             // index into Ratios
    public double Knee { get; init; }
    public double Attack { get; init; } = 10;        // ms
    public double Release { get; init; } = 100;      // ms
    public double Makeup { get; init; }              // dB

    public bool Loaded { get; init; }
    public bool HpKnown { get; init; }
    public bool HpSlopeKnown { get; init; }
    public bool EqKnown { get; init; }
    public bool GateKnown { get; init; }
    public bool DynKnown { get; init; }

    public static readonly string[] EqTypes = ["LCut", "LShv", "PEQ", "VEQ", "HShv", "HCut"];
    public static readonly string[] Ratios = ["1.1", "1.3", "1.5", "2.0", "2.5", "3.0", "4.0", "5.0", "7.0", "10", "20", "100"];
    public static readonly string[] GateModes = ["EXP2", "EXP3", "EXP4", "GATE", "DUCK"];
    public static readonly string[] HpSlopes = ["12", "18", "24"];
    public static readonly string[] Suffixes =
    [
        "/preamp/hpon", "/preamp/hpf", "/preamp/hpslope", "/eq/on",
        .. Enumerable.Range(1, 4).SelectMany(b => new[] { "type", "f", "g", "q" }.Select(x => $"/eq/{b}/{x}")),
        "/gate/on", "/gate/mode", "/gate/thr", "/gate/range",
        "/dyn/on", "/dyn/mode", "/dyn/thr", "/dyn/ratio", "/dyn/knee", "/dyn/attack", "/dyn/release", "/dyn/mgain",
    ];

    /// <summary>Gate output level for an input level, per the selected mode.</summary>
    public double GateOut(double x)
    {
        if (!GateOn)
            return x;
        return GateMode switch
        {
            4 => x >= GateThr ? x - GateRange : x,
            >= 0 and <= 2 => x < GateThr ? Math.Max(GateThr + (x - GateThr) * (GateMode + 2), x - GateRange) : x,
            _ => x < GateThr ? x - GateRange : x,
        };
    }

    /// <summary>Compressor output level for an input level (reduction only; no attack/release dynamics).</summary>
    public double CompOut(double x)
    {
        if (!DynOn)
            return x;
        // The ratio strings are parsed with the invariant culture so "1.1" reads the same under a
        // comma-decimal locale. Ratio must index into Ratios, which means 0..11.
        var r = double.Parse(Ratios[Ratio], System.Globalization.CultureInfo.InvariantCulture);
        // Expander mode multiplies the distance below the threshold by the ratio, pushing quiet
        // signals further down instead of compressing loud ones.
        if (DynMode == 1)
            return (x < DynThr ? DynThr + (x - DynThr) * r : x) + Makeup;
        var k = Knee * 5;
        // The soft knee spans k dB centred on the threshold. The quadratic term is zero at x =
        // DynThr - k/2, so the curve meets the unity line there and joins the full-ratio line at
        // DynThr + k/2 without a step.
        return (k > 0 && Math.Abs(x - DynThr) <= k / 2
            ? x + (1 / r - 1) * (x - DynThr + k / 2) * (x - DynThr + k / 2) / (2 * k)
            : x > DynThr ? DynThr + (x - DynThr) / r : x)
            + Makeup;
    }

    /// <summary>Total HPF + EQ gain at a frequency, the curve an EQ graph draws.</summary>
    public double Response(double hz, bool eq = true)
    {
        double db = 0;
        if (HpOn)
            db += -10 * Math.Log10(1 + Math.Pow(Hpf / hz, 2 * (HpSlope + 2)));
        if (eq && EqOn)
            foreach (var b in Bands)
                db += BandDb(b, hz);
        return db;
    }

    /// <summary>Gain a single band contributes at a frequency, RBJ biquad 2*pi*f/fs, fs=48k.</summary>
    public static double BandDb(Band b, double hz)
    {
        // Capping at 21.6 kHz keeps w below pi (Nyquist at 48 kHz is 24 kHz), so sin(w) stays
        // positive and the biquad coefficients stay well-formed for bands set near the top of the
        // 20 Hz..20 kHz range.
        var w = 2 * Math.PI * Math.Min(b.Freq, 21600) / 48000;
        var cw = Math.Cos(w);
        var sw = Math.Sin(w);
        var amp = Math.Pow(10, b.Gain / 40);
        var al = sw / (2 * Math.Max(b.Q, .1));
        var rt = sw / 1.414;
        var alS = 2 * Math.Sqrt(amp) * sw / 1.414;
        var (b0, b1, b2, a0, a1, a2) = b.Type switch
        {
            0 => ((1 + cw) / 2, -(1 + cw), (1 + cw) / 2, 1 + rt, -2 * cw, 1 - rt),
            1 => (amp * (amp + 1 - (amp - 1) * cw + alS), 2 * amp * (amp - 1 - (amp + 1) * cw),
                amp * (amp + 1 - (amp - 1) * cw - alS), amp + 1 + (amp - 1) * cw + alS,
                -2 * (amp - 1 + (amp + 1) * cw), amp + 1 + (amp - 1) * cw - alS),
            4 => (amp * (amp + 1 + (amp - 1) * cw + alS), -2 * amp * (amp - 1 + (amp + 1) * cw),
                amp * (amp + 1 + (amp - 1) * cw - alS), amp + 1 - (amp - 1) * cw + alS,
                2 * (amp - 1 - (amp + 1) * cw), amp + 1 - (amp - 1) * cw - alS),
            5 => ((1 - cw) / 2, 1 - cw, (1 - cw) / 2, 1 + rt, -2 * cw, 1 - rt),
            _ => (1 + al * amp, -2 * cw, 1 - al * amp, 1 + al / amp, -2 * cw, 1 - al / amp),
        };
        var hw = 2 * Math.PI * hz / 48000;
        var chw = Math.Cos(hw);
        var shw = Math.Sin(hw);
        var chw2 = Math.Cos(2 * hw);
        var shw2 = Math.Sin(2 * hw);
        var nr = b0 + b1 * chw + b2 * chw2;
        var ni = -(b1 * shw + b2 * shw2);
        var dr = a0 + a1 * chw + a2 * chw2;
        var di = -(a1 * shw + a2 * shw2);
        // Both floors keep the log finite: a zero denominator or a zero-magnitude notch would
        // otherwise give infinity or NaN on the graph.
        return 10 * Math.Log10(Math.Max((nr * nr + ni * ni) / Math.Max(dr * dr + di * di, 1e-30), 1e-30));
    }
}
