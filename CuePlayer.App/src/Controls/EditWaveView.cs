/*
 * Draws a track's waveform with trim lines, fade knobs and a loop strip, and turns mouse drags on
 * it into new edit values for the host. The host supplies the duration, the values currently shown
 * and the edit permissions. Mouse-down hit-tests a grip and takes a snapshot of the shown values.
 * Each move then recomputes the values from that snapshot and the pointer, and mouse-up sends a
 * final change. Surface paints everything static, while Playheads paints only the position lines
 * and is repainted on clock changes. The clock subscription stays until Detach runs, and the
 * constructor ties Detach to the host's Unloaded event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

/// <summary>
/// 파형에서 자른다 — 시작·끝·페이드·반복. 파형을 그릴 수 없어도 손잡이는 떠 있어야 한다.
/// 재생 화살표는 따로 그려 시계가 바뀔 때 파형 전체를 다시 그리지 않는다.
/// Listen은 떼는 순간에만 청음한다.
/// </summary>
public sealed class EditWaveView : Grid
{
    /// <summary>
    /// Strip is the loop strip's height at the top, Ruler the time ruler's height at the bottom,
    /// and Knob the fade knob radius; hit testing and rendering share these so the grab zones line
    /// up with what is drawn.
    /// </summary>
    private const double Strip = 18, Ruler = 16, Knob = 6;

    /// <summary>
    /// Says what mouse-down grabbed. Listen is the fallback when nothing else is hit, and LoopNew
    /// is used when the strip is hit outside any existing loop edge or body.
    /// </summary>
    private enum GripKind
    {
        Start,
        End,
        FadeIn,
        FadeOut,
        LoopStart,
        LoopEnd,
        LoopMove,
        LoopNew,
        Listen
    }

    private readonly IEditHost owner;
    private readonly Surface surface;
    private readonly Playheads heads;
    /// <summary>
    /// Null means no drag is in progress; it is cleared on mouse-up and when capture is lost.
    /// </summary>
    private GripKind? grip;
    /// <summary>
    /// Time under the pointer at mouse-down; for LoopMove it is replaced by the offset from the
    /// loop start.
    /// </summary>
    private double gripAnchor;
    /// <summary>
    /// Every Drag recomputes from this snapshot plus the pointer, so repeated move events do not
    /// add up.
    /// </summary>
    private EditValues gripBase;
    private Point downAt;

    public float[]? Peaks { get; set; }
    public bool Failed { get; set; }

    public EditWaveView(IEditHost owner)
    {
        this.owner = owner;
        surface = new Surface(this);
        // Not hit-testable, so clicks pass through the position lines to the grid underneath.
        heads = new Playheads(this) { IsHitTestVisible = false };
        Children.Add(surface);
        Children.Add(heads);
        ClipToBounds = true;
        Background = Brushes.Transparent;

        owner.Unloaded += (_, _) => Detach();
        App.Engine.Player.Clock.PropertyChanged += OnClock;

        MouseLeftButtonDown += Down;
        MouseMove += Move;
        MouseLeftButtonUp += Up;
        // Losing capture ends the drag without a final Change call.
        LostMouseCapture += (_, _) => grip = null;
    }

    // 소유 곡이 방송 중일 때만 재생 화살표를 다시 그린다.
    private void OnClock(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (owner.OnAir) heads.InvalidateVisual();
    }

    /// <summary>방송 시계 구독을 푼다. 구독하는 쪽이 정리를 안 하면 곡 하나를 열 때마다 하나가 남는다.</summary>
    public void Detach()
        => App.Engine.Player.Clock.PropertyChanged -= OnClock;

    /// <summary>
    /// Hides Grid's method so only the waveform layer repaints and the position lines are left
    /// alone.
    /// </summary>
    public new void InvalidateVisual() => surface.InvalidateVisual();
    public void InvalidatePlayheads() => heads.InvalidateVisual();

    // ---- 좌표 ----

    private double Width0 => surface.ActualWidth;
    /// <summary>
    /// Seconds to pixels. With a duration of 200 s and a width of 400 px, t = 50 maps to 100 px; a
    /// zero duration maps every time to 0.
    /// </summary>
    private double X(double t) => owner.Duration > 0 ? t / owner.Duration * Width0 : 0;
    /// <summary>
    /// Pixels to seconds, clamped to the track. With the same numbers, x = 500 gives 250 s, which
    /// is clamped to 200.
    /// </summary>
    private double T(double x) => Width0 > 0 ? System.Math.Clamp(x / Width0 * owner.Duration, 0, owner.Duration) : 0;

    // ---- 마우스 ----

    private GripKind Hit(Point p, out double anchor)
    {
        // Order decides ties: the strip first, then the knob row, then the trim lines, then
        // Listen.
        anchor = T(p.X);
        var v = owner.Shown;
        if (p.Y < Strip)
        {
            // When loops cannot be edited, the whole strip acts as a listen area.
            if (!owner.LoopEditable) return GripKind.Listen;
            if (v.Loop is { } lo)
            {
                double a = X(lo.In), b = X(lo.Out);
                // Loop edges within 7 px take precedence over moving the loop body.
                if (System.Math.Abs(p.X - a) <= 7) return GripKind.LoopStart;
                if (System.Math.Abs(p.X - b) <= 7) return GripKind.LoopEnd;
                if (p.X > a && p.X < b) { anchor = T(p.X) - lo.In; return GripKind.LoopMove; }
            }
            return GripKind.LoopNew;
        }
        // Same center as the knobs drawn in OnRender; the vertical tolerance is Knob + 4 = 10 px.
        double handleY = Strip + 1 + Knob;
        if (System.Math.Abs(p.Y - handleY) <= Knob + 4)
        {
            // Fade knobs are tested before the trim lines, so with a zero fade (knob on the line)
            // a press in the knob row grabs the fade.
            if (System.Math.Abs(p.X - X(v.Start + v.FadeIn)) <= 9) return GripKind.FadeIn;
            if (System.Math.Abs(p.X - X(v.End - v.FadeOut)) <= 9) return GripKind.FadeOut;
        }
        double a2 = X(v.Start), b2 = X(v.End);
        // When both lines are within 7 px, the nearer one wins and ties go to Start. With a2 =
        // 100, b2 = 105 and p = 103, the distance to Start is 3 and to End is 2, so End is chosen.
        if (System.Math.Abs(p.X - a2) <= 7 && System.Math.Abs(p.X - a2) <= System.Math.Abs(p.X - b2)) return GripKind.Start;
        if (System.Math.Abs(p.X - b2) <= 7) return GripKind.End;
        return GripKind.Listen;
    }

    private void Down(object sender, MouseButtonEventArgs e)
    {
        // With no known duration there is nothing to map, so the press is ignored.
        if (owner.Duration <= 0) return;
        downAt = e.GetPosition(this);
        grip = Hit(downAt, out gripAnchor);
        gripBase = owner.Shown;
        // 편집할 수 없는 곡에서도 청음은 허용한다.
        if (!owner.Editable && grip != GripKind.Listen) { grip = null; return; }
        // Capture keeps move and up events coming even when the pointer leaves the control.
        CaptureMouse();
        e.Handled = true;
    }

    private void Move(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Hover path: the cursor previews what a press here would grab.
        if (grip is not { } g)
        {
            // 편집할 수 없는 곡에서는 아무것도 잡히지 않으니 화살표가 맞다
            Cursor = owner.Editable && owner.Duration > 0
                ? Hit(p, out _) switch
                {
                    GripKind.Start or GripKind.End or GripKind.FadeIn or GripKind.FadeOut
                        or GripKind.LoopStart or GripKind.LoopEnd => Cursors.SizeWE,
                    GripKind.LoopMove => Cursors.SizeAll,
                    _ => null
                }
                : null;
            return;
        }
        // Drags only while the left button is held; the commit happens in Up.
        if (e.LeftButton == MouseButtonState.Pressed) Drag(p, false);
    }

    private void Up(object sender, MouseButtonEventArgs e)
    {
        if (grip is null) return;
        Drag(e.GetPosition(this), true);
        grip = null;
        ReleaseMouseCapture();
    }

    /// <summary>고른 것을 가변 초로 바꾼다. 겹침·최소 길이는 여기서 맞춘다.</summary>
    private void Drag(Point p, bool final)
    {
        // t is the absolute time, clamped to the track; dt is the unclamped pixel delta since the
        // press, converted to seconds and used only by LoopMove.
        double t = T(p.X);
        double dt = (p.X - downAt.X) / System.Math.Max(Width0, 1) * owner.Duration;
        var b = gripBase;
        var v = b;
        switch (grip)
        {
            case GripKind.Start: v.Start = t; break;
            case GripKind.End: v.End = t; break;
            // The fade length is measured from the snapshot's Start and floored at 0.
            case GripKind.FadeIn: v.FadeIn = System.Math.Max(t - b.Start, 0); break;
            case GripKind.FadeOut: v.FadeOut = System.Math.Max(b.End - t, 0); break;
            case GripKind.LoopStart when b.Loop is { } lo0:
                // Keeps the loop start between the trim Start and 0.5 s before the loop end. With
                // Start 10, loop (20, 30) and t = 5: max gives 10, min(10, 29.5) gives 10, so the
                // loop becomes (10, 30).
                v.Loop = (System.Math.Min(System.Math.Max(t, b.Start), lo0.Out - 0.5), lo0.Out);
                break;
            case GripKind.LoopEnd when b.Loop is { } lo1:
                // Mirror of LoopStart: the loop end stays between 0.5 s after the loop start and
                // the trim End.
                v.Loop = (lo1.In, System.Math.Max(System.Math.Min(t, b.End), lo1.In + 0.5));
                break;
            case GripKind.LoopMove when b.Loop is { } lo2:
            {
                double len = lo2.Out - lo2.In;
                // Moving keeps the loop length and clamps the loop into [Start, End − len]. With a
                // trim of 0–100, loop (20, 40) and dt = 90: 110 is clamped to 80, giving (80,
                // 100).
                double n = System.Math.Min(System.Math.Max(lo2.In + dt, b.Start), b.End - len);
                v.Loop = (n, n + len);
                break;
            }
            case GripKind.LoopNew:
            {
                // 3px 이하는 클릭으로 본다
                if (System.Math.Abs(p.X - downAt.X) <= 3) return;
                // A new loop can be dragged either way from the anchor and is clipped to the trim
                // range; a span of 0.5 s or less keeps the previous loop.
                double lo = System.Math.Max(System.Math.Min(gripAnchor, t), b.Start);
                double hi = System.Math.Min(System.Math.Max(gripAnchor, t), b.End);
                v.Loop = hi > lo + 0.5 ? (lo, hi) : b.Loop;
                break;
            }
            case GripKind.Listen:
                // Listening happens only on release within 4 px of the press, and Change is never
                // called for it.
                if (final && System.Math.Abs(p.X - downAt.X) < 4) owner.Listen(t);
                return;
            // Covers a null grip and loop grips when the snapshot has no loop.
            default: return;
        }
        // final is false for live updates during moves and true once at release.
        owner.Change(v, final);
    }

    // ---- 화면 ----

    private sealed class Surface : FrameworkElement
    {
        private readonly EditWaveView cbx;
        public Surface(EditWaveView host) => cbx = host;

        /// <summary>
        /// Layers paint in order, each over the last: background, strip, loop, waveform, dimming,
        /// fades, handles, knobs, ruler.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var colors = MonitorColors.For(Palette.Current);
            var v = cbx.owner;
            double w = ActualWidth, h = ActualHeight;
            dc.DrawRoundedRectangle(Frozen(colors.Well), null, new Rect(0, 0, w, h), 8, 8);

            double top0 = Strip, bottom = h - Ruler, mid = (top0 + bottom) / 2,
                ampMax = (bottom - top0) / 2 - 4;
            var a = v.Shown;
            double ax = cbx.X(a.Start), bx = cbx.X(a.End);
            dc.DrawRectangle(Frozen(Alpha(colors.Grid, 0.5)), null, new Rect(0, 0, w, top0 - 2));

            if (a.Loop is { } lo)
            {
                double x0 = cbx.X(lo.In), x1 = cbx.X(lo.Out);
                dc.DrawRoundedRectangle(Frozen(MonitorColors.Purple), null,
                    new Rect(x0, 2, System.Math.Max(x1 - x0, 2), top0 - 6), 3, 3);
                // The loop label is drawn only when the loop is wider than 34 px.
                if (x1 - x0 > 34)
                {
                    var ft = new FormattedText("반복", System.Globalization.CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, new Typeface(Ui.Font, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 9,
                        Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    dc.DrawText(ft, new Point((x0 + x1 - ft.Width) / 2, (top0 - 2 - ft.Height) / 2));
                }
                // Tints the loop span across the waveform area below the strip.
                dc.DrawRectangle(Frozen(Alpha(MonitorColors.Purple, 0.12)), null,
                    new Rect(x0, top0, System.Math.Max(x1 - x0, 0), bottom - top0));
            }

            // ---- 파형 ----
            var peaks = cbx.Peaks;
            if (peaks is { Length: > 0 } && v.Duration > 0)
            {
                // The peaks fill the full width in equal bars; a bar whose center is inside the
                // trim range goes to the accent geometry, and any other bar goes to the unplayed
                // one.
                double bar = w / peaks.Length;
                var played = new StreamGeometry();
                var rest = new StreamGeometry();
                using (var pc = played.Open())
                using (var uc = rest.Open())
                {
                    for (int i = 0; i < peaks.Length; i++)
                    {
                        double px = i * bar;
                        // Each bar is at least 1 px tall so silence still shows.
                        double amp = System.Math.Max(1, peaks[i] * ampMax);
                        var ctx = px + bar / 2 < ax || px + bar / 2 > bx ? uc : pc;
                        // A 0.4 px gap separates bars, with a minimum width of 0.5 px.
                        double wBar = System.Math.Max(bar - 0.4, 0.5);
                        ctx.BeginFigure(new Point(px, mid - amp), true, true);
                        ctx.LineTo(new Point(px + wBar, mid - amp), false, false);
                        ctx.LineTo(new Point(px + wBar, mid + amp), false, false);
                        ctx.LineTo(new Point(px, mid + amp), false, false);
                    }
                }
                played.Freeze();
                rest.Freeze();
                dc.DrawGeometry(Frozen(colors.Unplayed), null, rest);
                dc.DrawGeometry(Palette.Brush("AccentBrush"), null, played);
            }
            else
            {
                // 파형이 없으면 빈 화면과 구별되지 않는다 — 가운데선과 안내를 둔다
                dc.DrawRectangle(Frozen(colors.Unplayed), null, new Rect(0, mid - 0.5, w, 1));
                // 읽기에 실패했을 때와 아직 읽는 중일 때만 안내한다
                string hint = cbx.Failed ? "파형을 그리지 못했어요 · 숫자로 정할 수 있어요"
                    : v.Duration > 0 ? "" : "파형 읽는 중…";
                if (hint.Length > 0)
                {
                    var hf = new FormattedText(hint,
                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface(Ui.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 12, Frozen(colors.Label), VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    dc.DrawText(hf, new Point((w - hf.Width) / 2, mid - hf.Height - 6));
                }
            }

            // Dimming, handles and the ruler all need a duration to place themselves.
            if (v.Duration <= 0) return;

            // ---- 음영: 잘려 나가는 앞뒤 ----
            var dim = Frozen(Alpha(colors.Well, 0.55));
            // Dims the parts before Start and after End that the trim cuts away.
            dc.DrawRectangle(dim, null, new Rect(0, top0, System.Math.Max(ax, 0), bottom - top0));
            dc.DrawRectangle(dim, null, new Rect(bx, top0, System.Math.Max(w - bx, 0), bottom - top0));

            // ---- 페이드 선 ----
            var dash = new Pen(Frozen(Alpha(colors.Text, 0.75)), 1.2);
            if (a.FadeIn > 0)
            {
                double px = cbx.X(a.Start + a.FadeIn);
                // The shaded triangle runs from the Start line to the fade-in knob, and the line
                // rises from the bottom at Start to the knob position.
                dc.DrawGeometry(Frozen(Alpha(colors.Well, 0.6)), null, Triangle(new Point(ax, top0), new Point(px, top0), new Point(ax, bottom)));
                dc.DrawLine(dash, new Point(ax, bottom), new Point(px, top0 + 6));
            }
            if (a.FadeOut > 0)
            {
                double px = cbx.X(a.End - a.FadeOut);
                dc.DrawGeometry(Frozen(Alpha(colors.Well, 0.6)), null, Triangle(new Point(px, top0), new Point(bx, top0), new Point(bx, bottom)));
                dc.DrawLine(dash, new Point(px, top0 + 6), new Point(bx, bottom));
            }

            // ---- 손잡이 ----
            var handle = Frozen(colors.Text);
            dc.DrawRectangle(handle, null, new Rect(ax - 1, top0, 2, bottom - top0));
            dc.DrawRectangle(handle, null, new Rect(bx - 1, top0, 2, bottom - top0));
            // The foot triangles point inward from each trim line.
            dc.DrawGeometry(handle, null, Triangle(new Point(ax - 1, bottom - 12), new Point(ax + 9, bottom), new Point(ax - 1, bottom)));
            dc.DrawGeometry(handle, null, Triangle(new Point(bx + 1, bottom - 12), new Point(bx - 9, bottom), new Point(bx + 1, bottom)));

            // ---- 페이드 동그라미 ----
            var handlePen = new Pen(handle, 1.5);
            double handleY = top0 + 1 + Knob;
            // The knobs sit at the fade end points; with a zero fade a knob sits on its trim line.
            foreach (double x in new[] { cbx.X(a.Start + a.FadeIn), cbx.X(a.End - a.FadeOut) })
                dc.DrawEllipse(Frozen(colors.Panel), handlePen, new Point(x, handleY), Knob, Knob);

            // ---- 눈금 — 폭에 맞춰 간격을 고른다(넓히면 초가 더 잘게) ----
            double secW = w / v.Duration;
            // Picks the smallest step that gives at least 64 px between ticks. With a width of 640
            // px and 300 s, secW is about 2.13, so 30 s is chosen; if none qualifies, 1200 s is
            // used.
            double step = new double[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600 }.FirstOrDefault(s => secW * s >= 64, 1200);
            var tick = Frozen(Alpha(colors.Label, 0.6));
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            for (double s = 0; s <= v.Duration; s += step)
            {
                double x = cbx.X(s);
                dc.DrawRectangle(tick, null, new Rect(x, bottom, 1, 4));
                // Labels within 24 px of the right edge are skipped so they are not clipped.
                if (x < w - 24)
                {
                    var ft = new FormattedText(EditValues.Clock(s, false),
                        System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface(Ui.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 9.5, Frozen(colors.Label), dpi);
                    dc.DrawText(ft, new Point(x + 3, bottom + (Ruler - ft.Height) / 2 + 1));
                }
            }
        }

        private static StreamGeometry Triangle(Point a, Point b, Point c)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(a, true, true);
                ctx.LineTo(b, false, false);
                ctx.LineTo(c, false, false);
            }
            g.Freeze();
            return g;
        }
    }

    // 재생 화살표만 따로 그린다 — 시계가 바뀔 때마다 파형과 음영을 다시 그리지 않도록
    private sealed class Playheads : FrameworkElement
    {
        private readonly EditWaveView cby;
        public Playheads(EditWaveView host) => cby = host;

        /// <summary>
        /// Draws the on-air line only while the host is on air, and the preview line only while
        /// this track is previewing.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var o = cby.owner;
            if (o.Duration <= 0) return;
            double top0 = Strip, bottom = ActualHeight - Ruler;
            if (o.OnAir)
                dc.DrawRectangle(Palette.Brush("OrangeBrush"), null,
                    new Rect(cby.X(o.OnAirPosition) - 1, top0, 2, bottom - top0));
            if (App.Engine.Previewer.IsPreviewing(o.Track))
                dc.DrawRectangle(Frozen(MonitorColors.For(Palette.Current).Peak), null,
                    new Rect(cby.X(App.Engine.Previewer.Position) - 0.75, top0, 1.5, bottom - top0));
        }
    }

    // 색 하나로 얼린 브러시를 만든다
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Replaces the alpha channel. For example, 0.5 becomes 127 after the byte cast truncates.
    /// </summary>
    private static Color Alpha(Color c, double a) => Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);
}
