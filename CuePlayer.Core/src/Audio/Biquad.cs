/*
 * Builds second-order filter coefficient sets (high-pass, low and high shelf, peak, and a
 * first-order high-pass in biquad form) from a frequency, a gain and the sample rate, each divided
 * through by a0 in Make. Section maps a slot index to one stage of a track's tone settings, so a
 * caller can run six sections in series. Approach moves one set part of the way toward another for
 * ramping, and ResponseDb evaluates the magnitude at one frequency. Shelves and peaks with 0 dB
 * gain return Bypass.
 */
namespace CuePlayer.Core.Audio;

using System;

/// <summary>
/// One second-order section's coefficients. Coefficients use the usual a0 = 1 normalisation.
/// </summary>
public readonly record struct Biquad(float B0, float B1, float B2, float A1, float A2)
{
    public const double LowCutHz = 80, LowShelfHz = 120, HighShelfHz = 6000;

    /// <summary>
    /// Identity section: B0 = 1 and all other coefficients are 0, so y = x; callers test for it
    /// with record equality to skip a stage.
    /// </summary>
    public static readonly Biquad Bypass = new(1, 0, 0, 0, 0);
    public static Biquad HighPass(double f, double rate, double q = 0.7071)
    {
        // s is the cookbook alpha, sin(w)/(2q); q = 0.7071 gives a Butterworth response.
        double w = 2 * Math.PI * f / rate, c = Math.Cos(w), s = Math.Sin(w) / (2 * q);
        return Make((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + s, -2 * c, 1 - s);
    }

    public static Biquad LowShelf(double f, double db, double rate)
    {
        if (db == 0) return Bypass;
        // a = 10^(db/40) is the square root of the linear gain, so +6 dB gives a ≈ 1.41; s is
        // alpha for a shelf slope of 1.
        double a = Math.Pow(10, db / 40), w = 2 * Math.PI * f / rate, c = Math.Cos(w);
        double s = Math.Sin(w) / 2 * Math.Sqrt(2), b = 2 * Math.Sqrt(a) * s;
        return Make(a * (a + 1 - (a - 1) * c + b), 2 * a * (a - 1 - (a + 1) * c), a * (a + 1 - (a - 1) * c - b),
            a + 1 + (a - 1) * c + b, -2 * (a - 1 + (a + 1) * c), a + 1 + (a - 1) * c - b);
    }

    public static Biquad HighShelf(double f, double db, double rate)
    {
        if (db == 0) return Bypass;
        double a = Math.Pow(10, db / 40), w = 2 * Math.PI * f / rate, c = Math.Cos(w);
        double s = Math.Sin(w) / 2 * Math.Sqrt(2), b = 2 * Math.Sqrt(a) * s;
        return Make(a * (a + 1 + (a - 1) * c + b), -2 * a * (a - 1 + (a + 1) * c), a * (a + 1 + (a - 1) * c - b),
            a + 1 - (a - 1) * c + b, 2 * (a - 1 - (a + 1) * c), a + 1 - (a - 1) * c - b);
    }

    public static Biquad Peak(double f, double db, double q, double rate)
    {
        if (db == 0) return Bypass;
        // The boost or cut at f equals db, and q sets the width.
        double a = Math.Pow(10, db / 40), w = 2 * Math.PI * f / rate, s = Math.Sin(w) / (2 * q), c = Math.Cos(w);
        return Make(1 + s * a, -2 * c, 1 - s * a, 1 + s / a, -2 * c, 1 - s / a);
    }

    /// <summary>A first-order high-pass written as a biquad section (the real pole of the 18 dB slope).</summary>
    public static Biquad FirstHighPass(double f, double rate)
    {
        // Bilinear transform with k = tan(pi·f/rate); b2 and a2 are zero, so the section is first
        // order.
        double k = Math.Tan(Math.PI * f / rate);
        return Make(1, -1, 0, 1 + k, k - 1, 0);
    }

    public static Biquad Section(int i, TrackTone t, double rate)
    {
        if (!t.EqEnabled) return Bypass;

        // Frequencies are capped at 0.45 × rate, below Nyquist, so w stays under pi; at 48000 Hz
        // the cap is 21600 Hz. Slots 0 and 1 form the low cut: 12 dB uses one Q 0.7071 stage, 18
        // dB a Q 1.0 stage plus the first-order one, and 24 dB a Q 0.541 and Q 1.307 pair. Index 5
        // or above yields the high shelf.
        double limit = Math.Min(t.LowCutFrequency, rate * 0.45);
        return i switch
        {
            0 => t.LowCut ? HighPass(limit, rate, t.LowCutSlope == 18 ? 1.0 : t.LowCutSlope == 24 ? 0.5411961001 : 0.7071) : Bypass,
            1 => t.LowCut && t.LowCutSlope != 12
                 ? (t.LowCutSlope == 18 ? FirstHighPass(limit, rate) : HighPass(limit, rate, 1.3065629649))
                 : Bypass,
            2 => LowShelf(Math.Min(t.LowFrequency, rate * 0.45), t.Low, rate),
            3 => Peak(Math.Min(t.LowMidFrequency, rate * 0.45), t.LowMid, t.LowMidQ, rate),
            4 => Peak(Math.Min(t.HighMidFrequency, rate * 0.45), t.HighMid, t.HighMidQ, rate),
            _ => HighShelf(Math.Min(t.HighFrequency, rate * 0.45), t.High, rate),
        };
    }

    /// <summary>
    /// Each coefficient covers 1/n of the remaining gap; when n counts down to 1, the last call
    /// lands exactly on t (n = 2 takes half, n = 1 takes the rest).
    /// </summary>
    public Biquad Approach(Biquad t, float n)
        => new(B0 + (t.B0 - B0) / n, B1 + (t.B1 - B1) / n, B2 + (t.B2 - B2) / n, A1 + (t.A1 - A1) / n, A2 + (t.A2 - A2) / n);

    /// <summary>
    /// Normalises so the filter runs with a0 = 1, then narrows to float.
    /// </summary>
    static Biquad Make(double b0, double b1, double b2, double a0, double a1, double a2)
        => new((float)(b0 / a0), (float)(b1 / a0), (float)(b2 / a0), (float)(a1 / a0), (float)(a2 / a0));

    /// <summary>Closed-form magnitude response in dB.</summary>
    public double ResponseDb(double f, double rate)
    {
        static double Mag(double c0, double c1, double c2, double w)
        {
            double real = c0 + c1 * Math.Cos(w) + c2 * Math.Cos(2 * w);
            double imag = -(c1 * Math.Sin(w) + c2 * Math.Sin(2 * w));
            return Math.Sqrt(real * real + imag * imag);
        }

        double w = 2 * Math.PI * f / rate;
        // Ratio of numerator to denominator magnitude on the unit circle, in dB; Bypass gives 0
        // dB.
        return 20 * Math.Log10(Mag(B0, B1, B2, w) / Mag(1, A1, A2, w));
    }
}
