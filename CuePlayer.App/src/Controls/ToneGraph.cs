/*
 * Draws an interactive tone graph on three stacked layers: a base layer for the grid and static
 * curve, a bars layer for the live spectrum or live dynamics dot, and an overlay for the EQ curve,
 * handles and tooltip. Mode 0 is the EQ view with draggable band handles. Modes 1 and 2 plot
 * compressor and gate transfer curves, and higher modes show only a gain-reduction readout. Redraw
 * repaints every layer, while Frame runs per tick, eases bar levels and handle radii, and repaints
 * only the layers that changed. Assigning Tone snapshots the curve on screen so Curve can blend
 * from it to the new target, and the mouse handlers edit Tone in mode 0 and report it through
 * Changed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core.Audio;
using Point = System.Windows.Point;

namespace CuePlayer.App.Controls;

public sealed class ToneGraph : FrameworkElement
{
    /// <summary>
    /// Colours for bands 0 to 3; the HP handle at index 4 uses the palette label colour instead.
    /// </summary>
    public static readonly Color[] BandColors = [MonitorColors.Rgb(0xa27bef), MonitorColors.Rgb(0x3698ff), MonitorColors.Rgb(0x35c6da), MonitorColors.Rgb(0xf49b42)];
    public static readonly string[] Names = ["Low", "Low Mid", "High Mid", "High", "HP"];
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DrawingVisual visual = new(), barsVisual = new(), overVisual = new();
    private TrackTone tone = TrackTone.Flat;
    /// <summary>
    /// Curve blends from this snapshot only when it holds exactly 201 points, so the empty initial
    /// array makes the first curve jump straight to its target.
    /// </summary>
    private double[] curveFrom = [];
    public TrackTone Tone
    {
        get => tone;
        set
        {
            if (!tone.Equals(value))
            {
                // The first assignment skips the snapshot, so the graph does not animate away from
                // the default flat tone; assigning an equal tone does not restart the animation.
                if (receivedTone) curveFrom = Curve();
                curveTime = clock.Elapsed.TotalSeconds;
                tone = value;
            }
            receivedTone = true;
        }
    }
    /// <summary>
    /// Selects the view: 0 is EQ, 1 is compressor, 2 is gate, and 3 or more is a readout that shows
    /// compressor reduction at 3 and gate reduction otherwise.
    /// </summary>
    public int Mode;
    public double Rate = 44_100;
    public float[] Bands = [], BandPeaks = [];
    /// <summary>
    /// The fade arrays keep the last bar values, so the bars can fade out after Bands becomes
    /// empty.
    /// </summary>
    private float[] fadeBands = [], fadePeaks = [], shownBands = [], shownPeaks = [];
    public int? PreviewHover;
    public Action<TrackTone>? Changed;
    private int frameCount;
    private double barAlpha, curveTime;
    public ToneSample? Latest;
    private int? selected, hovered;
    /// <summary>
    /// Handle radii are animated between a resting 6 and a highlighted 8.
    /// </summary>
    private readonly double[] radii = [6, 6, 6, 6, 6];
    /// <summary>
    /// Gain is computed from the drag start, so rounding does not accumulate; Q uses lastY, so it
    /// changes by the movement since the previous event.
    /// </summary>
    private double lastY, dragStartY, dragStartDb;
    /// <summary>
    /// Holds the last readout text, so Frame repaints only when that text changes.
    /// </summary>
    private string grShown = "";
    private bool receivedTone;

    public ToneGraph()
    {
        // The layers are registered as visual children, and their count must match
        // VisualChildrenCount, which is 3; index order sets draw order, so the overlay sits on
        // top.
        foreach (var item in new[] { visual, barsVisual, overVisual }) { AddVisualChild(item); AddLogicalChild(item); }
        SizeChanged += (_, _) => Redraw();
        MouseLeave += (_, _) => { hovered = null; Redraw(); };
        LostMouseCapture += (_, _) => { selected = null; Redraw(); };
    }
    protected override int VisualChildrenCount => 3;
    protected override Visual GetVisualChild(int index) => index == 0 ? visual : index == 1 ? barsVisual : overVisual;
    /// <summary>
    /// Mode 0 fills the control minus fixed margins. The dynamics views use a square whose side is
    /// the smaller of width minus 54 and height minus 30, which leaves room for the GR meter drawn
    /// at r.Right + 12. The minimum of 1 keeps the rect valid on tiny sizes.
    /// </summary>
    private Rect Plot => Mode == 0 ? new(30, 20, Math.Max(1, ActualWidth - 46), Math.Max(1, ActualHeight - 45)) : new(24, 10, Math.Max(1, Math.Min(ActualWidth - 54, ActualHeight - 30)), Math.Max(1, Math.Min(ActualWidth - 54, ActualHeight - 30)));
    /// <summary>
    /// Maps frequency logarithmically over three decades, so 20 Hz falls at the left edge and 20
    /// kHz at the right; 200 Hz gives log10(10)/3, one third of the width.
    /// </summary>
    private double X(double f) => Plot.Left + Math.Log10(Math.Clamp(f, 20, 20_000) / 20) / 3 * Plot.Width;
    /// <summary>
    /// Puts 0 dB at mid-height across a ±12 dB span, so +6 dB sits a quarter of the height above
    /// the centre.
    /// </summary>
    private double Y(double db) => Plot.Top + Plot.Height / 2 - Math.Clamp(db, -12, 12) / 24 * Plot.Height;
    private static SolidColorBrush Brush(Color c, double opacity = 1) { var b = new SolidColorBrush(c) { Opacity = opacity }; b.Freeze(); return b; }
    private void Text(DrawingContext dc, string text, double x, double y, Color color, double size = 9, bool rightAligned = false)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new(Ui.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, Brush(color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new(rightAligned ? x - ft.Width : x, y));
    }
    /// <summary>
    /// The first point opens the figure, and close both fills and closes it; an empty sequence
    /// yields an empty geometry.
    /// </summary>
    private static StreamGeometry Path(IEnumerable<Point> points, bool close = false)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open()) { bool first = true; foreach (var p in points) { if (first) { ctx.BeginFigure(p, close, close); first = false; } else ctx.LineTo(p, true, false); } }
        g.Freeze();
        return g;
    }
    private double Response(double hz, TrackTone t)
    {
        // EQ is forced on, so the curve still shows the shape of the settings while EQ is
        // bypassed.
        var enabled = t with { EqEnabled = true };
        double total = 0;
        for (int i = 0; i < 6; i++) total += Biquad.Section(i, enabled, Rate).ResponseDb(hz, Rate);
        // A non-finite sum is drawn at -12 dB, the bottom of the plot.
        return double.IsFinite(total) ? total : -12;
    }
    private double[] Curve()
    {
        // Smoothstep easing over 0.15 s: at 0.075 s, p is 0.5 and ease is 0.25 × 2 = 0.5.
        double p = Math.Clamp((clock.Elapsed.TotalSeconds - curveTime) / 0.15, 0, 1), ease = p * p * (3 - 2 * p);
        return Enumerable.Range(0, 201).Select(i =>
        {
            // Index i covers 201 points: an input level from -60 to 0 dB in 0.3 dB steps for the
            // dynamics views, or a frequency of 20·1000^(i/200) for the EQ view.
            double input = -60 + i * 60.0 / 200;
            // For the compressor, output is input minus reduction plus makeup; for other non-EQ
            // modes, GateRange is added only below the gate threshold.
            double target = Mode == 0 ? Response(20 * Math.Pow(1_000, i / 200.0), Tone) : Mode == 1 ? input - ToneDynamics.Reduction(input, Tone.CompThreshold, Tone.CompRatio, Tone.CompKnee) + Tone.CompMakeup : input + (input < Tone.GateThreshold ? Tone.GateRange : 0);
            return curveFrom.Length == 201 ? curveFrom[i] + (target - curveFrom[i]) * ease : target;
        }).ToArray();
    }
    /// <summary>
    /// Each handle sits on the summed response at its band frequency; the HP handle sits at -3 dB
    /// while the low cut is off.
    /// </summary>
    private Point Dot(int b) => new(X(Tone.Frequency(b)), Y(b == 4 && !Tone.LowCut ? -3 : Response(Tone.Frequency(b), Tone)));
    public void Redraw()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var c = MonitorColors.For(Palette.Current);
        var r = Plot;
        // In the dynamics views the overlay is cleared, and the readout modes also clear the bars,
        // because those layers are not repainted there.
        if (Mode != 0) { overVisual.RenderOpen().Close(); if (Mode >= 3) barsVisual.RenderOpen().Close(); }
        using (var dc = visual.RenderOpen()) DrawBase(dc, c, r);
        if (Mode == 0) { DrawBars(c, r); DrawOverlay(c, r); }
        else if (Mode < 3) DynamicsLive(c);
    }
    public void Frame()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        bool wasVisible = barAlpha > 0;
        if (Bands.Length > 0)
        {
            // The bars restart from raw values when the band count changes or they were hidden, so
            // they never ease from stale data.
            if (shownBands.Length != Bands.Length || barAlpha == 0) { shownBands = (float[])Bands.Clone(); shownPeaks = (float[])BandPeaks.Clone(); }
            else for (int i = 0; i < Bands.Length; i++)
                {
                    float d = Bands[i] - shownBands[i];
                    // Rises at half the gap per frame and falls at 18 percent; a bar shown at -20
                    // with a target of 0 moves to -10.
                    shownBands[i] += d * (d > 0 ? 0.5f : 0.18f);
                    if (i < BandPeaks.Length && i < shownPeaks.Length) shownPeaks[i] += (BandPeaks[i] - shownPeaks[i]) * 0.35f;
                }
            // fadeBands aliases shownBands, so later easing also updates the faded copy; alpha
            // gains 0.09 per frame and reaches full after about 12 frames.
            fadeBands = shownBands; fadePeaks = shownPeaks; barAlpha = Math.Min(1, barAlpha + 0.09);
        }
        else barAlpha = Math.Max(0, barAlpha - 0.09);
        // Highlight priority is the dragged handle, then the mouse hover, then the external
        // preview.
        int? previewTarget = selected ?? hovered ?? PreviewHover;
        bool radiiChanged = false;
        for (int i = 0; i < 5; i++)
        {
            double target = previewTarget == i ? 8 : 6;
            // Each frame moves 30 percent toward the target and snaps once within 0.05, so redraws
            // stop when the radius settles.
            if (Math.Abs(target - radii[i]) > 0.05) { radii[i] += (target - radii[i]) * 0.3; radiiChanged = true; }
            else radii[i] = target;
        }
        frameCount++;
        if (Mode >= 3)
        {
            // Builds the same text that DrawBase shows, so it can be compared with the last shown
            // value.
            string gr = !(Mode == 3 ? Tone.CompEnabled : Tone.GateEnabled) ? "" : Latest is { } s ? $"GR {(Mode == 3 ? s.Comp : s.Gate):0.0} dB" : "GR —";
            if (gr != grShown) { grShown = gr; Redraw(); }
        }
        else if (Mode != 0)
        {
            // The curve lives on the base layer in these views, so a full redraw is needed while
            // it eases; the 0.2 s window covers the 0.15 s ease. Otherwise only the live dot and
            // meter repaint.
            if (clock.Elapsed.TotalSeconds - curveTime < 0.2) Redraw(); else DynamicsLive(MonitorColors.For(Palette.Current));
        }
        else
        {
            var c = MonitorColors.For(Palette.Current);
            var r = Plot;
            DrawBars(c, r);
            // The overlay is repainted only while a radius animates, the curve eases, or the bars
            // appear or vanish, which toggles the hint text.
            if (radiiChanged || clock.Elapsed.TotalSeconds - curveTime < 0.2 || wasVisible != barAlpha > 0) DrawOverlay(c, r);
        }
    }
    private void DrawBase(DrawingContext dc, MonitorColors c, Rect r)
    {
        // Readout modes draw only right-aligned text at the top edge, with no background.
        if (Mode >= 3) { if (Mode == 3 ? Tone.CompEnabled : Tone.GateEnabled) Text(dc, Latest is { } s ? $"GR {(Mode == 3 ? s.Comp : s.Gate):0.0} dB" : "GR —", ActualWidth, 2, Colors.DarkOrange, 10, true); return; }
        dc.DrawRoundedRectangle(Brush(c.Well), null, new(0, 0, ActualWidth, ActualHeight), 10, 10);
        if (Mode != 0) { Dynamics(dc, c); return; }
        var pen = new Pen(Brush(c.Grid, .5), .6);
        foreach (double f in new[] { 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 })
        {
            dc.DrawLine(pen, new(X(f), r.Top), new(X(f), r.Bottom));
            Text(dc, f >= 1000 ? $"{f / 1000:0}k" : $"{f:0}", X(f) - 8, r.Bottom + 7, c.Label, 8);
        }
        foreach (double db in new[] { -12, -6, 0, 6, 12 })
        {
            // The 0 dB line uses the label colour so it stands out from the grid.
            dc.DrawLine(new Pen(Brush(db == 0 ? c.Label : c.Grid, .5), .6), new(r.Left, Y(db)), new(r.Right, Y(db)));
            Text(dc, db > 0 ? $"+{db:0}" : $"{db:0}", 5, Y(db) - 5, c.Label, 8);
        }
    }
    private void DrawBars(MonitorColors c, Rect r)
    {
        // Scales a label-coloured alpha by barAlpha so the bars fade together.
        Color A(double a) => Color.FromArgb((byte)Math.Round(255 * a * barAlpha), c.Label.R, c.Label.G, c.Label.B);
        using var dc = barsVisual.RenderOpen();
        if (barAlpha > 0 && fadeBands.Length > 0)
        {
            if (Tone.EqEnabled) RtaVisual.Draw(dc, fadeBands, fadePeaks, r, null, Color.FromArgb((byte)Math.Round(c.Peak.A * barAlpha), c.Peak.R, c.Peak.G, c.Peak.B), barAlpha);
            else RtaVisual.Draw(dc, fadeBands, fadePeaks, r, A(.2), A(.45), 1);
        }
    }
    private void DrawOverlay(MonitorColors c, Rect r)
    {
        using var dc = overVisual.RenderOpen();
        // The hint appears only while no bars are visible.
        if (barAlpha <= 0 || fadeBands.Length == 0) Text(dc, "재생하거나 미리듣기하면 소리 모양이 보여요", Math.Max(40, ActualWidth - 235), 7, c.Label, 10);
        var curve = Curve().Select((db, i) => new Point(X(20 * Math.Pow(1_000, i / 200.0)), Y(db))).ToList();
        if (Tone.EqEnabled)
        {
            // The fill polygon is closed down along the -12 dB line.
            var fill = new List<Point>(curve) {
                new(r.Right, Y(-12)), new(r.Left, Y(-12))
            };
            var cc = MonitorColors.EqCurve;
            // Absolute mapping pins the gradient to the +12 and -12 dB rows, whatever the curve's
            // bounds.
            dc.DrawGeometry(new LinearGradientBrush(Color.FromArgb(0x57, cc.R, cc.G, cc.B), Color.FromArgb(0x24, cc.R, cc.G, cc.B), new(0, Y(12)), new(0, Y(-12))) { MappingMode = BrushMappingMode.Absolute }, null, Path(fill, true));
        }
        dc.DrawGeometry(null, new Pen(Tone.EqEnabled ? Brush(MonitorColors.EqCurve) : Brush(c.Label, .7), 2), Path(curve));
        if (selected is int band)
        {
            var selectedCurve = new List<Point>();
            var enabled = Tone with { EqEnabled = true };
            // Bands 0 to 3 use filter sections 2 to 5, and the HP handle sums sections 0 and 1,
            // drawn at 151 points.
            for (int i = 0; i <= 150; i++) { double f = 20 * Math.Pow(1_000, i / 150.0), db = band < 4 ? Biquad.Section(band + 2, enabled, Rate).ResponseDb(f, Rate) : Biquad.Section(0, enabled, Rate).ResponseDb(f, Rate) + Biquad.Section(1, enabled, Rate).ResponseDb(f, Rate); selectedCurve.Add(new(X(f), Y(db))); }
            dc.DrawGeometry(null, new Pen(Brush(band < 4 ? BandColors[band] : c.Label, .6), 1), Path(selectedCurve));
        }
        int? hoveredNow = selected ?? hovered ?? PreviewHover;
        for (int b = 0; b < 5; b++)
        {
            var p = Dot(b); Color color = b < 4 && Tone.EqEnabled ? BandColors[b] : c.Label;
            // An external preview forces the full radius immediately, bypassing the animation.
            double radius = PreviewHover == b ? 8 : radii[b];
            // While the low cut is off, the HP handle is drawn hollow with a faint label-coloured
            // ring.
            dc.DrawEllipse(b == 4 && !Tone.LowCut ? null : Brush(color, Tone.EqEnabled ? 1 : .55), new Pen(Brush(b == 4 && !Tone.LowCut ? c.Label : c.Well, b == 4 && !Tone.LowCut ? .45 : 1), 1.5), p, radius, radius);
            if (hoveredNow == b) dc.DrawEllipse(null, new Pen(Brush(Colors.White), 1), p, 10, 10);
            if (b < 4) Text(dc, (b + 1).ToString(), p.X - 2.6, p.Y - 5, Colors.White, 8);
            else Text(dc, "HP", p.X - 7, p.Y + 10, c.Label, 8);
        }
        if (hoveredNow is int h)
        {
            var p = Dot(h);
            // Bands 1 and 2 show Q, and bands 0 and 3 are labelled as shelves; the format prints
            // +0.0 or -0.0 with an explicit sign.
            string label = h == 4 ? $"HP · {Tone.Frequency(h):0} Hz · {Tone.LowCutSlope} dB/oct" : $"{Names[h]} · {Tone.Frequency(h):0} Hz · {Tone.Db(h):+0.0;-0.0;0.0} dB · {(h is 1 or 2 ? $"Q {Tone.Q(h):0.0}" : "Shelf")}";
            // The width is estimated at 5.7 px per character plus padding, and the box is clamped
            // to 8 px margins with its top at 28 or lower.
            double width = label.Length * 5.7 + 16;
            var rect = new Rect(Math.Clamp(p.X - 35, 8, Math.Max(8, ActualWidth - width - 8)), Math.Max(28, p.Y - 36), width, 24);
            dc.DrawRoundedRectangle(Brush(c.Panel), null, rect, 5, 5);
            Text(dc, label, rect.Left + 8, rect.Top + 6, c.Text, 10);
        }
    }
    private void Dynamics(DrawingContext dc, MonitorColors c)
    {
        var r = Plot; Color line = (Mode == 1 ? Tone.CompEnabled : Tone.GateEnabled) ? Mode == 1 ? BandColors[1] : Colors.DarkOrange : Color.FromArgb(0xb3, c.Label.R, c.Label.G, c.Label.B);
        // Maps input to x and output to y over -60 to 0 dB, clamped to the square.
        Point P(double input, double output) => new(r.Left + Math.Clamp((input + 60) / 60, 0, 1) * r.Width, r.Bottom - Math.Clamp((output + 60) / 60, 0, 1) * r.Height);
        for (double g = -60; g <= 0; g += 20) { var p = P(g, g); dc.DrawLine(new(Brush(c.Grid), .6), new(p.X, r.Top), new(p.X, r.Bottom)); dc.DrawLine(new(Brush(c.Grid), .6), new(r.Left, p.Y), new(r.Right, p.Y)); Text(dc, $"{g:0}", p.X - 7, r.Bottom + 5, c.Label, 8); Text(dc, $"{g:0}", 0, p.Y - 5, c.Label, 8); }
        // The diagonal marks unity gain, where output equals input.
        dc.DrawLine(new(Brush(c.Label, .35), .6), P(-60, -60), P(0, 0));
        double threshold = Mode == 1 ? Tone.CompThreshold : Tone.GateThreshold;
        dc.DrawLine(new(Brush(line, .5), .6) { DashStyle = DashStyles.Dash }, P(threshold, -60), P(threshold, 0));
        var mapped = Curve().Select((db, i) => P(-60 + i * 60.0 / 200, db));
        dc.DrawGeometry(null, new Pen(Brush(line), 2), Path(mapped));
        // Empty meter track; DynamicsLive fills it on the bars layer.
        dc.DrawRectangle(Brush(c.Grid), null, new(r.Right + 12, r.Top, 6, r.Height)); Text(dc, "GR", r.Right + 8, r.Bottom + 5, c.Label, 8);
    }
    private void DynamicsLive(MonitorColors c)
    {
        var r = Plot;
        Point P(double input, double output) => new(r.Left + Math.Clamp((input + 60) / 60, 0, 1) * r.Width, r.Bottom - Math.Clamp((output + 60) / 60, 0, 1) * r.Height);
        Color line = (Mode == 1 ? Tone.CompEnabled : Tone.GateEnabled) ? Mode == 1 ? BandColors[1] : Colors.DarkOrange : Color.FromArgb(0xb3, c.Label.R, c.Label.G, c.Label.B);
        using var dc = barsVisual.RenderOpen();
        // Without a sample, the reduction is 0 and the meter stays empty.
        float reduction = Mode == 1 ? Latest?.Comp ?? 0 : Latest?.Gate ?? 0;
        // The dot marks the current output: input 20 dB down with 6 dB of reduction and 2 dB of
        // makeup lands at -24 dB. Makeup applies only to the compressor.
        if (Latest is { } s) { bool active = Mode == 1 ? Tone.CompEnabled : Tone.GateEnabled; if (active) { double input = Mode == 1 ? s.CompInput : s.Input; dc.DrawEllipse(Brush(line), null, P(input, input - reduction + (Mode == 1 ? Tone.CompMakeup : 0)), 3, 3); } }
        // The meter fills from the top in proportion to reduction over 60 dB, so 30 dB fills half.
        dc.DrawRectangle(Brush(Colors.DarkOrange), null, new(r.Right + 12, r.Top, 6, Math.Clamp(reduction / 60, 0, 1) * r.Height));
    }
    private int? Nearest(Point p)
    {
        // Picks the closest handle by squared distance, then accepts it only within 18 px.
        int band = Enumerable.Range(0, 5).MinBy(b => (Dot(b) - p).LengthSquared);
        return (Dot(band) - p).Length <= 18 ? band : null;
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Mode != 0) return;
        var p = e.GetPosition(this);
        // A click that misses every handle leaves selected null and ends here without capture.
        selected = Nearest(p); lastY = p.Y; dragStartY = p.Y; dragStartDb = selected is int b ? Tone.Db(b) : 0;
        if (selected is not int band) return;
        CaptureMouse();
        // Double-click resets gain to 0 dB; the HP handle has no gain to reset.
        if (e.ClickCount == 2 && band < 4) { Tone = Tone.Band(band, db: 0); Changed?.Invoke(Tone); }
        Redraw(); e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (Mode != 0) return;
        var p = e.GetPosition(this);
        hovered = Nearest(p);
        if (selected is int b && e.LeftButton == MouseButtonState.Pressed)
        {
            // The plot height spans 24 dB, rounded to 0.1 dB; with a height of 240, dragging up 30
            // px adds 3.0 dB.
            double db = Math.Round((dragStartDb + (dragStartY - p.Y) / Plot.Height * 24) * 10, MidpointRounding.AwayFromZero) / 10;
            // With Alt held, Q changes by 0.03 per pixel of vertical motion. Otherwise, frequency
            // comes from the inverse of X, rounded to whole hertz, and gain snaps to 0 within ±0.3
            // dB.
            Tone = (!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? Tone.Band(b, frequency: Math.Round(20 * Math.Pow(1_000, (p.X - Plot.Left) / Plot.Width), MidpointRounding.AwayFromZero), db: Math.Abs(db) <= .3 ? 0 : db) : Tone.Band(b, q: Tone.Q(b) + (lastY - p.Y) * .03)).Sanitized();
            lastY = p.Y; Changed?.Invoke(Tone);
        }
        Redraw();
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) { selected = null; ReleaseMouseCapture(); Redraw(); }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Mode != 0 || Nearest(e.GetPosition(this)) is not int band) return;
        // One wheel notch, a delta of 120, changes Q by 0.1.
        Tone = Tone.Band(band, q: Tone.Q(band) + e.Delta / 120.0 * .1).Sanitized();
        Changed?.Invoke(Tone); Redraw(); e.Handled = true;
    }
}
