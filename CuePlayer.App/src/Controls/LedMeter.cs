using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using CuePlayer.Core;
using CuePlayer.Core.Audio;

namespace CuePlayer.App.Controls;

/// <summary>
/// The vertical LED meters: <c>L|R</c> of the main output and, when a preview device is
/// set, the PFL pair beside them. Segments are red above −3 dB, amber above −9, green
/// above −18 and cool below, with one held-peak segment per channel and dB marks at
/// 0/−10/−20/−40.
///
/// Redrawn at 60 FPS and only while on screen; frames with nothing playing and the
/// smoothed levels already at rest are skipped.
/// </summary>
public sealed class LedMeter : FrameworkElement
{
    const float Bottom = -60f;

    /// <summary>dB scale marks.</summary>
    static readonly float[] Ticks = { 0, -10, -20, -40 };
    static readonly Dictionary<(Color, bool, bool), SolidColorBrush> brushes = new();

    readonly CueEngine engine = App.Engine;
    /// <summary>
    /// Render priority keeps ticks in step with drawing instead of behind input work.
    /// </summary>
    readonly DispatcherTimer timer = new(DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(1000.0 / 60) };   // 60 FPS
    readonly Stopwatch clock = Stopwatch.StartNew();
    double last;
    /// <summary>
    /// Starts at −90, below the −60 floor, so the idle check after a silence is already met at
    /// startup.
    /// </summary>
    readonly float[] cur = { -90f, -90f, -90f, -90f };
    readonly float[] level = new float[4];
    readonly Dictionary<(string, double, double, AppTheme), FormattedText> texts = new();

    public LedMeter()
    {
        timer.Tick += (_, _) =>
        {
            // Nothing moving and the smoothed level already gone: skip the frame.
            if (!engine.Player.IsPlaying && !engine.Monitor.Running &&
               engine.Previewer.Kind is null && cur.All(c => c <= -89.5f)) return;
            InvalidateVisual();
        };
        IsVisibleChanged += (_, _) =>
        {
            // IsVisible turns false on hiding, so the timer and the fast rate never run off
            // screen.
            engine.FastMeter = IsVisible;       // full metering rate only while the meters show
            if (IsVisible) timer.Start(); else timer.Stop();
        };
    }

    /// <summary>Meter height (0..1) of a level: the upper half spans −20..0 dB, the
    /// lower half −60..−20 dB.</summary>
    static double Fraction(float db)
    {
        float f = Math.Clamp(db, Bottom, 0);
        if (f >= -20) return .5 + .5 * (f + 20) / 20;
        // Example: −40 dB gives .5 × 20/40 = .25; −10 dB gives .5 + .5 × 10/20 = .75.
        return .5 * (f - Bottom) / 40;
    }
    /// <summary>
    /// Inverse of Fraction, for segment centres; DbAt(.25) = −40.
    /// </summary>
    static float DbAt(double f) => f >= .5 ? (float)(-20 + (f - .5) / .5 * 20)
                                    : (float)(-60 + f / .5 * 40);

    // Zone colours: red above −3 dB, amber above −9, green above −18, cool below.
    static Color Zone(float db) => MonitorColors.Rgb(db > -3 ? 0xF15459 : db > -9 ? 0xEBC64D : db > -18 ? 0x38CE85 : 0x35B8C4);

    // Cached frozen brushes, one per colour, lit state and theme; unlit segments keep
    // the zone colour at a low alpha.
    static SolidColorBrush Seg(Color c, bool on, bool dark)
    {
        // Keyed by theme as well because the unlit alpha differs, 0x21 dark against 0x28 light.
        if (brushes.TryGetValue((c, on, dark), out var b)) return b;
        b = new(on ? c : Color.FromArgb((byte)(dark ? 0x21 : 0x28), c.R, c.G, c.B)); b.Freeze();
        return brushes[(c, on, dark)] = b;
    }
    // One FormattedText per text, tag, size, DPI and theme; the cache is cleared past 64 entries.
    FormattedText Label(string s, Typeface face, double size, Brush brush, double dpi, string tag)
    {
        // The tag keeps equal text with different brushes apart, since the brush is not in the
        // key.
        var key = (s + "|" + tag, size, dpi, Palette.Current);
        if (texts.TryGetValue(key, out var t)) return t;
        if (texts.Count > 64) texts.Clear();     // bounded; keys are static anyway
        return texts[key] = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
           face, size, brush, null, TextOptions.GetTextFormattingMode(this), dpi);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        if (size.Width < 20 || size.Height < 30) return;                 // not laid out yet

        bool main = engine.Output.PreviewDevice is not null;
        bool pfl = engine.Previewer.Kind is not null;
        // Levels fall back to a fresh frame when idle, so the smoothed values decay rather than
        // freeze.
        var F = (engine.Player.IsPlaying || engine.Monitor.Running || pfl)
            ? engine.Monitor.Latest ?? new MonitorFrame() : new MonitorFrame();

