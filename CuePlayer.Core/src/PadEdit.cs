using System.Globalization;
using System.Text.Json.Serialization;

namespace CuePlayer.Core;

/// Labels, stored values and levels of a key's boost.
public static class PadBoostInfo
{
    public static string Label(this PadBoost b) => b switch
    {
        PadBoost.Loud => "크게",
        PadBoost.Max => "최대",
        _ => "보통"
    };

    /// <summary>
    /// Boost level added to the pad, in dB.
    /// </summary>
    public static double Db(this PadBoost b) => b switch
    {
        PadBoost.Loud => 5,
        PadBoost.Max => 9,
        _ => 0
    };

    public static string Raw(this PadBoost b) => b switch
    {
        PadBoost.Loud => "loud",
        PadBoost.Max => "max",
        _ => "normal"
    };

    /// An unknown or absent stored value reads as loud.
    public static PadBoost Parse(string? raw) =>
        Enum.GetValues<PadBoost>().FirstOrDefault(b => b.Raw() == raw, PadBoost.Loud);
}

/// What striking a key that is already sounding does, and what the keys that
/// keep ringing do when a song or an announcement plays.
public static class PadModeInfo
{
    public static string Label(this PadRepress r) => r == PadRepress.Restart ? "처음부터" : "멈춤";

    public static string Raw(this PadRepress r) => r == PadRepress.Restart ? "restart" : "stop";

    /// <summary>
    /// Anything other than restart, null included, reads as stop.
    /// </summary>
    public static PadRepress ParseRepress(string? raw) => raw == "restart" ? PadRepress.Restart : PadRepress.Stop;

    public static string Label(this PadSwitch s) => s == PadSwitch.Cut ? "바로 멈춤" : "짧게 줄여 멈춤";

    public static string Raw(this PadSwitch s) => s == PadSwitch.Cut ? "cut" : "fade";

    /// How long a key takes to leave the air.
    public static double Seconds(this PadSwitch s) => s == PadSwitch.Cut ? 0.05 : 0.3;

    /// <summary>
    /// Anything other than cut reads as fade.
    /// </summary>
    public static PadSwitch ParseSwitch(string? raw) => raw == "cut" ? PadSwitch.Cut : PadSwitch.Fade;
}

/// Where a key sounds from and over how much, stored in the pad file.
public sealed record PadEdit
{
    public static readonly PadEdit None = new();

    /// The level range the slider and the numeric fields both allow.
    public const double GainMin = -20, GainMax = 10;
    /// <summary>
    /// Six hours is the longest Start or End; a fade lasts at most 20 s.
    /// </summary>
    public const double MaxSeconds = 6 * 3600, MaxFade = 20;

    public double Start { get; init; }
    public double? End { get; init; }
    public double FadeIn { get; init; }
    public double FadeOut { get; init; }
    public double GainDB { get; init; }
    public bool Loop { get; init; }

    [JsonIgnore]
    public bool IsEmpty => this == None;

    /// Whether this changes anything at all — loudness or timing.
    [JsonIgnore]
    public bool ChangesSound => Start > 0 || End != null || FadeIn > 0 || FadeOut > 0 || GainDB != 0;

    /// Two edits with the same fingerprint sound the same.
    [JsonIgnore]
    public string Fingerprint => IsEmpty ? ""
        : string.Create(CultureInfo.InvariantCulture,
            $"|e{Start:0.000}|{End ?? -1:0.000}|{FadeIn:0.000}|{FadeOut:0.000}|{GainDB:0.00}|{(Loop ? 1 : 0)}");

    /// Each value held to its own range and to real numbers.
    public PadEdit Normalized() => this with
    {
        Start = Math.Clamp(double.IsFinite(Start) ? Start : 0, 0, MaxSeconds),
        End = End is { } e && double.IsFinite(e) && e > 0 ? Math.Min(e, MaxSeconds) : null,
        FadeIn = Math.Clamp(double.IsFinite(FadeIn) ? FadeIn : 0, 0, MaxFade),
        FadeOut = Math.Clamp(double.IsFinite(FadeOut) ? FadeOut : 0, 0, MaxFade),
        GainDB = Math.Clamp(double.IsFinite(GainDB) ? GainDB : 0, GainMin, GainMax),
    };
}
