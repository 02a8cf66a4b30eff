/*
 * Draws a progress bar for the engine's current cue and lets the user drag across it to scrub.
 * Clock, player and analyzer events only request a redraw, and OnRender reads all state afresh
 * from the player. With peaks and the waveform style it draws one bar per peak, otherwise a thin
 * track, then overlays the loop, in/out markers and, in plain mode, a thumb. Dragging moves the
 * clock; release performs the seek.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

public sealed class WaveformBar : FrameworkElement
{
    /// <summary>
    /// True from a press that started a drag until its release; gates moves and the release
    /// handler.
    /// </summary>
    bool scrubbing;
    readonly CueEngine engine = App.Engine;

    public WaveformBar()
    {
        Height = 26;
        Cursor = Cursors.Hand;
        engine.Player.Clock.PropertyChanged += (_, _) => InvalidateVisual();
        engine.Player.PropertyChanged += (_, _) => InvalidateVisual();
        engine.Analyzer.Updated += _ => InvalidateVisual();
    }

    Player P => engine.Player;

    protected override void OnRender(DrawingContext dc)
    {
        double w = RenderSize.Width, h = RenderSize.Height;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        double duration = P.Duration;
        // With no cue or zero duration, fractions fall back to 0 progress, in at 0, out at 1,
        // avoiding division by zero.
        bool loaded = P.Current is not null && duration > 0;
        double fraction = loaded ? Math.Clamp(P.Clock.Position / duration, 0, 1) : 0;
        double inFrac = loaded ? P.InPoint(P.Current!) / duration : 0;
        // A null out point means play to the end; out 30 s of 120 s gives 0.25.
        double outFrac = loaded ? (P.OutPoint(P.Current!) ?? duration) / duration : 1;

        var accent = Palette.Brush("AccentBrush");
        var secondary = Palette.ColorOf("SecondaryBrush");
        var played = new SolidColorBrush(Color.FromArgb(89, secondary.R, secondary.G, secondary.B));
        var outside = new SolidColorBrush(Color.FromArgb(30, secondary.R, secondary.G, secondary.B));

        byte[]? peaks = loaded ? engine.Analyzer.Result(P.Current!.Path)?.Peaks : null;
        (double Start, double End)? loop = loaded ? P.LoopRange(P.Current!) : null;
        var purple = Palette.ColorOf("PurpleBrush");
        // A released loop fades: fills to 45% alpha, the loop block to 100 of 255.
        double fade = P.LoopReleased ? 0.45 : 1;
        var loopFill = new SolidColorBrush(Color.FromArgb((byte)(255 * fade), purple.R, purple.G, purple.B));
        var loopPlayed = new SolidColorBrush(Color.FromArgb((byte)(128 * fade), purple.R, purple.G, purple.B));

        bool plain = App.Ui.PlainBar;
        // Plain mode confines markers to a centred 14-pixel band; otherwise they span the full
        // height.
        double barTop = plain ? h / 2 - 7 : 0, barH = plain ? 14 : h;
        if (!plain && peaks is { Length: > 0 })
        {
            int bars = peaks.Length;
            // Each peak gets an equal slice, drawn at 60% width but at least one pixel; 200 px
            // over 100 peaks gives step 2, bars 1.2 wide.
            double step = w / bars, drawn = Math.Max(1, step * 0.6);
            for (int i = 0; i < bars; i++)
            {
                double x = i * step;
                double frac = (i + 0.5) / bars;
                double peakH = Math.Max(2, peaks[i] / 255.0 * h);
                // Judged at the bar's midpoint: outside in/out is dim, up to the position is
                // accent, the rest the faint brush.
                Brush fill = frac < inFrac || frac > outFrac ? outside : frac <= fraction ? accent : played;
                // Bars inside both in/out and the loop turn purple, full strength before the
                // position, half after.
                if (loop is var _l && _l is { } lp && frac >= inFrac && frac <= outFrac
                    && frac >= lp.Start / duration && frac <= lp.End / duration)
                    fill = frac <= fraction ? loopFill : loopPlayed;
                dc.DrawRectangle(fill, null, new Rect(x, (h - peakH) / 2, drawn, peakH));
            }
        }
        else
        {
            double trackH = plain ? 5 : 3, trackY = (h - trackH) / 2;
            dc.DrawRoundedRectangle(played, null, new Rect(0, trackY, w, trackH), trackH / 2, trackH / 2);
            if (loaded) dc.DrawRoundedRectangle(accent, null, new Rect(0, trackY, w * fraction, trackH), trackH / 2, trackH / 2);
        }

        if (loop is var __l && __l is { } l)
        {
            byte alpha = P.LoopReleased ? (byte)100 : (byte)255;
            double x1 = w * l.Start / duration;
            double x2 = w * l.End / duration;
            var block = new SolidColorBrush(Color.FromArgb(alpha, purple.R, purple.G, purple.B));
            if (plain)
            {
                double ty = (h - 5) / 2;
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(alpha * 0.45), purple.R, purple.G, purple.B)),
                    null, new Rect(x1, ty, Math.Max(x2 - x1, 1), 5));
                // The position is clamped into the loop, so the solid played part never extends
                // past either end.
                double xp = Math.Clamp(w * fraction, x1, x2);
                if (xp > x1) dc.DrawRectangle(block, null, new Rect(x1, ty, xp - x1, 5));
            }
            else
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(alpha * 0.22), purple.R, purple.G, purple.B)),
                    null, new Rect(x1, 0, Math.Max(x2 - x1, 1), h));
            Bracket(dc, x1, barTop, barH, true, block);
            Bracket(dc, x2, barTop, barH, false, block);
        }
        else if (loaded && P.LoopStartMark(P.Current!) is { } mark)
        {
            // With only a start mark, the span from mark to position is shaded once playback has
            // passed the mark.
            double xm = w * mark / duration;
            double xp = w * fraction;
            if (xp > xm)
            {
                var r = plain ? new Rect(xm, (h - 5) / 2, xp - xm, 5) : new Rect(xm, 0, xp - xm, h);
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(plain ? 128 : 26), purple.R, purple.G, purple.B)), null, r);
            }
            Bracket(dc, xm, barTop, barH, true, new SolidColorBrush(purple));
        }

        if (loaded && inFrac > 0) dc.DrawRectangle(Palette.Brush("GreenBrush"), null, new Rect(w * inFrac - 1, barTop, 2, barH));
        if (loaded && outFrac < 1) dc.DrawRectangle(Palette.Brush("RedBrush"), null, new Rect(w * outFrac - 1, barTop, 2, barH));

        if (plain && loaded)
        {
            // Keeps the thumb centre 6.5 px inside each edge; Math.Max keeps the clamp bounds
            // ordered on bars narrower than 13 px.
            double x = Math.Clamp(w * fraction, 6.5, Math.Max(6.5, w - 6.5));
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), null, new Point(x, h / 2 + 1), 7, 7);
            dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 0.5), new Point(x, h / 2), 6.5, 6.5);
        }
    }

    static void Bracket(DrawingContext dc, double x, double y, double h, bool opens, Brush brush)
    {
        dc.DrawRoundedRectangle(brush, null, new Rect(x - 0.75, y, 1.5, h), 0.75, 0.75);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (P.Current is null || P.Duration <= 0) return;
        scrubbing = true;
        // Capturing the mouse keeps moves and the release arriving when the pointer leaves the
        // bar.
        P.IsScrubbing = true;
        CaptureMouse();
        Scrub(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (scrubbing) Scrub(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!scrubbing) return;
        scrubbing = false;
        ReleaseMouseCapture();
        P.IsScrubbing = false;
        // Only release seeks, at the release point; moves just set the clock.
        P.Seek(TimeAt(e.GetPosition(this)));
    }

    void Scrub(Point p) => P.Clock.Position = TimeAt(p);

    /// <summary>
    /// Clamps x/width into 0–1; Math.Max avoids dividing by zero before layout. x 50 on 200 px of a
    /// 120 s cue gives 30 s.
    /// </summary>
    double TimeAt(Point p) => Math.Clamp(p.X / Math.Max(1, RenderSize.Width), 0, 1) * P.Duration;
}
