/*
 * Renders a real-time analyser and holds the monitor panel switches. RtaVisual maps 1/6-octave
 * band levels onto a plot rectangle: a linear vertical scale from −72 dB at the bottom to 0 dB at
 * the top, and a log horizontal axis spanning three decades from 20 Hz. Draw combines Bar, Y and
 * Gradient to paint one bar and one hold tick per band. MonitorOptions reads and writes seven
 * boolean switches in a settings store and raises Changed after each write.
 */
using System.Windows;
using System.Windows.Media;
using CuePlayer.Core;
using CuePlayer.Core.Audio;

namespace CuePlayer.App;

// RTA visual — colour-ramped gradient bars on a log-frequency axis.
internal static class RtaVisual
{
    // Colour-stop ramp for the RTA bars by dB depth: 0 … −6 −15 −30 −45 −60 −72
    internal static readonly int[] Colors = { 0xF15459, 0xF15459, 0xEBC64D, 0x38CE85, 0x35C6DA, 0x3698FF, 0x3698FF };
    internal static readonly double[] Levels = { 0, -6, -15, -30, -45, -60, -72 }; // dB height of each stop

    internal static LinearGradientBrush Gradient(Rect plot, double opacity = 1)
    {
        var stops = new GradientStopCollection();
        for (int i = 0; i < Levels.Length; i++)
            stops.Add(new GradientStop(MonitorColors.Rgb(Colors[i]), -Levels[i] / 72.0));
        // Absolute mapping ties the gradient to plot.Top…Bottom, so each colour lands at the same
        // height that Y gives its dB value.
        var b = new LinearGradientBrush(stops, new Point(0, plot.Top), new Point(0, plot.Bottom))
        { MappingMode = BrushMappingMode.Absolute, Opacity = opacity };
        b.Freeze();
        return b;
    }

    /// <summary>Linear dB-height → Y (clamped).</summary>
    internal static double Y(double db, Rect plot) =>
        plot.Bottom - Math.Clamp((db + 72) / 72.0, 0, 1) * plot.Height;

    /// <summary>Bar x(+w) for 1/6-octave band b over the plot width (log axis).</summary>
    internal static (double x, double w) Bar(int b, Rect plot)
    {
        // Sixty slots cover the three decades at 1/6 octave each; for a width of 600, pitch is 10
        // and w is min(8.2, 9) = 8.2.
        double pitch = plot.Width / 60.0;
        double w = Math.Max(1, Math.Min(pitch * 0.82, pitch - 1));
        // The band centre sits at log10(f/20)/3 of the width, so a 200 Hz band lands one third of
        // the way across.
        double x = plot.Left + Math.Log10(MonitorDsp.SixthCenters[b] / 20.0) / 3.0 * plot.Width;
        // The bar is clipped to the plot edges, and its width drops to 0 if the bar lies wholly
        // outside.
        double left = Math.Max(plot.Left, x - w / 2), right = Math.Min(plot.Right, x + w / 2);
        return (left, Math.Max(0, right - left));
    }

    // Draws bars + hold ticks.
    internal static void Draw(DrawingContext dc, float[] bands, float[] peaks, Rect plot,
                               Color? tint = null, Color? peakColor = null, double alpha = 1)
    {
        // Only the gradient takes alpha; a tinted bar ignores it.
        Brush brush = tint is { } t ? new SolidColorBrush(t) : Gradient(plot, 0.85 * alpha);
        if (!brush.IsFrozen) brush.Freeze();
        var tick = new SolidColorBrush(peakColor ?? MonitorColors.For(Palette.Current).Peak);
        tick.Freeze();
        for (int b = 0; b < Math.Min(bands.Length, MonitorDsp.SixthCenters.Length); b++)
        {
            var (x, w) = Bar(b, plot);
            double top = Y(bands[b], plot);
            // Bars under half a pixel tall, such as a band at −72 dB, are skipped.
            if (plot.Bottom - top > 0.5)
                dc.DrawRoundedRectangle(brush, null, new Rect(x, top, w, plot.Bottom - top), 0.7, 0.7);
            // Peaks at or below the −72 dB floor get no tick.
            if (b < peaks.Length && peaks[b] > -72)
                dc.DrawRectangle(tick, null, new Rect(x, Y(peaks[b], plot), w, 1));
        }
    }
}

/// <summary>Monitor panel on/off switches, persisted in the shared settings store.</summary>
public static class MonitorOptions
{
    public static event Action? Changed;

    public static SettingsStore Store { get; set; } = SettingsStore.Shared;

    static bool Get(string key, bool fallback) => Store.Get<bool>(key, fallback);

    static void Set(string key, bool on)
    {
        Store.Set<bool>(key, on);
        // This fires on every set, even when the value is unchanged.
        Changed?.Invoke();
    }

    public static bool Next { get => Get("monitorNext", true); set => Set("monitorNext", value); }
    public static bool Loudness { get => Get("monitorLoudness", true); set => Set("monitorLoudness", value); }
    public static bool Phase { get => Get("monitorPhase", true); set => Set("monitorPhase", value); }
    public static bool Spectrogram { get => Get("monitorSpectrogram", false); set => Set("monitorSpectrogram", value); }
    public static bool Lamps { get => Get("monitorLamps", true); set => Set("monitorLamps", value); }
    public static bool Timeline { get => Get("monitorTimeline", true); set => Set("monitorTimeline", value); }
    public static bool Scope { get => Get("monitorScope", true); set => Set("monitorScope", value); }

    /// <summary>Combined state of all switches.</summary>
    public static string Key => $"{Next}{Loudness}{Phase}{Spectrogram}{Lamps}{Timeline}{Scope}";
}