        // Per-channel smoothing, frame-rate independent: fast attack (30 ms),
        // slower release (120 ms).
        double tNow = clock.Elapsed.TotalSeconds;
        // Capped at 100 ms so a stall or the first frame after showing does not jump the level.
        double dt = Math.Clamp(tNow - last, 0, .1); last = tNow;
        var L = this.level;
        for (int i = 0; i < 4; i++)
        {
            float tgt = i < 2 ? F.Level[i] : F.PreviewLevel[i - 2];
            // k = 1 − e^(−dt/τ); at 60 FPS dt ≈ 16.7 ms gives about .43 attack and .13 release per
            // frame.
            double k = tgt > cur[i] ? 1 - Math.Exp(-dt / .03) : 1 - Math.Exp(-dt / .12);
            cur[i] += (float)((tgt - cur[i]) * k);
            L[i] = cur[i];
        }

        bool dark = Palette.Current == AppTheme.Dark;
        var labelTint = Seg(MonitorColors.For(Palette.Current).Label, true, dark);
        // Layout: 17px mark lane, 10px channels 3px apart, 2.5px segments with 1px gaps,
        // 8px between the pairs, 10px label band at the bottom.
        const double Side = 17, KW = 10, KG = 3, Sw = 2.5, GG = 10, Over = 1, Cap = 8;
        var sH = size.Height - GG - 1;
        double pairW = KW * 2 + KG, groupStep = pairW + (main ? Cap + pairW : 0);
        // centred horizontally
        double chArea = (size.Width - groupStep - Side) / 2, cy = 1 + sH;
        // At least four segments even on a short meter; e.g. sH 139 gives (139+1)/3.5 = 40.
        int N = Math.Max((int)((sH + Over) / (Sw + Over)), 4);          // 3.5px pitch: 2.5 segment + 1 gap
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var face = TextElement.GetFontFamily(this);
        var tf = new Typeface(face, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var tf8 = new Typeface(face, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        foreach (var db in Ticks)
        {
            var y = cy - Fraction(db) * sH;
            var t = Label(db == 0 ? "0" : ((int)db).ToString(CultureInfo.InvariantCulture),
               tf, 8, labelTint, dpi, "tick");
            // Clamped so the 0 dB mark is not cut off at the top nor below the segments at the
            // bottom.
            var ty = Math.Clamp(y, 4, cy - 3);
            dc.DrawText(t, new Point(chArea + Side - 3 - t.Width, ty - t.Height / 2));
        }

        // main decides whether the PFL pair is drawn at all, while pfl only colours its label.
        for (int i = 0; i < (main ? 4 : 2); i++)
        {
            int ch = i % 2; bool isPfl = i >= 2;
            double x = chArea + Side + (isPfl ? pairW + Cap : 0) + ch * (KW + KG);
            double f = Fraction(L[i]);
            var hold = isPfl ? F.PreviewHold[ch] : F.Hold[ch];
            // Capped at N−1 so a hold at 0 dB still lights the top segment instead of one past it.
            int holdSeg = hold > Bottom ? Math.Min((int)(Fraction(hold) * N), N - 1) : -1;
            for (int n = 0; n < N; n++)
            {
                // Colour comes from each segment's own centre dB, so zone edges fall on whole
                // segments.
                double frac = (n + .5) / N, dB = DbAt(frac);
                var on = Zone((float)dB);
                bool lit = frac <= f || n == holdSeg;
                var y = cy - (n + 1) * (Sw + Over) + Over;
                dc.DrawRectangle(Seg(on, lit, dark), null, new Rect(x, y, KW, Sw));
            }
            if (!isPfl)
            {
                var lt = Label(ch == 0 ? "L" : "R", tf8, 8.5, labelTint, dpi, "lr");
                dc.DrawText(lt, new Point(x + KW / 2 - lt.Width / 2,
                    size.Height - GG + (GG - lt.Height) / 2));
            }
            else if (ch == 0)
            {
                // PFL label: teal while previewing, else the label ink at 150/255.
                var pInk = pfl ? Seg(MonitorColors.Rgb(0x2DD4BF), true, dark)
                              : Seg(Color.FromArgb(150, labelTint.Color.R,
                                   labelTint.Color.G, labelTint.Color.B), true, dark);
                var pt = Label("PFL", new Typeface(face, FontStyles.Normal, FontWeights.Bold,
                    FontStretches.Normal), 8.5, pInk, dpi, pfl ? "pfl-on" : "pfl-off");
                // Centred across the gap of the pair, since one label serves both PFL channels.
                dc.DrawText(pt, new Point(x + KW + KG / 2 - pt.Width / 2,
                    size.Height - GG + (GG - pt.Height) / 2));
            }
        }
    }
}
