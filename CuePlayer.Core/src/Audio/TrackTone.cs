using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace CuePlayer.Core.Audio;

/// <summary>
/// Per-track tone settings: four EQ bands (low / low-mid / high-mid / high) with a high-pass roll-off,
/// a mono switch, a compressor and a gate. Active stages are summarised in <see cref="Summary"/>.
/// </summary>
// Value semantics: properties are init-only, so a value can't be mutated after construction (replace it via
// `with`).
public sealed record TrackTone(
    double Low = 0, double High = 0, bool LowCut = false, bool Mono = false,
    bool EqEnabled = true, double LowFrequency = 120, double LowMid = 0, double LowMidFrequency = 350, double LowMidQ = 1,
    double HighMid = 0, double HighMidFrequency = 2500, double HighMidQ = 1, double HighFrequency = 6000,
    double LowCutFrequency = 80, int LowCutSlope = 12,
    bool CompEnabled = false, double CompThreshold = -18, double CompRatio = 3, double CompAttack = 10,
    double CompRelease = 150, double CompKnee = 6, double CompMakeup = 0,
    bool GateEnabled = false, double GateThreshold = -50, double GateRange = -40, double GateAttack = 1,
    double GateHold = 50, double GateRelease = 200)
{
    /// <summary>
    /// Gain bounds for every EQ band, applied by Sanitized. Max is also the upper limit for
    /// CompKnee and CompMakeup, so changing it moves those limits too.
    /// </summary>
    public const double Min = -12, Max = 12;   // dB per band

    /// <summary>Low band gain in dB.</summary>
    [JsonPropertyName("low")]     public double Low { get; init; } = Low;
    /// <summary>High band gain in dB.</summary>
    [JsonPropertyName("high")]    public double High { get; init; } = High;
    /// <summary>Whether the high-pass roll-off is on.</summary>
    [JsonPropertyName("lowCut")]  public bool LowCut { get; init; } = LowCut;
    /// <summary>Whether mono is on.</summary>
    [JsonPropertyName("mono")]    public bool Mono { get; init; } = Mono;
    /// <summary>Whether the EQ is on.</summary>
    [JsonPropertyName("eqEnabled")] public bool EqEnabled { get; init; } = EqEnabled;
    /// <summary>Frequency of band 1.</summary>
    [JsonPropertyName("lowFrequency")] public double LowFrequency { get; init; } = LowFrequency;
    /// <summary>Low-mid gain in dB.</summary>
    [JsonPropertyName("lowMid")] public double LowMid { get; init; } = LowMid;
    /// <summary>Frequency of band 2.</summary>
    [JsonPropertyName("lowMidFrequency")] public double LowMidFrequency { get; init; } = LowMidFrequency;
    /// <summary>Q/bandwidth of band 2.</summary>
    [JsonPropertyName("lowMidQ")] public double LowMidQ { get; init; } = LowMidQ;
    /// <summary>High-mid gain in dB.</summary>
    [JsonPropertyName("highMid")] public double HighMid { get; init; } = HighMid;
    /// <summary>Frequency of band 3.</summary>
    [JsonPropertyName("highMidFrequency")] public double HighMidFrequency { get; init; } = HighMidFrequency;
    /// <summary>Q/bandwidth of band 3.</summary>
    [JsonPropertyName("highMidQ")] public double HighMidQ { get; init; } = HighMidQ;
    /// <summary>High-band frequency.</summary>
    [JsonPropertyName("highFrequency")] public double HighFrequency { get; init; } = HighFrequency;
    /// <summary>High-pass cutoff frequency.</summary>
    [JsonPropertyName("lowCutFrequency")] public double LowCutFrequency { get; init; } = LowCutFrequency;
    /// <summary>High-pass slope in dB/octave.</summary>
    [JsonPropertyName("lowCutSlope")] public int LowCutSlope { get; init; } = LowCutSlope;

    /// <summary>Whether the compressor is on.</summary>
    [JsonPropertyName("compEnabled")]   public bool CompEnabled { get; init; } = CompEnabled;
    /// <summary>Compressor threshold in dB.</summary>
    [JsonPropertyName("compThreshold")] public double CompThreshold { get; init; } = CompThreshold;
    /// <summary>Compressor ratio.</summary>
    [JsonPropertyName("compRatio")]     public double CompRatio { get; init; } = CompRatio;
    /// <summary>Compressor attack in milliseconds.</summary>
    [JsonPropertyName("compAttack")]    public double CompAttack { get; init; } = CompAttack;
    /// <summary>Compressor release in milliseconds.</summary>
    [JsonPropertyName("compRelease")]   public double CompRelease { get; init; } = CompRelease;
    /// <summary>Compressor knee width in dB.</summary>
    [JsonPropertyName("compKnee")]      public double CompKnee { get; init; } = CompKnee;
    /// <summary>Compressor makeup gain in dB.</summary>
    [JsonPropertyName("compMakeup")]    public double CompMakeup { get; init; } = CompMakeup;

    /// <summary>Whether the gate is on.</summary>
    [JsonPropertyName("gateEnabled")]   public bool GateEnabled { get; init; } = GateEnabled;
    /// <summary>Gate opening threshold in dB.</summary>
    [JsonPropertyName("gateThreshold")] public double GateThreshold { get; init; } = GateThreshold;
    /// <summary>Gate floor attenuation in dB.</summary>
    [JsonPropertyName("gateRange")]     public double GateRange { get; init; } = GateRange;
    /// <summary>Gate attack in milliseconds.</summary>
    [JsonPropertyName("gateAttack")]    public double GateAttack { get; init; } = GateAttack;
    /// <summary>Gate hold in milliseconds.</summary>
    [JsonPropertyName("gateHold")]      public double GateHold { get; init; } = GateHold;
    /// <summary>Gate release in milliseconds.</summary>
    [JsonPropertyName("gateRelease")]   public double GateRelease { get; init; } = GateRelease;

    /// <summary>
    /// Record equality compares every field, so any parameter that differs from Flat makes this
    /// false, even a changed Q on a disabled EQ. A default-constructed TrackTone is never flat,
    /// because it has EqEnabled true and Flat has it false.
    /// </summary>
    [JsonIgnore] public bool IsFlat    => this == Flat;
    /// <summary>
    /// LowCut is not checked separately; it only counts here through EqEnabled.
    /// </summary>
    [JsonIgnore] public bool IsActive  => EqEnabled || CompEnabled || GateEnabled || Mono;
    /// <summary>Whether any enabled EQ band or the compressor's makeup adds gain.</summary>
    [JsonIgnore] public bool Boosts    => (EqEnabled && (Low > 0 || LowMid > 0 || HighMid > 0 || High > 0)) || (CompEnabled && CompMakeup > 0);

    /// <summary>Gains clamped to [<see cref="Min"/>,<see cref="Max"/>], non-finite→0 (flat), rounded to
    /// 0.1 dB. Other non-finite parameters fall back to their defaults, finite ones are clamped to their ranges;
    /// slopes other than 18 or 24 → 12. Booleans pass through.</summary>
    public TrackTone Sanitized() => this with
    {
        Low  = Math.Round((double.IsFinite(Low)  ? Math.Clamp(Low,  Min, Max) : 0) * 10, MidpointRounding.AwayFromZero) / 10,
        High = Math.Round((double.IsFinite(High) ? Math.Clamp(High, Min, Max) : 0) * 10, MidpointRounding.AwayFromZero) / 10,
        LowFrequency = double.IsFinite(LowFrequency) ? Math.Clamp(LowFrequency, 20, 20000) : 120,
        LowMid = Math.Round((double.IsFinite(LowMid) ? Math.Clamp(LowMid, Min, Max) : 0) * 10, MidpointRounding.AwayFromZero) / 10,
        LowMidFrequency = double.IsFinite(LowMidFrequency) ? Math.Clamp(LowMidFrequency, 20, 20000) : 350,
        LowMidQ = double.IsFinite(LowMidQ) ? Math.Clamp(LowMidQ, 0.3, 6) : 1,
        HighMid = Math.Round((double.IsFinite(HighMid) ? Math.Clamp(HighMid, Min, Max) : 0) * 10, MidpointRounding.AwayFromZero) / 10,
        HighMidFrequency = double.IsFinite(HighMidFrequency) ? Math.Clamp(HighMidFrequency, 20, 20000) : 2500,
        HighMidQ = double.IsFinite(HighMidQ) ? Math.Clamp(HighMidQ, 0.3, 6) : 1,
        HighFrequency = double.IsFinite(HighFrequency) ? Math.Clamp(HighFrequency, 20, 20000) : 6000,
        LowCutFrequency = double.IsFinite(LowCutFrequency) ? Math.Clamp(LowCutFrequency, 20, 300) : 80,
        CompThreshold = double.IsFinite(CompThreshold) ? Math.Clamp(CompThreshold, -40, 0) : -18,
        CompRatio = double.IsFinite(CompRatio) ? Math.Clamp(CompRatio, 1.5, 10) : 3,
        CompAttack = double.IsFinite(CompAttack) ? Math.Clamp(CompAttack, 1, 100) : 10,
        CompRelease = double.IsFinite(CompRelease) ? Math.Clamp(CompRelease, 20, 1000) : 150,
        CompKnee = double.IsFinite(CompKnee) ? Math.Clamp(CompKnee, 0, Max) : 6,
        CompMakeup = double.IsFinite(CompMakeup) ? Math.Clamp(CompMakeup, 0, Max) : 0,
        GateThreshold = double.IsFinite(GateThreshold) ? Math.Clamp(GateThreshold, -80, -20) : -50,
        GateRange = double.IsFinite(GateRange) ? Math.Clamp(GateRange, -80, 0) : -40,
        GateAttack = double.IsFinite(GateAttack) ? Math.Clamp(GateAttack, 0.1, 10) : 1,
        GateHold = double.IsFinite(GateHold) ? Math.Clamp(GateHold, 0, 500) : 50,
        GateRelease = double.IsFinite(GateRelease) ? Math.Clamp(GateRelease, 20, 1000) : 200,
        LowCutSlope = LowCutSlope is 12 or 18 or 24 ? LowCutSlope : 12,
    };

    /// <summary>This tone with the toggled effect's parameters reverted to defaults
    /// (<paramref name="eq"/> → EQ, roll-off and mono, otherwise compression and gate), leaving the other effect untouched.</summary>
    public TrackTone Resetting(bool eq)
    {
        // With eq true, the base is Flat and only the compressor and gate come from this, so EQ
        // gains, frequencies, Qs, LowCut, Mono and EqEnabled (false in Flat) are reset. With eq
        // false, the base is this and the compressor and gate come from Flat.
        var defaults = eq ? Flat : this;
        // The source of the compressor and gate fields, so always the opposite of defaults.
        var keep     = eq ? this : Flat;
        // This list must name every compressor and gate property. A new one left out would be
        // reset by an EQ reset and kept by a dynamics reset.
        return defaults with
        {
            CompEnabled = keep.CompEnabled, CompThreshold = keep.CompThreshold, CompRatio = keep.CompRatio,
            CompAttack = keep.CompAttack, CompRelease = keep.CompRelease, CompKnee = keep.CompKnee, CompMakeup = keep.CompMakeup,
            GateEnabled = keep.GateEnabled, GateThreshold = keep.GateThreshold, GateRange = keep.GateRange,
            GateAttack = keep.GateAttack, GateHold = keep.GateHold, GateRelease = keep.GateRelease,
        };
    }

    /// <summary>
    /// A short label list of the active stages for display, joined with " · ". When nothing is
    /// active, the result is an empty string.
    /// </summary>
    [JsonIgnore] public string Summary
    {
        // Built on each read, so it always matches the current values.
        get
        {
            // Counts bands with non-zero gain, whatever their frequency or Q. For example, Low 3
            // and High -2 give 2.
            var shaped = (Low != 0 ? 1 : 0) + (LowMid != 0 ? 1 : 0) + (HighMid != 0 ? 1 : 0) + (High != 0 ? 1 : 0);
            // Null entries are dropped by OfType<string>. For example, two shaped bands with the
            // compressor on give "EQ 2 · Comp". With EQ on, no gain and no low cut, the plain on
            // label is shown instead of a count. Once a low cut is present, the "Low Cut" entry
            // takes that place.
            return string.Join(" · ", new[]
            {
                EqEnabled && shaped > 0 ? $"EQ {shaped}" : EqEnabled && !LowCut ? "EQ 켬" : null,
                EqEnabled && LowCut ? "Low Cut" : null,
                CompEnabled ? "Comp" : null,
                GateEnabled ? "Gate" : null,
                Mono ? "Mono" : null,
            }.OfType<string>());
        }
    }

    // Band editor handles: per-band frequency/gain/Q in UI terms (0..3 = low/lowMid/highMid/high EQ bands, 4 = high-pass).
    public double Frequency(int band) => band switch { 0 => LowFrequency, 1 => LowMidFrequency, 2 => HighMidFrequency, 3 => HighFrequency, _ => LowCutFrequency };
    /// <summary>
    /// Any band index outside 0..3 is treated as the high-pass.
    /// </summary>
    public double Db(int band) => band switch { 0 => Low, 1 => LowMid, 2 => HighMid, 3 => High, _ => 0 };   // low-cut has no gain
    /// <summary>
    /// Only bands 1 and 2 store a Q. Bands 0, 3 and the high-pass report 1, and Band ignores a q
    /// given for them.
    /// </summary>
    public double Q(int band) => band switch { 2 => HighMidQ, 1 => LowMidQ, _ => 1 };                        // other bands have a fixed Q

    /// <summary>This tone with one band's frequency / gain / Q replaced (unspecified members keep
    /// their current value).</summary>
    public TrackTone Band(int band, double? frequency = null, double? db = null, double? q = null) => band switch
    {
        0 => this with { LowFrequency = frequency ?? LowFrequency, Low = db ?? Low },
        1 => this with { LowMidFrequency = frequency ?? LowMidFrequency, LowMid = db ?? LowMid, LowMidQ = q ?? LowMidQ },
        2 => this with { HighMidFrequency = frequency ?? HighMidFrequency, HighMid = db ?? HighMid, HighMidQ = q ?? HighMidQ },
        3 => this with { HighFrequency = frequency ?? HighFrequency, High = db ?? High },
        _ => this with { LowCutFrequency = frequency ?? LowCutFrequency },
    };

    /// <summary>
    /// Sets Low and High to 0 and takes every other parameter from the constructor defaults, but
    /// with the EQ switched off. This is the reference used by IsFlat and by Resetting.
    /// </summary>
    public static readonly TrackTone Flat = new(0, 0) { EqEnabled = false };
}
