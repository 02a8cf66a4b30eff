/*
 * Draws a live mixer meter display as a WPF element built from stacked DrawingVisuals: a static
 * back layer, an overlay for the EQ curve, RTA bars and gain reduction, and one retained visual
 * per strip. Rebuild reads MixerLink.Shared, lays out the headline, strip panels, unlit ladders,
 * pills, names and the optional channel pane, and caches rasterized lit-prefix bitmaps per row. A
 * 30 Hz dispatcher timer drives Step, which polls levels, applies attack, release, peak hold and
 * clip timing, and repaints only the strips whose lit count, hold segment or clip flag changed.
 * Step then calls StepReduction, which redraws the overlay only when its key changes. Step draws
 * no strips until Rebuild has filled the plots, row images and segment pitch.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CuePlayer.Core;
using static CuePlayer.Core.MixerChannel;
using Band = CuePlayer.Core.MixerChannel.Band;

namespace CuePlayer.App;

/// <summary>Mixer meter surface: per-strip level meters with clip and peak hold, a connection headline, and for
/// the detail-capable family a side pane with the selected channel's EQ, gate and compressor.</summary>
public sealed class MixerMeterSurface : FrameworkElement
{
    /// <summary>Frozen Brush per colour, shared by every draw.</summary>
    static readonly Dictionary<Color, SolidColorBrush> brushes = new();
    /// <summary>
    /// Returns one frozen brush per colour and reuses it on later calls. Frozen brushes skip change
    /// notification and can be shared by every draw. Entries are never removed, so the cache grows
    /// with each distinct colour passed in, including every alpha variant built by tg or
    /// Color.FromArgb.
    /// </summary>
    static SolidColorBrush Frozen(Color col)
    {
        if (brushes.TryGetValue(col, out var b)) return b;
        b = new SolidColorBrush(col);
        b.Freeze();
        return brushes[col] = b;
    }
    /// <summary>
    /// dB scale marks, evenly spaced on screen. Eight marks make seven equal intervals, so each
    /// interval gets 1/7 of the meter height even though the dB gaps differ (18 dB at the bottom, 2
    /// dB at the top).
    /// </summary>
    static readonly double[] Marks = { -60, -42, -30, -18, -12, -6, -2, 0 };
    /// <summary>
    /// Labelled ticks drawn beside each meter row; 0 is left out because the CLIP label sits just
    /// above the ladder top.
    /// </summary>
    static readonly double[] Ticks = { -2, -6, -12, -18, -30, -42, -60 };
    /// <summary>Gate and compressor lanes share one orange.</summary>
    static readonly Color DynOrange = MonitorColors.Rgb(0xFF8A1F);
    /// <summary>
    /// Same RGB as k with alpha a scaled to a byte; a is expected in 0..1, for example 0.6 gives
    /// alpha 153.
    /// </summary>
    internal static Color tg(Color k, double a) => Color.FromArgb((byte)(a * 255), k.R, k.G, k.B);
    readonly VisualCollection visuals;
    /// <summary>
    /// back holds everything Rebuild draws; grVisual holds the detail overlay redrawn by
    /// StepReduction. Both are added first, so the per-strip visuals appended later render above
    /// them.
    /// </summary>
    readonly DrawingVisual back = new(), grVisual = new();   // GR overlay: data-bound, so no "unchanged -> skip" path
    /// <summary>
    /// Concatenation of every input the back layer depends on; Rebuild compares against it to skip
    /// redundant redraws.
    /// </summary>
    string staticKey = "";
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Vertical distance between segment bottoms, recomputed by Rebuild so the segments exactly
    /// fill the meter height; the 4.5 starting value applies only before the first layout.
    /// </summary>
    double segPitch = 4.5;
    double SegH => segPitch - SegGap;
    readonly List<Rect> plots = new();                          // meter column per strip
    readonly List<int> stripRow = new();                        // plots index -> mixer row
    readonly List<Rect> hitSlots = new();
    readonly List<DrawingVisual> lives = new();                 // retained strip visuals; redrawn only when lit range changes
    /// <summary>
    /// One array per row, shared with litCache; an entry at index n is an image of the bottom n
    /// segments, and index 0 stays null.
    /// </summary>
    readonly List<BitmapSource[]> litImages = new();            // rasterized lit prefix per row, indexed by lit count
    /// <summary>
    /// Keyed by meter width, height, segment count and DPI, so rows or rebuilds with identical
    /// geometry reuse the same bitmaps instead of re-rendering them.
    /// </summary>
    readonly Dictionary<string, BitmapSource[]> litCache = new();
    /// <summary>
    /// State computed by the latest Step per strip: lit segment count, hold segment index (-1 when
    /// none shown) and the clip flag below.
    /// </summary>
    int[] ons = Array.Empty<int>(), holdsAt = Array.Empty<int>();
    /// <summary>
    /// What each strip visual last painted; an empty drawnOns tells Step to repaint every strip.
    /// </summary>
    int[] drawnOns = Array.Empty<int>(), drawnHolds = Array.Empty<int>();
    bool[] clipsOn = Array.Empty<bool>(), drawnClips = Array.Empty<bool>();
    /// <summary>
    /// Smoothed level and peak-hold level per strip in dBFS, with -120 used as silence.
    /// </summary>
    float[] cur = Array.Empty<float>(), peak = Array.Empty<float>();
    /// <summary>
    /// peakAt is the clock time of the last new peak; clipUntil is the clock time until which the
    /// clip chip stays lit.
    /// </summary>
    double[] peakAt = Array.Empty<double>(), clipUntil = Array.Empty<double>();
    /// <summary>
    /// Render priority keeps the tick in step with WPF rendering; one tick every 1/30 s.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer frameTimer = new(System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(1.0 / 30) };
    /// <summary>
    /// Key of the mixer whose levels fill cur and peak; a different key causes Rebuild to reset
    /// them.
    /// </summary>
    string shownMixer = "";

    /// <summary>Starts or stops the frame timer.</summary>
    public void SetActive(bool on) { if (on) frameTimer.Start(); else frameTimer.Stop(); }

    // diagnostics: rebuild count, strips lit on the last step, strips laid out.
    internal int RebuildCount { get; private set; }
    internal int LitCount { get; private set; }
    internal int StripCount => plots.Count;

    /// <summary>
    /// Wires the two fixed visuals into the visual tree and ties the frame timer to Loaded and
    /// Unloaded; ticks while the element is hidden do nothing.
    /// </summary>
    public MixerMeterSurface()
    {
        visuals = new VisualCollection(this) { back, grVisual };
        frameTimer.Tick += (_, _) => { if (IsVisible) Step(); };
        // Only tick while loaded.
        Loaded += (_, _) => frameTimer.Start();
        Unloaded += (_, _) => frameTimer.Stop();
    }
    protected override int VisualChildrenCount => visuals.Count;
    protected override Visual GetVisualChild(int index) => visuals[index];
    /// <summary>
    /// Each size change goes through Rebuild's key check, which includes the rounded width and
    /// height, so only real size changes redraw.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Rebuild(force: false);
    }

    double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;
    static FontFamily UiFont => (FontFamily)System.Windows.Application.Current.FindResource("UiFont");
    static readonly FontFamily Narrow = new("Bahnschrift SemiCondensed, Bahnschrift, Segoe UI");
    static MonitorColors C => MonitorColors.For(AppTheme.Dark);
    /// <summary>
    /// Picks the typeface by case: narrow requests get the condensed family, sizes of 15 and up get
    /// the application's UiFont resource, smaller text inherits the element's font. Sizes of 20 and
    /// up always use Ideal formatting; smaller ones follow the element's formatting mode.
    /// </summary>
    FormattedText Text(string s, double size, Color color, FontWeight? weight = null, bool narrow = false) => new(
        s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(narrow ? Narrow : size >= 15 ? UiFont : TextElement.GetFontFamily(this),
                     FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal),
        size, Frozen(color), null,
        size >= 20 ? TextFormattingMode.Ideal : TextOptions.GetTextFormattingMode(this), Dip)
    { };
    /// <summary>
    /// x is the anchor for the given alignment: Right shifts left by the full text width, Center by
    /// half. In Display formatting mode the position goes through TextQuality.Snap with the current
    /// pixels-per-dip.
    /// </summary>
    void DrawText(DrawingContext dc, FormattedText t, double x, double y, TextAlignment align)
    {
        double dx = align switch { TextAlignment.Right => -t.Width, TextAlignment.Center => -t.Width / 2, _ => 0 };
        var pos = new Point(x + dx, y);
        dc.DrawText(t, TextOptions.GetTextFormattingMode(this) == TextFormattingMode.Display
            ? TextQuality.Snap(pos, Dip) : pos);
    }
    Rect eqGraph, gateGraph, compGraph, gateTrack, compTrack;   // response curves, gate/comp graphs, reduction tracks (screen px)
    const double DetailW = 400;
    Rect detailRect;
    Core.MixerChannel? shownChannel;                             // sampled by StepReduction for the input dot
    bool grDrawn;
    /// <summary>
    /// Maps dB to 0..1 meter height by linear interpolation inside the Marks interval that contains
    /// it. Input is clamped to -60..0. Example: -9 dB lands in the -12..-6 interval at half way,
    /// giving (4 + 0.5) / 7 ≈ 0.643; -60 gives 0, 0 gives 1.
    /// </summary>
    static double Fraction(double db)
    {
        double v = Math.Clamp(db, CompLo, 0);
        for (int i = 1; i < Marks.Length; i++)
            if (v <= Marks[i]) return (i - 1 + (v - Marks[i - 1]) / (Marks[i] - Marks[i - 1])) / (Marks.Length - 1);
        return 1;
    }
    /// <summary>
    /// Example: frac 0.5 gives x = 3.5, i = 3, so -18 + 0.5 × 6 = -15 dB. The Min keeps frac 1
    /// inside the last interval and returns 0.
    /// </summary>
    static double DbAt(double frac)                          // inverse of Fraction: segment midpoint -> threshold zone
    {
        double x = Math.Clamp(frac, 0, 1) * (Marks.Length - 1);
        int i = Math.Min((int)x, Marks.Length - 2);
        return Marks[i] + (x - i) * (Marks[i + 1] - Marks[i]);
    }
    /// <summary>
    /// Four colour zones by threshold: above -3 dB, above -9, above -18, and everything lower.
    /// </summary>
    static Color Zone(double db) => MonitorColors.Rgb(db > -3 ? 0xF15459 : db > -9 ? 0xEBC64D
                                                    : db > -18 ? 0x38CE85 : 0x35B8C4);
    /// <summary>
    /// Rectangle of segment k counted from the bottom of col (k = 0 is the lowest). Each slot is
    /// segPitch tall, and the top SegGap of it is left empty as the gap to the next segment.
    /// </summary>
    Rect Seg(int k, Rect col) => new(col.Left, col.Bottom - (k + 1) * segPitch + SegGap, col.Width, SegH);
    /// <summary>
    /// Segments per meter from the latest Rebuild; every row has the same height, so each row
    /// computes the same value.
    /// </summary>
    int segCount;
    /// <summary>
    /// Clock time of the previous Step, used to size per-frame release and decay.
    /// </summary>
    double lastStep;
    /// <summary>
    /// Buffer handed to MixerLink.Levels and replaced by the array it returns, so later calls can
    /// reuse it.
    /// </summary>
    float[] levelBuf = Array.Empty<float>();
    /// <summary>
    /// Lower ends of the gate and compressor transfer graphs in dB; both graphs end at 0 dB.
    /// </summary>
    const double GateLo = -80, CompLo = -60;
    StreamGeometry? eqCurve, eqFill;                         // null when unknown — no misleading zero line
    Color eqCurveColor;
    Point? hpDot;
    Brush? rtaBrush;
    (Point, Color, string)[] eqDots = Array.Empty<(Point, Color, string)>();
    string drawnDetail = "";                                 // what the detail overlay currently shows
    const double HeaderH = 52, Pad = 16, SegGap = 1.5, ClipH = 6;

    // Headline text, sub line and status dot colour for the current link state.
    (string Title, string Sub, Color Dot) Headline(Core.MixerLink link)
    {
        var c = C;
        switch (link.Status)
        {
            case Core.MixerLink.LinkStatus.Connected:
                // Connected assumes link.Mixer is set; the other cases fall back when it is null.
                return (link.Mixer!.Label, "", MonitorColors.Green);
            case Core.MixerLink.LinkStatus.Lost:
                return (link.Mixer?.Label ?? "믹서", "미터가 안 들어와요 · 다시 찾는 중 (믹서 전원 · 랜선 · 와이파이를 확인해 주세요)", MonitorColors.Yellow);
            case Core.MixerLink.LinkStatus.Searching:
                if (link.Found.Count > 1)
                    return ($"믹서 {link.Found.Count}대를 찾았어요", "오른쪽 위 'Select Mixer' 에서 고를 수 있어요", c.Label);
                return ("믹서 찾는 중…", "같은 네트워크(공유기 · 랜)의 X32 · M32 · XR · WING 믹서를 찾아요. 오래 걸리면 'Select Mixer → Enter IP Address', 윈도우 방화벽에서 CuePlayer 허용", c.Label);
            case Core.MixerLink.LinkStatus.Failed:
                return ("네트워크를 열지 못했어요", "창을 닫았다 다시 열어 주세요", MonitorColors.ClipRed);
            default:
                return ("믹서 미터", "", c.Label);
        }
    }

    /// <summary>
    /// Redraws the back layer and recomputes all layout used by Step and StepReduction. With force
    /// false, an unchanged key skips the work, so calling it often costs only the key build.
    /// </summary>
    public void Rebuild(bool force)
    {
        var size = RenderSize;
        // Below 100 px in either direction nothing is laid out and the previous drawing stays.
        if (size.Width < 100 || size.Height < 100) return;
        var link = Core.MixerLink.Shared;
        var (title, sub, sc) = Headline(link);
        // Everything the static layer depends on goes in the key; an unchanged key skips the rebuild.
        string key = $"{link.Detail}|{link.Selected}|{(link.Detail is null ? "" : ChannelKey(link.Channel))}|{link.RtaOnThis}|{size.Width:0}x{size.Height:0}|{Dip}|{link.Profile.Family}|{string.Join("|", link.Names ?? Array.Empty<string>())}|{string.Concat(link.Muted.Select(m => m is null ? '?' : m.Value ? '1' : '0'))}|{string.Concat(link.Soloed.Select(m => m is null ? '?' : m.Value ? '1' : '0'))}|{link.DetailGeneration}|{title}|{sub}";
        // Mutes and solos go into the key as one character each (1, 0, or ? when unknown), so a
        // single toggle changes the key.
        if (!force && key == staticKey) return;
        staticKey = key;
        RebuildCount++;
        var c = C;
        var g = link.Profile;             // what the connected mixer has — rows, strips, family
        var rows = g.Rows; var strips = g.Strips;
        var names = link.Names; var muted = link.Muted; var soloed = link.Soloed;
        // Layout lists are rebuilt from scratch; Step indexes plots, stripRow and litImages by
        // strip and row, so all three must be refilled together below.
        plots.Clear(); stripRow.Clear(); litImages.Clear();
        hitSlots.Clear();
        const double top = 60;
        // Row height splits the space below the 60 px header between rows with 12 px gaps, never
        // under 120. Example: height 700 with two rows gives (700 − 60 − 16 − 12) / 2 = 306.
        double strH = Math.Max((size.Height - top - Pad - 12 * (rows.Length - 1)) / Math.Max(rows.Length, 1), 120);
        using var dc = back.RenderOpen();
        // Header: status dot, title, optional sub line.
        const double hs = 5;
        double hy = hs + 22;
        dc.DrawEllipse(Frozen(sc), null, new Point(Pad + 5, hy), hs, hs);
        var ht = Text(title, 14, c.Text, FontWeights.SemiBold);
        // The 160 px reserve keeps the title clear of the right side of the header; trimming holds
        // it to one line with an ellipsis.
        ht.MaxTextWidth = Math.Max(size.Width - 2 * Pad - 160, 50); ht.MaxLineCount = 1; ht.Trimming = TextTrimming.CharacterEllipsis;
        // With no sub line the title is centred on the status dot; otherwise it sits above the
        // dot's centre and the sub line below it.
        DrawText(dc, ht, Pad + 18, sub.Length == 0 ? hy - ht.Height / 2 : hy - ht.Height + 2, TextAlignment.Left);
        if (sub.Length > 0)
        {
            var hs2 = Text(sub, 11, c.Label);
            hs2.MaxTextWidth = Math.Max(size.Width - 2 * Pad - 160, 50); hs2.MaxLineCount = 1; hs2.Trimming = TextTrimming.CharacterEllipsis;
            DrawText(dc, hs2, Pad + 18, hy + 3, TextAlignment.Left);
        }
        // Running strip index across all rows and groups; it indexes profile strips, names, mutes
        // and solos in profile order.
        int s = 0;
        for (int r = 0; r < rows.Length; r++)
        {
            var groups = rows[r];
            // When the detail pane shows, every row panel gives up DetailW plus a 12 px gap on the
            // right.
            var panel = new Rect(Pad, top + r * (strH + 12), size.Width - 2 * Pad - (ShowsSide(link) ? DetailW + 12 : 0), strH);
            dc.DrawRectangle(Frozen(c.Panel), new System.Windows.Media.Pen(Frozen(c.Grid), 1), panel);
            int K = groups.Sum(g => g.Strips.Length);
            // Column width per strip after the 20 px padding, 26 px tick-label column and 14 px
            // between groups, capped at 56 px.
            double slot = Math.Min((panel.Width - 20 - 26 - 14 * (groups.Length - 1)) / Math.Max(K, 1), 56);
            // Meter top: 10 px padding, 20 px group title, 6 px to the rule, 4 px more, so 40 px
            // below the panel top.
            double meterTop = panel.Top + 10 + 20 + 6 + 4;
            // Leaves 71 px under the ladder for the SEL, mute/solo pills, label and name, plus 10
            // px padding; at least 30 px. Example: a 306 px row gives 306 − 40 − 81 = 185.
            double avail = Math.Max(panel.Bottom - 10 - 71 - meterTop, 30);
            // Pitch is exact: segments fill the container top-to-bottom.
            int dbRange = Marks.Length - 1; int segs = Math.Max((int)Math.Round((avail + SegGap) / 4.5 / dbRange) * dbRange, dbRange);
            // Segment count is rounded to a multiple of 7 so each of the seven Marks intervals
            // holds a whole number of segments. Example: avail 185 gives round(186.5 / 4.5 / 7) =
            // 6, so 42 segments at about 4.4 px each.
            segPitch = avail / segs;
            segCount = segs;
            // Meter bar width: slot minus 10, kept between 4 and 14 px.
            double mw = Math.Min(Math.Max(slot - 10, 4), 14);
            var eq = new Rect(panel.Left, meterTop, panel.Width, avail);
            foreach (double tick in Ticks)
            {
                // Tick labels use the same Fraction mapping as the segments, so they line up with
                // segment boundaries.
                double yy = eq.Bottom - Fraction(tick) * eq.Height;
                var t = Text($"{(int)tick}", 9, c.Label);
                DrawText(dc, t, panel.Left + 30, yy - t.Height / 2, TextAlignment.Right);
            }
            var clip = Text("CLIP", 8, c.Label, FontWeights.SemiBold);
            DrawText(dc, clip, panel.Left + 30, meterTop - 3 - ClipH / 2 - clip.Height / 2, TextAlignment.Right);
            double colsX = panel.Left + 10 + 26;
            foreach (var gp in groups)
            {
                double gw = slot * gp.Strips.Length;
                DrawText(dc, Text(gp.Title, 11, c.Label, FontWeights.Medium), colsX + 3, panel.Top + 9, TextAlignment.Left);
                dc.DrawRectangle(Frozen(c.Grid), null, new Rect(colsX + 3, panel.Top + 27, Math.Max(gw - 6, 0), 1));
                // The strips bound stops the loop if the profile rows list more strips than Strips
                // holds.
                for (int i = 0; i < gp.Strips.Length && s < strips.Length; i++, s++)
                {
                    var col = new Rect(colsX + slot * i, meterTop, slot, avail);
                    // The bar's left edge is rounded to a whole pixel so the lit bitmaps and unlit
                    // ladder stay crisp and aligned.
                    var plot = new Rect(Math.Round(col.Left + col.Width / 2 - mw / 2), meterTop, mw, avail);
                    plots.Add(plot);
                    stripRow.Add(r);
                    // Hit area spans the whole column, plus 30 px above for the clip chip and 60
                    // px below the meter.
                    hitSlots.Add(new Rect(col.Left, col.Top - 30, col.Width, col.Height + 30 + 60));
                    // Unlit ladder, drawn once per rebuild.
                    for (int k = 0; k < segs; k++)
                    {
                        // Each unlit segment takes the faint zone colour of the dB at its
                        // midpoint, so the ladder previews the lit colours.
                        Color zc = Zone(DbAt((k + 0.5) / segs));
                        dc.DrawRectangle(Frozen(Color.FromArgb(33, zc.R, zc.G, zc.B)), null, Seg(k, plot));
                    }
                    var rc = MonitorColors.Rgb(0xF15459);                // clip chip, unlit
                    dc.DrawRectangle(Frozen(Color.FromArgb(33, rc.R, rc.G, rc.B)), null, new Rect(plot.Left, plot.Top - ClipH - 3, plot.Width, ClipH));
                    // Mute and solo states past the end of their arrays count as unknown (null).
                    bool? m = s < muted.Length ? muted[s] : null, so = s < soloed.Length ? soloed[s] : null;
                    var flags = new System.Collections.Generic.List<(string Nm, bool? On, Color OnC, Color OnInk)>();
                    if (strips[s].SoloAddress is not null) flags.Add(("S", so, MonitorColors.Rgb(0xEBC64D), MonitorColors.Rgb(0x1A1A1A)));
                    if (strips[s].Mute is not null) flags.Add(("M", m, MonitorColors.Rgb(0xF15459), Colors.White));
                    // Flag pill width is half the column minus margins, at most 16 px.
                    double fw = Math.Min((col.Width - 6) / 2, Pad);
                    // SEL pill: centred below the meter.
                    if (g.Family != MixerFamily.Wing)
                    {
                        double bw = fw * 2 + 2;                                              // equal width to MUTE/SOLO
                        var pill = new Rect(col.Left + col.Width / 2 - bw / 2, plot.Bottom + 4, bw, ClipH + 5);
                        var on = link.Selected == s;
                        var red = MonitorColors.Rgb(0x38CE85);
                        // With nothing selected on a connected mixer every SEL pill is just an
                        // outline; otherwise the selected strip is filled solid and the rest
                        // faintly.
                        if (link.Selected is null && link.Status == Core.MixerLink.LinkStatus.Connected)
                        {
                            var outline = pill;
                            outline.Inflate(-0.5, -0.5);
                            dc.DrawRoundedRectangle(null, new System.Windows.Media.Pen(Frozen(c.Grid), 1), outline, SegGap, SegGap);
                        }
                        else
                            dc.DrawRoundedRectangle(Frozen(on ? red : Color.FromArgb(45, red.R, red.G, red.B)), null, pill, SegGap, SegGap);
                        var box = Text("SEL", 7.5, on ? MonitorColors.Rgb(0x0A0F1C) : Color.FromArgb(140, c.Label.R, c.Label.G, c.Label.B), FontWeights.Bold);
                        DrawText(dc, box, pill.Left + pill.Width / 2, pill.Top + (pill.Height - box.Height) / 2, TextAlignment.Center);
                    }
                    // Starting x that centres the flag pills, each fw wide with 2 px gaps, under
                    // the column.
                    double fx = col.Left + col.Width / 2 - (flags.Count * fw + Math.Max(flags.Count - 1, 0) * 2) / 2;
                    for (int fi = 0; fi < flags.Count; fi++)
                    {
                        var (nm, on, onC, ink) = flags[fi];
                        var pill = new Rect(fx + fi * (fw + 2), plot.Bottom + 17, fw, ClipH + 5);
                        // Known state: solid fill when on, faint fill when off. Unknown state
                        // draws only an outline, and its text is fainter (alpha 75 instead of
                        // 140).
                        if (on is { } v) dc.DrawRoundedRectangle(Frozen(v ? onC : Color.FromArgb(45, onC.R, onC.G, onC.B)), null, pill, SegGap, SegGap);
                        else
                        {
                            var outline = pill;
                            outline.Inflate(-0.5, -0.5);
                            dc.DrawRoundedRectangle(null, new System.Windows.Media.Pen(Frozen(c.Grid), 1), outline, SegGap, SegGap);
                        }
                        var t = Text(nm, 8, on ?? false ? ink : Color.FromArgb(on is null ? (byte)75 : (byte)140, c.Label.R, c.Label.G, c.Label.B), FontWeights.Bold);
                        DrawText(dc, t, pill.Left + pill.Width / 2, pill.Top + (pill.Height - t.Height) / 2, TextAlignment.Center);
                    }
                    var nt = Text(strips[s].Label, 10, c.Text, FontWeights.Medium);
                    DrawText(dc, nt, col.Left + col.Width / 2, plot.Bottom + 31, TextAlignment.Center);
                    // The mixer's channel name for this strip, or nothing when names run short or
                    // the entry is null.
                    string sc2 = s < names.Length ? names[s] ?? "" : "";
                    if (sc2.Length > 0)
                        DrawName(dc, sc2, c.Label, new Rect(col.Left + 1, plot.Bottom + 44, col.Width - 2, 26));
                }
                // Moves past this group's columns and the 14 px gap between groups.
                colsX += gw + 14;
            }
            // Lit prefixes for this row: one image per lit count, cached by size, segment count and DPI.
            var cell = new Rect(0, 0, mw, avail);
            var dpi = VisualTreeHelper.GetDpi(this);
            // DPI scale is part of the key because the bitmaps are rendered at device resolution.
            string litKey = $"{mw:0.##}x{avail:0.##}x{segs}x{dpi.DpiScaleX}";
            if (litCache.TryGetValue(litKey, out var cached)) litImages.Add(cached);
            else
            {
                var images = new BitmapSource[segs + 1];
                // Builds one bitmap for each lit count from 1 to segs; Step then paints a lit
                // meter with a single DrawImage instead of one rectangle per segment.
                for (int lit = 1; lit <= segs; lit++)
                {
                    double yTop = Seg(lit - 1, cell).Top;
                    // Height from the top of the highest lit segment to the cell bottom; segment
                    // rects are shifted up by yTop so the image starts at the top lit segment.
                    double litH = avail - yTop;
                    var dv = new DrawingVisual();
                    using (var ldc = dv.RenderOpen())
                        for (int k = 0; k < lit; k++)
                        {
                            var segRect = Seg(k, cell);
                            segRect.Y -= yTop;
                            ldc.DrawRectangle(Frozen(Zone(DbAt((k + 0.5) / segs))), null, segRect);
                        }
                    // Pixel size is the DIP size times the DPI scale rounded up, at least 1 px,
                    // with the bitmap DPI set so it maps back to the same DIP size.
                    var bmp = new RenderTargetBitmap(Math.Max((int)Math.Ceiling(mw * dpi.DpiScaleX), 1), Math.Max((int)Math.Ceiling(litH * dpi.DpiScaleY), 1),
                        96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                    bmp.Render(dv);
                    bmp.Freeze();
                    images[lit] = bmp;
                }
                // Bounds memory: once more than 8 geometries are cached, all are dropped before
                // the new one is added. Arrays already in litImages stay usable.
                if (litCache.Count > 8) litCache.Clear();
                litCache[litKey] = images;
                litImages.Add(images);
            }
        }
        // Right-hand channel detail pane.
        detailRect = ShowsSide(link) ? new Rect(size.Width - Pad - DetailW, top, DetailW, Math.Max(size.Height - top - Pad, 100)) : Rect.Empty;
        if (ShowsSide(link))
        {
            if (link.Detail is { } d) DrawDetail(dc, d, link, c);
            else
            {
                shownChannel = null;
                DrawSelection(dc, link.Selected, link, c);   // narrated side panel while nothing is selected too
            }
        }
        else shownChannel = null;
        // Clearing drawnDetail makes StepReduction redraw the overlay; an empty drawnOns makes
        // Step repaint every strip visual, since the layout may have moved.
        drawnDetail = ""; drawnOns = Array.Empty<int>();   // force the overlay and strips to redraw
        // level state is per mixer: a switch resets it.
        string nowMixer = link.Mixer?.Key ?? "";
        // Smoothed levels restart at -120 when the strip count changes or another mixer is
        // connected, so no meter carries over another mixer's peaks.
        if (cur.Length != plots.Count || nowMixer != shownMixer)
        {
            shownMixer = nowMixer;
            cur = new float[plots.Count]; Array.Fill(cur, -120f);
            peak = (float[])cur.Clone(); peakAt = new double[plots.Count]; clipUntil = new double[plots.Count];
        }
        // Paints the strips right away instead of waiting for the next timer tick.
        Step();
    }

    // Strip name: shrink, then condense, until the words wrap into the cell; more than two lines fold into a trimmed second line.
    void DrawName(DrawingContext dc, string name, Color color, Rect r)
    {
        // Tries each size and width in turn, wrapping words greedily. It stops at the first try
        // where every single word fits the width and the lines, at 0.92 of their height, fit the
        // cell. If none fits, the last and smallest try is kept.
        var lines = new List<FormattedText>();
        // Four regular sizes from 10 down to 8.5, then seven condensed sizes from 10 down to 7.
        var fits = Enumerable.Range(0, 4).Select(i => (Size: 10 - i * 0.5, Narrow: false))
            .Concat(Enumerable.Range(0, 7).Select(i => (Size: 10 - i * 0.5, Narrow: true)));
        foreach (var (size, narrow) in fits)
        {
            lines = new List<FormattedText>();
            string line = "";
            bool wordsFit = true;
            foreach (var word in name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A single word wider than the cell makes this size fail, even though it is still
                // placed on its own line.
                if (Text(word, size, color, FontWeights.Medium, narrow).Width > r.Width) wordsFit = false;
                string joined = line.Length == 0 ? word : line + " " + word;
                // Greedy wrap: when adding the next word would overflow the width, the current
                // line is closed and the word starts a new one.
                if (line.Length > 0 && Text(joined, size, color, FontWeights.Medium, narrow).Width > r.Width)
                {
                    lines.Add(Text(line, size, color, FontWeights.Medium, narrow));
                    line = word;
                }
                else line = joined;
            }
            if (line.Length > 0) lines.Add(Text(line, size, color, FontWeights.Medium, narrow));
            // 0.92 tightens the line spacing; the same factor advances y when drawing below.
            if (wordsFit && lines.Sum(l => l.Height * 0.92) <= r.Height + 0.5) break;
        }
        // More than two lines: the first is kept, the rest are joined into one line trimmed with
        // an ellipsis, at a size derived from the first line's height, clamped to 7.5..10.
        if (lines.Count > 2)
        {
            var rest = Text(string.Join(" ", lines.Skip(1).Select(l => l.Text)), Math.Max(7.5, Math.Min(10, lines[0].Height / 1.3)), color, FontWeights.Medium);
            rest.MaxTextWidth = Math.Max(r.Width, 1); rest.MaxLineCount = 1; rest.Trimming = TextTrimming.CharacterEllipsis;
            lines = new List<FormattedText> { lines[0], rest };
        }
        double y = r.Top;
        foreach (var t in lines)
        {
            DrawText(dc, t, r.Left + r.Width / 2, y, TextAlignment.Center);
            y += t.Height * 0.92;
        }
    }

    // One pass over the levels — draws only what changed, in one render per visual.
    void Step()
    {
        double now = clock.Elapsed.TotalSeconds;
        // Example: at 30 fps dt is about 0.033 s; after a 2 s stall it is capped at 0.25.
        float dt = (float)Math.Clamp(now - lastStep, 1.0 / 240, 0.25);   // back from a sleep / GC stall: one step, not a jump
        lastStep = now;
        // Only the Levels array of the result is read here.
        var levels = Core.MixerLink.Shared.Levels(levelBuf);
        levelBuf = levels.Levels;                                                    // sizes to the mixer's strip count
        // Lit and hold positions use the current segment count.
        int litCount = segCount; int lit = 0;
        int n = Math.Min(plots.Count, cur.Length);
        // A new strip count reallocates the state arrays and empties drawnOns, which forces a full
        // repaint below.
        if (ons.Length != n) { ons = new int[n]; holdsAt = new int[n]; clipsOn = new bool[n]; drawnOns = Array.Empty<int>(); }
        bool dirty = false;
        for (int s = 0; s < n; s++)
        {
            // A level of -999 or lower, or a strip past the end of the returned levels, means no
            // data; the strip's smoothed, peak and clip state drop straight to silence.
            bool none = s >= levels.Levels.Length || levels.Levels[s] <= -999f;          // no data for this strip
            if (none) { cur[s] = -120f; peak[s] = -120f; clipUntil[s] = 0; }
            float t = none ? -120f : levels.Levels[s];
            // Rising levels jump up at once; falling levels drop at most 24 dB per second.
            // Example: dt 0.033 s allows 0.8 dB per frame.
            cur[s] = t >= cur[s] ? t : Math.Max(t, cur[s] - 24f * dt);          // attack instant, release smooth
            if (cur[s] >= peak[s]) { peak[s] = cur[s]; peakAt[s] = now; }          // new max resets the hold clock
            else if (now - peakAt[s] > 1.5) peak[s] = Math.Max(cur[s], peak[s] - 18f * dt);   // hold 1.5 s, then descend
            // Any input at or above -0.3 dBFS lights the clip chip for 2 seconds from the latest
            // such frame.
            if (t >= -0.3f) clipUntil[s] = now + 2;
            // Levels at or below -60 light nothing. Example: -18 dB with 42 segments gives
            // round(3/7 × 42) = 18 lit segments.
            int on = cur[s] > -60f ? Math.Min((int)Math.Round(Fraction(cur[s]) * litCount), litCount) : 0;
            if (on > 0) lit++;
            // Hold segment index, floored and kept below the top; peaks at or below -59 show none.
            int hold = peak[s] > -59f ? Math.Min((int)(Fraction(peak[s]) * litCount), litCount - 1) : -1;
            // The hold segment shows only at or above the first unlit segment; one inside the lit
            // bar would be hidden by it anyway.
            int hot = hold >= 0 && hold >= on ? hold : -1;
            bool flag = clipUntil[s] > now;
            // A strip is dirty only when one of its three drawn quantities changed, not when its
            // level moved within a segment.
            if (ons[s] != on || holdsAt[s] != hot || clipsOn[s] != flag) { dirty = true; ons[s] = on; holdsAt[s] = hot; clipsOn[s] = flag; }
        }
        LitCount = lit;
        StepReduction();
        // StepReduction runs before this return, so the overlay updates even on frames with no
        // strip changes.
        if (!dirty && drawnOns.Length == n) return;
        // A fresh drawn-state array means the strip visuals' contents can't be trusted, so every
        // strip repaints.
        bool rebuilt = drawnOns.Length != n;
        if (rebuilt) { drawnOns = new int[n]; drawnHolds = new int[n]; drawnClips = new bool[n]; }
        // Repaint only strips whose lit count, hold segment or clip flag changed since the last draw.
        while (lives.Count < n) { var dv = new DrawingVisual(); lives.Add(dv); visuals.Add(dv); }
        while (lives.Count > n) { visuals.Remove(lives[^1]); lives.RemoveAt(lives.Count - 1); }
        for (int s = 0; s < n; s++)
        {
            // Only strips whose painted state differs from the newly computed one are reopened;
            // RenderOpen clears a visual's previous content.
            if (!rebuilt && drawnOns[s] == ons[s] && drawnHolds[s] == holdsAt[s] && drawnClips[s] == clipsOn[s]) continue;
            drawnOns[s] = ons[s]; drawnHolds[s] = holdsAt[s]; drawnClips[s] = clipsOn[s];
            var plot = plots[s];
            using var dc = lives[s].RenderOpen();
            if (ons[s] > 0)                                                        // prefix image clipped to the lit count
            {
                double yTop = Seg(ons[s] - 1, plot).Top;
                // The row's prebuilt image for this lit count is stretched over the rect from the
                // top lit segment to the plot bottom, which matches its DIP size.
                dc.DrawImage(litImages[stripRow[s]][ons[s]], new Rect(plot.Left, yTop, plot.Width, plot.Bottom - yTop));
            }
            // The hold marker is one full-colour segment in the colour of its own zone.
            if (holdsAt[s] >= 0)
                dc.DrawRectangle(Frozen(Zone(DbAt((holdsAt[s] + 0.5) / litCount))), null, Seg(holdsAt[s], plot));
            // Lit clip chip covers the unlit chip drawn by Rebuild at the same spot.
            if (clipsOn[s])
                dc.DrawRectangle(Frozen(MonitorColors.Rgb(0xF15459)), null,
                    new Rect(plot.Left, plot.Top - ClipH - 3, plot.Width, ClipH));
        }
        return;
    }

    // The detail pane shows only for the detail-capable family while connected or reconnecting.
    static bool ShowsSide(Core.MixerLink link) => link.Profile.Family == MixerFamily.X32
        && link.Status is Core.MixerLink.LinkStatus.Connected or Core.MixerLink.LinkStatus.Lost;
    // Group title plus strip label for a strip index, in profile order.
    static string StripTitle(int i, Core.MixerLink link)
    {
        // Walks groups in profile order with a running start index. Example: groups of 16 and 8
        // strips put index 18 at the second group's third label. Indexes beyond all groups return
        // an empty string.
        int s = 0;
        foreach (var groups in link.Profile.Rows)
            foreach (var g in groups)
            {
                // Group titles starting with INPUT are shortened to just INPUT.
                if (i < s + g.Strips.Length) return (g.Title.StartsWith("INPUT") ? "INPUT" : g.Title) + " " + g.Strips[i - s].Label;
                s += g.Strips.Length;
            }
        return "";
    }

    // No channel detail yet: narrate the pane rather than leaving it blank.
    void DrawSelection(DrawingContext dc, int? sel, Core.MixerLink link, MonitorColors c)
    {
        // Placeholder pane when no channel detail has arrived: a waiting line with no selection,
        // or the selected strip's title and name with a hint.
        var r = detailRect;
        dc.DrawRectangle(Frozen(c.Panel), new System.Windows.Media.Pen(Frozen(c.Grid), 1), r);
        // Emptying the graph rects and curve makes StepReduction clear its overlay, since it needs
        // eqGraph.
        eqGraph = gateGraph = compGraph = gateTrack = compTrack = Rect.Empty; eqCurve = null;
        double x0 = r.Left + Pad, w = r.Width - 2 * Pad;
        // sel is null: only the waiting message is shown.
        if (sel is not { } ss)
        {
            DrawText(dc, Text("믹서에서 고른 채널을 읽는 중…", 12, c.Label), x0, r.Top + Pad, TextAlignment.Left);
            return;
        }
        DrawText(dc, Text(StripTitle(ss, link), 11, c.Label, FontWeights.Medium), x0, r.Top + 12, TextAlignment.Left);

        // Falls back to the strip title when the mixer has no name for the channel.
        string nameText = ss < link.Names.Length ? link.Names[ss] ?? "" : "";
        var nm = Text(nameText.Length == 0 ? StripTitle(ss, link) : nameText, 17, c.Text,
            FontWeights.SemiBold);
        nm.MaxTextWidth = w; nm.MaxLineCount = 1; nm.Trimming = TextTrimming.CharacterEllipsis;
        DrawText(dc, nm, x0, r.Top + 27, TextAlignment.Left);
        var note = Text("믹서에서 입력 채널을 고르면 EQ · 게이트 · 컴프가 여기에 보여요", 11, c.Label);
        note.MaxTextWidth = w;
        DrawText(dc, note, x0, r.Top + 62, TextAlignment.Left);
    }
    // Every channel value the detail pane draws, as one key.
    static string ChannelKey(Core.MixerChannel ch) => string.Join(",",
        new object[] { ch.Loaded, ch.HpKnown, ch.HpSlopeKnown, ch.EqKnown, ch.GateKnown, ch.DynKnown,
                       ch.HpOn, ch.Hpf.ToString("0.0"), ch.HpSlope,
                       ch.EqOn, ch.GateOn, ch.GateMode, ch.GateThr.ToString("0.0"), ch.GateRange.ToString("0.0"),
                       ch.DynOn, ch.DynMode, ch.DynThr.ToString("0.0"), ch.Ratio, ch.Knee, ch.Attack,
                       ch.Release.ToString("0"), ch.Makeup.ToString("0.0") }
            .Concat(ch.Bands.Select(b => $"{b.Type}/{b.Freq:0}/{b.Gain:0.0}/{b.Q:0.00}")));
    // Hz/dB labels; 0.1 dB steps, U+2212 minus, decimal point.
    static string Hz(double f) => f >= 1000 ? (f / 1000).ToString(f >= 10000 ? "0" : "0.0", CultureInfo.InvariantCulture) + "k Hz" : $"{Math.Round(f)} Hz";
    /// <summary>
    /// Example: Db(2, plus: true) gives "+2.0 dB", Db(-3) gives "−3.0 dB" with a true minus sign;
    /// values up to 0.05 get no plus sign.
    /// </summary>
    static string Db(double v, bool plus = false) => (plus && v > 0.05 ? "+" : "") + v.ToString("0.0", CultureInfo.InvariantCulture).Replace("-", "−") + " dB";
    /// <summary>
    /// Maps an input/output dB pair into graph g, both axes running linearly from lo at the left
    /// and bottom to 0 at the right and top. Example: lo -60 and x -30 lands at mid-width.
    /// </summary>
    static Point AxisPoint(double x, double y, Rect g, double lo) => new(
        g.Left + (Math.Clamp(x, lo, 0) - lo) / (0 - lo) * g.Width,
        g.Bottom - (Math.Clamp(y, lo, 0) - lo) / (0 - lo) * g.Height);
    /// <summary>
    /// Draws the detail pane for strip index d from link.Channel and stores the rectangles, curve,
    /// fill, dots and brush that StepReduction draws on every change.
    /// </summary>
    void DrawDetail(DrawingContext dc, int d, Core.MixerLink link, MonitorColors c)
    {
        var r = detailRect;
        // shownChannel is the model StepReduction samples for the input dots on the gate and
        // compressor curves.
        var ch = shownChannel = link.Channel;
        var strip = link.Profile.Strips[d];
        dc.DrawRectangle(Frozen(c.Panel), new System.Windows.Media.Pen(Frozen(c.Grid), 1), r);
        double x0 = r.Left + Pad, w = r.Width - 2 * Pad;
        double y = r.Top + 12;
        Rect graph = Rect.Empty;
        double[] cols = Array.Empty<double>();
        DrawText(dc, Text("INPUT " + strip.Label, 11, c.Label, FontWeights.Medium), x0, y, TextAlignment.Left);
        var nm = Text(link.Names.Length > d && d >= 0 && d < link.Names.Length && link.Names[d] is { Length: > 0 } ? link.Names[d] : "CH " + strip.Label, 17, c.Text,
            FontWeights.SemiBold);
        nm.MaxTextWidth = w; nm.MaxLineCount = 1; nm.Trimming = TextTrimming.CharacterEllipsis;
        DrawText(dc, nm, x0, y + 15, TextAlignment.Left);
        y += 48;
        // Graph rects are cleared first, so an early return below leaves nothing for StepReduction
        // to draw into.
        eqGraph = gateGraph = compGraph = gateTrack = compTrack = Rect.Empty; eqCurve = null;
        // Until the channel is loaded only a waiting line is shown.
        if (!ch.Loaded) { DrawText(dc, Text("채널 값을 읽는 중…", 12, c.Label), x0, y + 10, TextAlignment.Left); return; }

        var green = MonitorColors.Rgb(0x38CE85);
        // Section header with a rule under it. When the state is unknown, a dash replaces the
        // ON/OFF box and the function returns.
        void SwitchHead(string title, bool on, double x, double ww, double yy, bool known = true)
        {
            DrawText(dc, Text(title, 11, c.Label, FontWeights.SemiBold), x, yy, TextAlignment.Left);
            var box = new Rect(x + ww - 34, yy + 1, 34, 13);
            dc.DrawRectangle(Frozen(c.Grid), null, new Rect(x, yy + 18, ww, 1));
            if (!known) { DrawText(dc, Text("—", 9, c.Label), box.Left + box.Width / 2, box.Top, TextAlignment.Center); return; }
            dc.DrawRoundedRectangle(Frozen(on ? green : c.Well), null, box, 2, 2);
            var st = Text(on ? "ON" : "OFF", 8, on ? MonitorColors.Rgb(0x0A0F1C) : c.Label, FontWeights.Bold);
            DrawText(dc, st, box.Left + box.Width / 2, box.Top + (box.Height - st.Height) / 2, TextAlignment.Center);
            dc.DrawRectangle(Frozen(c.Grid), null, new Rect(x, yy + 18, ww, 1));
        }
        // Log frequency axis: 20 Hz at the left edge, 20 kHz at the right (three decades).
        // Example: 1 kHz lands at log10(50) / 3 ≈ 0.57 of the width.
        double Xs(double hz) => graph.Left + Math.Log10(hz / 20) / 3 * graph.Width;     // 20 Hz–20 kHz across the graph
        // Linear gain axis, ±15 dB across the height with 0 dB at the middle; gains beyond that
        // are clamped to the edge.
        double Ys(double db) => graph.Top + graph.Height / 2 - Math.Clamp(db, -15, 15) / 15 * graph.Height / 2;
        // Samples f at n + 1 log-spaced frequencies from 20 Hz to 20 kHz into an open, unfilled
        // polyline, frozen for reuse.
        StreamGeometry Curve(Func<double, double> f, int n = 160)
        {
            var g = new StreamGeometry();
            using (var gc = g.Open()) for (int i = 0; i <= n; i++)
            {
                double hz = 20 * Math.Pow(1000, (double)i / n);
                var p = new Point(Xs(hz), Ys(f(hz)));
                if (i == 0) gc.BeginFigure(p, false, false); else gc.LineTo(p, true, false);
            }
            g.Freeze();
            return g;
        }
        // One row of the band table: optional band dot, then four columns.
        void Row(string label, string freq, string gain, string q, bool dim, bool head = false, int? dot = null)
        {
            // Header rows use the label colour, dimmed rows the label colour at 60% opacity,
            // others the text colour.
            var ink = head ? c.Label : dim ? tg(c.Label, 0.6) : c.Text;
            if (dot is { } num)
            {
                dc.DrawEllipse(Frozen(ch.EqOn ? Controls.ToneGraph.BandColors[num - 1] : tg(c.Label, 0.55)), null, new Point(x0 + 6.5, y + 7.5), 6.5, 6.5);
                var dt = Text($"{num}", 8, Colors.White, FontWeights.Bold);
                DrawText(dc, dt, x0 + 6.5, y + 7.5 - dt.Height / 2, TextAlignment.Center);
            }
            var cells = new[] { label, freq, gain, q };
            for (int j = 0; j < 4; j++)
                DrawText(dc, Text(cells[j], head ? 9 : 10.5, ink, head ? FontWeights.SemiBold : FontWeights.Normal),
                    x0 + cols[j] * w + (j == 0 && dot.HasValue ? 19 : 0), y, TextAlignment.Left);
            // Advances the shared y cursor, 15 px after a header and 17 px after a data row.
            y += head ? 15 : 17;
        }
        SwitchHead("EQ", ch.EqOn, x0, w, y, ch.EqKnown);
        y += 26;        // EQ header row: title left, state right
        // EQ graph height is 22% of the pane, held between 100 and 150 px.
        double eh = Math.Min(150, Math.Max(100, r.Height * 0.22));
        double graphW = w;
        graph = new Rect(x0, y, graphW, eh);
        eqGraph = graph;
        dc.DrawRectangle(Frozen(c.Well), null, graph);
        // Vertical grid at standard frequencies; each line is centred on its x with a half-pixel
        // width.
        foreach (double hz in new[] { 50.0, 100, 200, 500, 1000, 2000, 5000, 10000 })
            dc.DrawRectangle(Frozen(c.Grid), null, new Rect(Xs(hz) - 0.25, graph.Top, 0.5, graph.Height));
        foreach (double db in new[] { -10.0, -5, 5, 10 })
            dc.DrawRectangle(Frozen(c.Grid), null, new Rect(graph.Left, Ys(db) - 0.25, graph.Width, 0.5));
        dc.DrawRectangle(Frozen(tg(c.Label, 0.6)), null, new Rect(graph.Left, Ys(0) - 0.5, graph.Width, 1));
        foreach (var (hz, lab) in new[] { (100.0, "100"), (1000.0, "1k"), (10000.0, "10k") })
        {
            var t = Text(lab, 8.5, c.Label);
            DrawText(dc, t, Xs(hz) + 3, graph.Bottom - 13, TextAlignment.Left);
        }
        var t10 = Text("+10", 8.5, c.Label);
        DrawText(dc, t10, graph.Left + 3, Ys(10) - 12, TextAlignment.Left);
        var tm10 = Text("−10", 8.5, c.Label);
        DrawText(dc, tm10, graph.Left + 3, Ys(-10) - 12, TextAlignment.Left);
        if (!link.RtaOnThis && link.Profile.Family == MixerFamily.X32)     // say why the RTA bars are absent
        {
            var tr = Text("RTA: 믹서 RTA 소스가 다른 곳", 8.5, tg(c.Label, 0.7));
            DrawText(dc, tr, graph.Right - 4, graph.Top + 4, TextAlignment.Right);
        }
        // With the EQ switched off, a dashed curve shows what the bands would do, summed per band
        // without the high-pass.
        if (ch.EqKnown && !ch.EqOn)                                               // dashed curve: the EQ as if it were on
        {
            dc.PushClip(new RectangleGeometry(graph));
            dc.DrawGeometry(null, new System.Windows.Media.Pen(Frozen(tg(c.Label, 0.5)), 1) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) },
                Curve(hz => hzFlat(hz)));
            dc.Pop();
        }
        // The solid curve is built only when both the EQ and high-pass states are known.
        eqCurve = ch.EqKnown && ch.HpKnown ? Curve(hz => ch.Response(hz, true), 200) : null;     // includes the high-pass rolloff
        eqCurveColor = ch.EqOn || ch.HpOn ? MonitorColors.EqCurve : tg(c.Label, 0.6);
        // Sum of each band's contribution in dB at hz, via the imported BandDb.
        double hzFlat(double hz) => ch.Bands.Sum(b => BandDb(b, hz));

        // Filled area under the curve while EQ is on.
        eqFill = null;
        // The fill is a closed figure from bottom-left along the response curve to bottom-right,
        // built only when the EQ is on.
        if (ch.EqKnown && ch.HpKnown && ch.EqOn)
        {
            const int N = 200;
            var fill = new StreamGeometry();
            using (var fc2 = fill.Open())
            {
                fc2.BeginFigure(new Point(graph.Left, graph.Bottom), true, true);
                for (int i = 0; i <= N; i++)
                {
                    double hz = 20 * Math.Pow(1000, i / (double)N);
                    fc2.LineTo(new Point(Xs(hz), Ys(ch.Response(hz, true))), true, false);
                }
                fc2.LineTo(new Point(graph.Right, graph.Bottom), true, false);
            }
            fill.Freeze();
            eqFill = fill;
        }

        // Band nodes; the curve, fill and nodes themselves are drawn by StepReduction's overlay.
        eqDots = !ch.EqKnown ? Array.Empty<(Point, Color, string)>() : ch.Bands.Select((b, k) => {
            // Band types 0 and 5 have no gain, so their nodes sit on the 0 dB line.
            double sy = b.Type is 0 or 5 ? 0 : b.Gain;                                               // HPF/LPF nodes sit on the 0 dB line
            return (new Point(Xs(b.Freq), Ys(sy)), ch.EqOn ? Controls.ToneGraph.BandColors[k] : tg(c.Label, 0.55), $"{k + 1}");
        }).ToArray();
        // The high-pass node is shown only when the high-pass is on, at its cutoff on the 0 dB
        // line.
        hpDot = ch.HpOn ? new Point(Xs(ch.Hpf), Ys(0)) : null;
        // The gradient brush is built from the same graph rect StepReduction fills with RTA bars.
        rtaBrush = RtaVisual.Gradient(graph, 0.55);                        // aligned with the EQ curve geometry

        // Band table below the graph.
        y = graph.Bottom + 8;
        // Column starts as fractions of the pane width: label, frequency, gain, Q.
        cols = new[] { 0.0, 0.24, 0.50, 0.76 };
        Row("", "FREQ", "GAIN", "Q", false, head: true);
        // The slope appears only when both the high-pass state and its slope are known and it is
        // on; HpSlopes comes from the imported MixerChannel tables.
        if (ch.HpKnown) Row("LOW CUT", ch.HpOn ? Hz(ch.Hpf) : "OFF",
            ch.HpOn && ch.HpSlopeKnown ? HpSlopes[ch.HpSlope] + " dB/oct" : "", "", dim: !ch.HpOn);
        else Row("LOW CUT", "—", "", "", dim: true);

        for (int bi = 0; bi < ch.Bands.Length; bi++)
        {
            var b = ch.Bands[bi];
            // Gain is blank for band types 0 and 5; Q is shown only for types 2 and 3.
            if (ch.EqKnown) Row(EqTypes[b.Type], Hz(b.Freq),
                b.Type is 0 or 5 ? "" : Db(b.Gain, plus: true),         // LP/HP have no gain
                b.Type is 2 or 3 ? b.Q.ToString("0.0", CultureInfo.InvariantCulture) : "",
                dim: !ch.EqOn, dot: bi + 1);
            else Row("—", "—", "", "", dim: true, dot: bi + 1);
        }
        // GATE / COMP: transfer graph each, a GR track beside it and the settings below.
        y += 12;
        // Half the inner width less the gap between the gate and compressor columns.
        double hx = (w - Pad) / 2;
        const double trackW = 8;
        // Square graph side: fits beside the 8 px GR track and 6 px gap, and fills the remaining
        // height at least 80 px.
        double half = Math.Min(hx - trackW - 6, Math.Max(r.Bottom - y - 26 - HeaderH - 12, 80));
        for (int col = 0; col < 2; col++)
        {
            bool gate = col == 0;
            double gx = x0 + col * (hx + Pad);
            bool on = gate ? ch.GateOn : ch.DynOn;
            // True when the section's values are known; unknown sections get a dash in place of
            // the graph.
            bool computerDefined = gate ? ch.GateKnown : ch.DynKnown;
            // Gate mode 3 keeps the plain GATE title; dynamics mode 1 reads EXPANDER, any other
            // COMP.
            string title = gate
                ? (!computerDefined || ch.GateMode == 3 ? "GATE" : "GATE · " + GateModes[ch.GateMode])
                : (computerDefined && ch.DynMode == 1 ? "EXPANDER" : "COMP");
            SwitchHead(title, on, gx, hx, y, computerDefined);
            var ms = new Rect(gx, y + 26, half, half);
            double gLo = gate ? GateLo : CompLo;
            dc.DrawRectangle(Frozen(c.Well), null, ms);

            // Unknown section: the graph and track rects are still stored so the overlay keeps a
            // fixed layout, but nothing is plotted.
            if (!computerDefined)
            {
                var dash = Text("—", 14, c.Label);
                DrawText(dc, dash, ms.Left + ms.Width / 2, ms.Top + ms.Height / 2 - dash.Height / 2, TextAlignment.Center);
                var track = new Rect(ms.Right + 6, ms.Top, trackW, ms.Height);
                dc.DrawRectangle(Frozen(c.Well), null, track);
                if (gate) { gateGraph = ms; gateTrack = track; }
                else { compGraph = ms; compTrack = track; }
                continue;
            }

            // Grid every 20 dB for the gate's -80..0 range and every 15 dB for the compressor's
            // -60..0, giving five lines per axis.
            for (double db = gLo; db <= 0; db += gate ? 20 : 15)
            {
                var p2 = AxisPoint(db, db, ms, gLo);
                dc.DrawRectangle(Frozen(c.Grid), null, new Rect(p2.X - 0.25, ms.Top, 0.5, ms.Height));
                dc.DrawRectangle(Frozen(c.Grid), null, new Rect(ms.Left, p2.Y - 0.25, ms.Width, 0.5));
            }
            // Dashed unity line where output equals input, for reading how far the curve departs.
            dc.DrawLine(new System.Windows.Media.Pen(Frozen(tg(c.Label, 0.4)), 1) { DashStyle = new DashStyle(new double[] { 2, 3 }, 0) },
                AxisPoint(gLo, gLo, ms, gLo), AxisPoint(0, 0, ms, gLo));
            dc.PushClip(new RectangleGeometry(ms));
            var curve = new StreamGeometry();
            using (var sgc = curve.Open()) for (int i = 0; i <= 120; i++)
            {
                // 121 input levels spread evenly from gLo to 0 dB, each mapped through the
                // channel's gate or compressor transfer function.
                double db = gLo + -gLo * i / 120.0;
                var p2 = AxisPoint(db, gate ? ch.GateOut(db) : ch.CompOut(db), ms, gLo);
                if (i == 0) sgc.BeginFigure(p2, false, false); else sgc.LineTo(p2, true, false);
            }
            curve.Freeze();
            dc.DrawGeometry(null, new System.Windows.Media.Pen(Frozen(on ? DynOrange : tg(c.Label, 0.6)), 2) { LineJoin = PenLineJoin.Round }, curve);
            // Triangle under the graph at the threshold's x position.
            var t2 = AxisPoint(gate ? ch.GateThr : ch.DynThr, gLo, ms, gLo);
            var mark = new StreamGeometry();
            using (var mg = mark.Open())
            {
                mg.BeginFigure(new Point(t2.X, ms.Bottom - 7), true, true);
                mg.LineTo(new Point(t2.X - 4, ms.Bottom), true, false);
                mg.LineTo(new Point(t2.X + 4, ms.Bottom), true, false);
            }
            mark.Freeze();
            dc.DrawGeometry(Frozen(c.Label), null, mark);
            dc.Pop();
            DrawText(dc, Text(gate ? "−80" : "−60", 8, c.Label), ms.Left + 2, ms.Bottom - 11, TextAlignment.Left);
            DrawText(dc, Text("0", 8, c.Label), ms.Right - 3, ms.Top + 1, TextAlignment.Right);

            var track2 = new Rect(ms.Right + 6, ms.Top, trackW, ms.Height);                 // GR track outside the graph, runs downward
            dc.DrawRectangle(Frozen(c.Well), null, track2);
            DrawText(dc, Text("GR", 7.5, c.Label, FontWeights.SemiBold), track2.Left + track2.Width / 2, track2.Bottom + 2, TextAlignment.Center);

            double ty = ms.Bottom + 14;
            foreach (var line in gate
                ? new[] { "THR " + Db(ch.GateThr), "RANGE " + Db(ch.GateRange) }
                : new[] { $"THR {Db(ch.DynThr)}  {Ratios[ch.Ratio]}:1", $"KNEE {ch.Knee:0}  GAIN {Db(ch.Makeup, plus: true)}",
                          $"A {ch.Attack:0} ms  R {Math.Round(ch.Release)} ms" })
            { DrawText(dc, Text(line, 9.5, on ? c.Text : c.Label), gx, ty, TextAlignment.Left); ty += 14; }
            // Stored rectangles tell StepReduction where to put the input dots and GR bars.
            if (gate) { gateGraph = ms; gateTrack = track2; } else { compGraph = ms; compTrack = track2; }
        }
    }

/// <summary>
/// Redraws the overlay from the latest RTA, reduction and input readings plus the geometry
/// DrawDetail stored. With no detail channel or no EQ graph it empties grVisual once and stays idle
/// until DrawDetail runs again.
/// </summary>
void StepReduction()
    {
        var link = Core.MixerLink.Shared;
        // grDrawn avoids reopening an already empty overlay on every tick.
        if (link.Detail is not { } d || eqGraph.IsEmpty) { if (grDrawn) { grDrawn = false; drawnDetail = ""; using (grVisual.RenderOpen()) { } } return; }
        grDrawn = true;
        var rta = link.DetailRta();                                        // RTA bands; null until heard
        var red = link.DetailReduction();
        var inDb = link.DetailInput();
        // The curve enters by object hash, so each new geometry from DrawDetail changes the key;
        // RTA values are truncated to whole dB and reduction and input to 0.1 dB, so smaller
        // jitter causes no redraw.
        var key = $"{eqCurve?.GetHashCode()}|{(rta is null ? "" : string.Join(",", rta.Select(v => (int)v)))}|{red?.Mono:0.0}|{red?.Stereo:0.0}|{inDb:0.0}";
        if (key == drawnDetail) return;                                    // same curve/rta/reduction/input as last draw
        drawnDetail = key;
        using var dc = grVisual.RenderOpen();
        if (rta is not null && rtaBrush is not null)     // RTA bars behind the EQ curve
        {
            var gr = eqGraph;
            // Reads 100 RTA values, one equal-width bar each across the EQ graph, with a 0.6 px
            // gap between bars.
            for (int i = 0; i < 100; i++)
            {
                double x0 = gr.Left + i / 100.0 * gr.Width, x1 = gr.Left + (i + 1) / 100.0 * gr.Width;
                // -72 dB or lower gives no bar and 0 dB fills the height. Example: -36 gives half.
                double hgt = gr.Height * Math.Clamp((rta[i] + 72) / 72, 0, 1);
                if (hgt > 0.5) dc.DrawRectangle(rtaBrush, null, new Rect(x0, gr.Bottom - hgt, Math.Max(x1 - x0 - 0.6, 0.6), hgt));
            }
        }
        // Curve, fill, HP node and band dots are clipped to the EQ graph so out-of-range parts
        // stay inside.
        if (eqCurve is not null)
        {
            dc.PushClip(new RectangleGeometry(eqGraph));
            if (eqFill is not null) dc.DrawGeometry(Frozen(Color.FromArgb(56, eqCurveColor.R, eqCurveColor.G, eqCurveColor.B)), null, eqFill);
            dc.DrawGeometry(null, new System.Windows.Media.Pen(Frozen(eqCurveColor), 2) { LineJoin = PenLineJoin.Round }, eqCurve);
            if (hpDot is { } h) { dc.DrawEllipse(Frozen(C.Label), null, h, 5, 5); var t = Text("HP", 8, C.Label, FontWeights.SemiBold); DrawText(dc, t, h.X, h.Y + 7, TextAlignment.Center); }
            var ring = new System.Windows.Media.Pen(Frozen(C.Well), SegGap);
            foreach (var (p, fill, t) in eqDots)
            {
                dc.DrawEllipse(Frozen(fill), ring, p, 7, 7);
                var tt = Text(t, 8.5, Colors.White, FontWeights.Bold);
                DrawText(dc, tt, p.X, p.Y - tt.Height / 2, TextAlignment.Center);
            }
            dc.Pop();
        }
        // Inputs at or below -100 dB show no dot.
        if (inDb is > -100 and var v
            && shownChannel is { GateKnown: true, DynKnown: true } chr)   // never lights a marker from a partial model
        {
            // Input dot on the gate curve, then the gate's output on the compressor curve.
            double s1 = v;
            // The gate's output at this input becomes the compressor's input, mirroring the signal
            // order; the -80 and -60 match GateLo and CompLo.
            double sp = chr.GateOut(s1);
            var dotPen = new System.Windows.Media.Pen(Frozen(DynOrange), 2);
            dc.DrawEllipse(Brushes.White, dotPen, AxisPoint(s1, sp, gateGraph, -80), 4.5, 4.5);
            dc.DrawEllipse(Brushes.White, dotPen, AxisPoint(sp, chr.CompOut(sp), compGraph, -60), 4.5, 4.5);
        }
        var reductionBrush = Frozen(DynOrange);
        // Mono reduction drives the gate track and stereo reduction the compressor track; a
        // missing reading counts as 0. GR fills from the top, 24 dB filling the track: -6 dB fills
        // a quarter.
        foreach (var (tr, gr) in new[] { (gateTrack, red?.Mono ?? 0), (compTrack, red?.Stereo ?? 0) })
        {
            if (tr.IsEmpty) continue;
            // GR fills downward; 24 dB fills the track.
            double h = tr.Height * Math.Clamp(-gr, 0, 24) / 24;
            if (h > 0.5) dc.DrawRectangle(reductionBrush, null, new Rect(tr.Left, tr.Top, tr.Width, h));
        }
    }
}
