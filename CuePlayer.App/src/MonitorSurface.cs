/*
 * Draws a live audio monitor as one WPF element built from stacked DrawingVisual layers. The
 * layers are a static background, a three-layer waveform, the meters and spectrum bars, text, and
 * panels for the next track, loudness history, phase, lamps, timeline, vectorscope and
 * spectrogram. Apply receives each analysis frame and drives DrawLive, which redraws each layer
 * only when its string key changes, and some panels only on certain frame counts. Between frames,
 * a per-vsync Rendering handler eases the meter and band arrays toward the latest targets. Rebuild
 * computes every panel rectangle and clears all keys, so it must run before the live layers are
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CuePlayer.Core;
using CuePlayer.Core.Audio;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CuePlayer.App;

// 모니터 화면.
// 그림은 그룹별 DrawingVisual로 나눠 둔다 — 배경은 크기·구성이 바뀔 때만, 글자 묶음은 내용이 바뀔
// 때만, 파형은 곡·구간이 바뀔 때만 다시 그린다.
public sealed class MonitorSurface : FrameworkElement
{
    private static readonly Color Orange = MonitorColors.Rgb(0xF49B42);   // 큼
    private static readonly Color Blue = MonitorColors.Rgb(0x3698FF);     // 작음
    private static readonly Color LampOnAir = MonitorColors.Rgb(0xF15459);
    private static readonly Color LampVoice = MonitorColors.Rgb(0xF49B42);
    private static readonly Color LampPreview = MonitorColors.Rgb(0x2DD4BF);
    private static readonly Color LampLoop = MonitorColors.Rgb(0xFF9E33);
    private static readonly Color LampStop = MonitorColors.Rgb(0x3698FF);
    private static readonly Color NoteYellow = MonitorColors.Rgb(0xFFD60A);
    /// <summary>
    /// Spectrogram colour tables cached per theme. They are shared by all instances and built on
    /// first use by SpecLut.
    /// </summary>
    private static readonly Dictionary<AppTheme, int[]> lutCache = [];

    /// <summary>
    /// Frozen brushes shared across all instances and keyed by colour. Entries are added by Frozen
    /// and never removed.
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> brushes = [];
    /// <summary>
    /// dBFS grid lines for the spectrum plot. Each lies inside the RtaBottom..0 range that RtaY
    /// maps onto the plot height.
    /// </summary>
    private static readonly double[] RtaTicks = [0, -12, -24, -36, -48, -60];
    /// <summary>
    /// Indices into MonitorDsp.Labels. Rebuild centres each label under spectrum bar index i*2.
    /// </summary>
    private static readonly int[] RtaFreqLabels = [2, 5, 8, 11, 14, 17, 20, 23, 26, 29];
    /// <summary>
    /// Level ticks for the meter columns. They are placed by MeterY's two-slope scale, so the steps
    /// from 0 to -20 dB get half the height.
    /// </summary>
    private static readonly double[] MeterTicks = [0, -3, -6, -10, -15, -20, -30, -40, -50, -60];

    private const double RtaLeft = 26;
    private const double RtaTop = 0;
    /// <summary>
    /// Bottom of the spectrum scale in dBFS. It spans 72 dB up to 0, the divisor that RtaY uses.
    /// </summary>
    private const double RtaBottom = -72;
    private const double MeterLabelW = 22;
    /// <summary>
    /// Height of the clip indicator box. DrawMotion and Rebuild write the 6 literally, at 9 px
    /// above each column top.
    /// </summary>
    private const double ClipH = 6;
    private const double MeterMaxW = 14;
    /// <summary>
    /// Timeline window in seconds. 1800 s is the 30 minutes named in the panel caption; block
    /// positions and grid lines past it are clamped or skipped.
    /// </summary>
    private const double TlSpan = 1800;

    /// <summary>
    /// Optional replacements for the library's duration and section lookups, used only by
    /// RefreshTimeline. When null, the library calls are used.
    /// </summary>
    internal static Func<string, double?>? RenderDurations;
    internal static Func<string, string?>? RenderSections;

    /// <summary>
    /// The three waveform layers share the same bars. wavePlayed is clipped to the played fraction
    /// so it shows over waveBase, and waveMarks carries the loop and in/out markers.
    /// </summary>
    private readonly DrawingVisual back = new(), waveBase = new(), wavePlayed = new(), waveMarks = new();
    private readonly DrawingVisual live = new(), liveText = new();
    private readonly DrawingVisual nextVisual = new(), loudVisual = new(), phaseVisual = new();
    private readonly DrawingVisual specVisual = new(), lampVisual = new(), timeVisual = new(), scopeVisual = new(), clockVisual = new();
    private readonly RectangleGeometry playedClip = new();
    private readonly CueEngine engine;
    private readonly VisualCollection visuals;
    /// <summary>
    /// Meter column rectangles in the order L, R for main, then preview, then lobby. Level, hold
    /// and clip arrays are concatenated in that same order and indexed by position.
    /// </summary>
    private readonly List<Rect> meterCols = [];
    private MonitorFrame frame = new();
    /// <summary>
    /// Target and displayed values for spectrum bands, band peaks and meter levels. Targets come
    /// from each frame; displayed values ease toward them in Follow.
    /// </summary>
    private float[] tgtBand = [], tgtPeak = [], curBand = [], curPeak = [], tgtLevel = [], curLevel = [];
    /// <summary>
    /// Change-detection keys, one per layer. An empty key forces the next redraw, and DrawLive sets
    /// "-" once it has cleared a disabled panel.
    /// </summary>
    private string staticKey = "", textKey = "", clockKey = "", nextKey = "", loudKey = "",
        phaseKey = "", lampKey = "", timeKey = "";
    private string waveKey = "";
    private MonitorColors c = MonitorColors.For(AppTheme.Dark);
    /// <summary>
    /// True between Loaded and Unloaded while the Rendering handler is subscribed. It also tells
    /// DrawLive whether to animate the meters itself.
    /// </summary>
    private bool rendering;
    private double lastRender;
    private Rect waveRect, waveBars, rtaPlot, nextRect, loudRect, meterRect, lampRect, timeRect, specRect, scopeRect, phaseRect;
    private Rect specPlot, scopePlot;
    /// <summary>
    /// Pixel buffers for the scope and spectrogram bitmaps. They are kept alongside the bitmaps
    /// because each push edits the array and then rewrites the whole bitmap.
    /// </summary>
    private WriteableBitmap? scope, spec;
    private int[] scopePixels = [];
    /// <summary>
    /// Well colour the scope bitmap was built with. -1 never matches a packed RGB value, so the
    /// first DrawScopeFrame always creates the bitmap.
    /// </summary>
    private int scopeWell = -1;
    private int[] specPixels = [];
    /// <summary>
    /// Boxed tuple of track path, tone, plot rectangle and theme. It caches the EQ curve geometry
    /// until one of these changes.
    /// </summary>
    private object? eqKey;
    private Geometry? eqLine, eqFill;
    private Brush? eqFillBrush;
    private Pen? eqPen;
    // 보조 화면 표시 여부가 바뀌면 화면 구성을 다시 잡는다
    private bool lobbyShown, previewShown;
    /// <summary>
    /// Tick-count time in milliseconds of the last phase redraw. RefreshPhase uses it to limit
    /// redraws to about eight per second.
    /// </summary>
    private long phaseDrawn;
    private double position;
    /// <summary>
    /// Counts DrawLive calls. The modulo checks in DrawLive spread panel refreshes across different
    /// frames.
    /// </summary>
    private int frameCount;
    private double? voiceover;

    public MonitorSurface(CueEngine engine)
    {
        this.engine = engine;
        // Order in the collection is drawing order. The background is at the bottom, the waveform
        // layers cover it, and text and lamp layers sit on top.
        visuals = new VisualCollection(this) { back, waveBase, wavePlayed, waveMarks, specVisual, scopeVisual, live, liveText, nextVisual,
            loudVisual, phaseVisual, lampVisual, timeVisual, clockVisual };
        // Only the width of this clip changes per tick, so the played waveform is revealed without
        // redrawing its bars.
        wavePlayed.Clip = playedClip;
        Loaded += (_, _) =>
        {
            // Loaded and Unloaded can fire more than once for the same element. The flag keeps the
            // Rendering and options handlers from being subscribed twice or removed when absent.
            if (rendering) return;
            rendering = true;
            CompositionTarget.Rendering += OnRendering;
            MonitorOptions.Changed += OnOptionsChanged;
        };
        Unloaded += (_, _) =>
        {
            if (!rendering) return;
            rendering = false;
            CompositionTarget.Rendering -= OnRendering;
            MonitorOptions.Changed -= OnOptionsChanged;
        };
    }

    // 표시할 묶음을 바꾸면 창을 닫지 않고 구성만 다시 잡는다
    private void OnOptionsChanged()
        => Dispatcher.BeginInvoke(() => { if (rendering) Rebuild(true); });

    /// <summary>
    /// Gradients rebuilt in Rebuild from the final rectangles. zoneBrush fills the spectrum bars
    /// and meterBrush the level columns; both stay null until a layout has been built.
    /// </summary>
    private LinearGradientBrush? zoneBrush, meterBrush;

    // 화면 주사율마다 한 번 — 눈금을 채우거나 비우고 지킨 높이를 반영한다
    private void OnRendering(object? sender, EventArgs e)
    {
        // Skips work while the element is hidden, before any layout exists, or while the engine
        // monitor is stopped. The time check then limits redraws to about one per 15 ms, whatever
        // the display's refresh rate.
        if (!IsVisible || meterCols.Count == 0 || !engine.Monitor.Running) return;
        double now = Environment.TickCount64 / 1000.0;
        if (now - lastRender < 0.015) return;
        lastRender = now;
        DrawMotion(false);
    }

    // 지킨 값을 따라가는 동시에 새 값을 채택해 간다. 빠른 틱에서 먼 걸음을 뛰지 않도록 이번 틱 몫만큼만 간다
    private static void Follow(ref float[] cur, float[] tgt, float up, float down, bool snap)
    {
        // A snap or an array length change, such as after preview or lobby meters appear, replaces
        // the displayed values with a copy of the targets.
        if (snap || cur.Length != tgt.Length) { cur = (float[])tgt.Clone(); return; }
        for (int i = 0; i < cur.Length; i++)
        {
            float d = tgt[i] - cur[i];
            // Moves a fixed fraction of the remaining gap, so the step size is not tied to tick
            // timing. For example, with cur -30, tgt -10 and up 0.6, the next value is -18. Gaps
            // under 0.05 dB land exactly on the target.
            cur[i] = MathF.Abs(d) < 0.05f ? tgt[i] : cur[i] + d * (d > 0 ? up : down);
        }
    }

    /// <summary>
    /// Draws the fast-moving parts: the playhead, spectrum bars with peaks, and level columns with
    /// hold lines and clip lamps. It runs from OnRendering, or from DrawLive when the render tick
    /// is idle.
    /// </summary>
    private void DrawMotion(bool snap)
    {
        if (meterCols.Count == 0) return;
        Follow(ref curBand, tgtBand, 0.6f, 0.45f, snap);
        Follow(ref curPeak, tgtPeak, 0.7f, 0.5f, snap);
        Follow(ref curLevel, tgtLevel, 0.65f, 0.45f, snap);

        var p = engine.Player;
        var cur = p.Current;
        double full = p.Duration;
        // When snapping, the position handed to Apply is used. Otherwise the player clock is read,
        // so the playhead keeps moving between frames.
        double pos = snap ? position : p.Clock.Position;
        // The played fraction is clamped to 0..1. For example, 90 s into a 180 s track gives 0.5,
        // so the clip shows half the waveform and a 2 px playhead sits at its centre.
        double frac = cur is not null && full > 0 ? Math.Clamp(pos / full, 0, 1) : 0;
        playedClip.Rect = new Rect(waveBars.Left, waveBars.Top, waveBars.Width * frac, waveBars.Height);

        using var dc = live.RenderOpen();
        if (cur is not null && full > 0)
            dc.DrawRectangle(Frozen(c.Peak), null,
                new Rect(waveBars.Left + waveBars.Width * frac - 1, waveBars.Top, 2, waveBars.Height));
        // 1/6 옥타브 막대와 피크
        for (int b = 0; b < MonitorDsp.SixthCenters.Length; b++)
        {
            var (bx, bw) = RtaBar(b);
            // Bands with no value fall back to -90, which RtaY clamps to the plot bottom. The
            // height check below then draws no bar.
            double by = RtaY(b < curBand.Length ? curBand[b] : -90);
            if (rtaPlot.Bottom - by > 0.5)
                dc.DrawRoundedRectangle(zoneBrush, null, new Rect(bx, by, bw, rtaPlot.Bottom - by), 0.7, 0.7);
            if (b < curPeak.Length && curPeak[b] > RtaBottom)
                dc.DrawRectangle(Frozen(c.Peak), null, new Rect(bx, RtaY(curPeak[b]), bw, 1));
        }
        var f = frame;
        // 보조 화면(미리듣기·방송)의 미터는 메인 뒤에 이어 붙는다
        var peaks = f.Hold;
        float[] lPeaks = f.Preview ? f.PreviewHold : [];
        float[] aPeaks = f.Lobby ? f.LobbyHold : [];
        // Hold values and clip flags are concatenated in the same main, preview, lobby order as
        // meterCols. Index j then addresses the same column in all three arrays.
        float[] ys = [.. peaks, .. lPeaks, .. aPeaks];
        var clips = f.Clip;
        bool[] lClips = f.Preview ? f.PreviewClip : [];
        bool[] aClips = f.Lobby ? f.LobbyClip : [];
        bool[] xs = [.. clips, .. lClips, .. aClips];
        // The loop stops at the shorter of meterCols and curLevel. Layout and level data can
        // differ in length for a frame after the visible meter groups change.
        for (int j = 0; j < Math.Min(meterCols.Count, curLevel.Length); j++)
        {
            var col = meterCols[j];
            if (curLevel[j] > -60)
            { double yy = MeterY(curLevel[j], col);
              dc.DrawRoundedRectangle(meterBrush, null,
                  new Rect(col.Left, yy, col.Width, col.Bottom - yy), 1.5, 1.5); }
            if (j < ys.Length && ys[j] > -60)
                dc.DrawRectangle(Frozen(MonitorColors.Zone(ys[j], c.Peak)), null,
                    new Rect(col.Left, MeterY(ys[j], col) - 1, col.Width, 2));
            if (j < xs.Length && xs[j])
                dc.DrawRoundedRectangle(Frozen(MonitorColors.ClipRed), null,
                    new Rect(col.Left, col.Top - 6 - 3, col.Width, 6), 1.5, 1.5);
        }
    }
    protected override int VisualChildrenCount => visuals.Count;
    protected override Visual GetVisualChild(int index) => visuals[index];

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Rebuild(false);
    }


    /// <summary>
    /// Draws the track's EQ response over the spectrum plot when the current track has EQ enabled.
    /// The curve and fill geometry are recomputed only when the track, tone, plot or theme changes.
    /// </summary>
    private void DrawEq(DrawingContext dc)
    {
        var cur = engine.Player.Current;
        var tone = cur is null ? TrackTone.Flat : engine.Player.Tone(cur.Path);
        if (cur is null || !tone.EqEnabled) return;
        var key = (cur.Path, tone, rtaPlot, Palette.Current);
        if (!key.Equals(eqKey))
        {
            eqKey = key;
            double mid = rtaPlot.Top + rtaPlot.Height / 2, half = rtaPlot.Height * 0.42;
            var pts = new Point[161];
            for (int i = 0; i <= 160; i++)
            {
                // 161 points spaced logarithmically from 20 Hz to 20 kHz. For example, i=80 gives
                // 20 × 1000^0.5, about 632 Hz.
                double f = 20 * Math.Pow(1000, i / 160.0);
                double resp = 0;
                for (int s = 0; s < 6; s++)
                    resp += Biquad.Section(s, tone, 48000).ResponseDb(f, 48000);
                if (!double.IsFinite(resp)) resp = -12;
                pts[i] = new Point(rtaPlot.Left + i / 160.0 * rtaPlot.Width,
                    mid - Math.Clamp(resp, -12, 12) / 12 * half);
            }
            var line = new StreamGeometry();
            using (var g = line.Open())
            { g.BeginFigure(pts[0], false, false); g.PolyLineTo(pts[1..].ToList(), true, true); }
            line.Freeze();
            var fill = new StreamGeometry();
            // The fill is a closed figure that runs from the bottom-left corner along the curve to
            // the bottom-right corner.
            using (var g = fill.Open())
            { g.BeginFigure(new Point(rtaPlot.Left, rtaPlot.Bottom), true, true); 
              g.PolyLineTo(pts.ToList(), false, false);
              g.LineTo(new Point(rtaPlot.Right, rtaPlot.Bottom), false, false); }
            fill.Freeze();
            eqLine = line; eqFill = fill;
            var col = MonitorColors.EqCurve;
            eqFillBrush = Frozen(Color.FromArgb(33, col.R, col.G, col.B));
            eqPen = new Pen(Frozen(Color.FromArgb(191, col.R, col.G, col.B)), 1.6) { LineJoin = PenLineJoin.Round };
            eqPen.Freeze();
        }
        dc.DrawGeometry(eqFillBrush, null, eqFill);
        dc.DrawGeometry(null, eqPen, eqLine);
        var tx = Text("EQ", 10, Color.FromArgb(217, MonitorColors.EqCurve.R, MonitorColors.EqCurve.G, MonitorColors.EqCurve.B), FontWeights.SemiBold);
        DrawText(dc, tx, rtaPlot.Right - 4, rtaPlot.Top + 9, TextAlignment.Right);
    }

    /// <summary>
    /// Fills the next-track panel with a caption, title, optional stop badge, section and duration
    /// line, a loudness-difference pill and a mini waveform. The panel redraws only when its
    /// composed key changes.
    /// </summary>
    private void RefreshNext()
    {
        var p = engine.Player;
        double? Level(string path)
        {
            var a = engine.Analyzer.Result(path);
            return a is null ? null : p.OutputLevel(a, p.GainDb(path));
        }
        var lib = engine.Library; var key = p.QueueListID;
        string kind = "다음", title = "다음 곡 없음", sub = "";
        string? path2 = null, badge = null;
        // If the current track is cued but not playing and nothing is fading out, the panel shows
        // that waiting track instead of the upcoming one. The remaining branches cover repeat-one,
        // a real next track, the last track and an empty queue.
        if (p.Current is { } cc && !p.IsPlaying && p.Cued is { } ck && ck.Equals(cc)
            && p.Outgoing is null)
        { kind = "대기 중"; title = cc.Title; path2 = cc.Path; if (lib.SectionBefore(cc.Path, key) is { } dh) sub = "구분선 · " + dh.Name; }
        else if (p.Mode == PlayMode.RepeatOne && p.Current is not null) title = "한 곡 반복";
        else if (p.Upcoming is { } nx)
        { title = nx.Title; path2 = nx.Path;
          if (lib.SectionBefore(nx.Path, key) is { } secNx) sub = "구분선 · " + secNx.Name;
          if (p.Current is { } pc && (p.EndsHere(pc) || p.Mode == PlayMode.StopAfterEach)) badge = "끝나면 정지"; }
        else if (p.Current is not null) title = "마지막 곡";
        if (path2 is not null && lib.Duration(path2) is { } du)
        { var ts = TimeSpan.FromSeconds(du);
          // Durations of an hour or more use h:mm:ss, shorter ones m:ss. For example, 3725 s shows
          // as 1:02:05 and 185 s as 3:05.
          string dur = ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes}:{ts.Seconds:00}";
          sub = sub.Length == 0 ? dur : sub + " · " + dur; }
        // 다음 곡이 재생 중인 곡보다 큰가/작은가 — 재생 레벨로 견준다
        double? delta = null;
        // The difference is only computed when the shown track differs from the current one and
        // both analysis results exist. It is the next track's output level minus the current
        // one's, each with its own gain.
        if (path2 is not null && p.Current is { } np && np.Path != path2)
            if (Level(path2) is { } nl && Level(np.Path) is { } pl) delta = nl - pl;
        byte[] RenderPeaks = path2 is null ? [] : engine.Analyzer.Result(path2)?.Peaks ?? [];

        // The key holds the difference rounded to 0.1 dB and only the peak count. A new analysis
        // with the same peak count therefore does not redraw the waveform.
        var key2 = $"{nextRect}|{Palette.Current}|{kind}|{title}|{sub}|{badge}|{delta:0.0}|{RenderPeaks.Length}";
        if (key2 == nextKey) return;
        nextKey = key2;
        var r = nextRect;
        using var dc = nextVisual.RenderOpen();
        DrawText(dc, Text(kind, 11, c.Label, FontWeights.Medium), r.Left + 14, r.Top + 16, TextAlignment.Left);
        if (delta is { } ddb)
        {
            string txt; Color col;
            // Differences under 1.5 dB either way are shown as similar. Otherwise the signed value
            // is shown, for example +2.3 dB louder in orange.
            if (Math.Abs(ddb) < 1.5) { col = c.Label; txt = "비슷해요"; }
            else if (ddb > 0) { col = Orange; txt = $"{ddb:+0.0} dB 큼"; }
            else { col = Blue; txt = $"{ddb:+0.0;−0.0} dB 작음".Replace("-", "−"); }
            var pt = Text(txt, 11, col, FontWeights.SemiBold);
            var pr = new Rect(r.Right - 12 - pt.Width - 16, r.Top + 7, pt.Width + 16, 19);
            dc.DrawRoundedRectangle(Frozen(Color.FromArgb(Palette.Current == AppTheme.Dark ? (byte)51 : (byte)36, col.R, col.G, col.B)), null,
                pr, 9.5, 9.5);
            DrawText(dc, pt, pr.Left + pr.Width / 2, pr.Top + pr.Height / 2, TextAlignment.Center);
        }
        else if (path2 is not null && p.Current is not null && engine.Analyzer.Result(path2) is null)
            DrawText(dc, Text("재는 중", 10, c.Label, null), r.Right - 14, r.Top + 16, TextAlignment.Right);
        var t = Text(title, 15, path2 is null ? c.Label : c.Text, FontWeights.SemiBold);
        t.MaxTextWidth = r.Width - 28; t.MaxLineCount = 2; t.Trimming = TextTrimming.CharacterEllipsis;
        dc.DrawText(t, new Point(r.Left + 14, r.Top + 30));
        double tx = r.Left + 14;
        if (badge is not null)
        {
            var bt = Text(badge, 10, Orange, FontWeights.SemiBold);
            var br = new Rect(tx, r.Top + 75, bt.Width + 12, 16);
            dc.DrawRoundedRectangle(Frozen(Color.FromArgb(46, Orange.R, Orange.G, Orange.B)), null, br, 8, 8);
            DrawText(dc, bt, br.Left + br.Width / 2, br.Top + 8, TextAlignment.Center);
            tx += br.Width + 6;
        }
        if (sub.Length > 0) DrawText(dc, Text(sub, 11, c.Label, null), tx, r.Top + 83, TextAlignment.Left);
        // 미니 파형
        var plot = new Rect(r.Left + 14, r.Top + 98, r.Width - 28, 22);
        if (RenderPeaks.Length == 0) dc.DrawRectangle(Frozen(c.Unplayed), null, new Rect(plot.Left, plot.Top + plot.Height / 2 - 0.5, plot.Width, 1));
        else
        { double cw = plot.Width / RenderPeaks.Length;
          for (int i = 0; i < RenderPeaks.Length; i++)
        { double h = Math.Max(1, plot.Height * RenderPeaks[i] / 255.0);
            dc.DrawRectangle(Frozen(c.Unplayed), null,
                new Rect(plot.Left + i * cw, plot.Top + plot.Height / 2 - h / 2, Math.Max(cw - 0.6, 0.5), h)); } }
    }

    /// <summary>
    /// Draws the loudness history as a filled line with dashed markers from LoudnessHistory.Marks.
    /// It redraws only when the history version, layout or theme changes, and is skipped in panels
    /// narrower than 60 px.
    /// </summary>
    private void RefreshLoudness()
    {
        var vals = LoudnessHistory.Values; var marks = LoudnessHistory.Marks;
        var key = $"{loudRect}|{Palette.Current}|{LoudnessHistory.Version}";
        if (key == loudKey || loudRect.Width < 60) return;
        loudKey = key;
        var r = loudRect;
        using var dc = loudVisual.RenderOpen();
        DrawText(dc, Text("라우드니스 흐름", 11, c.Label, FontWeights.Medium), r.Left + 14, r.Top + 14, TextAlignment.Left);
        DrawText(dc, Text("최근 5분 · LUFS", 10, c.Label, null), r.Right - 14, r.Top + 14, TextAlignment.Right);
        var plot = new Rect(r.Left + 40, r.Top + 26, r.Width - 54, r.Height - 36);
        dc.DrawRoundedRectangle(Frozen(c.Well), null, plot, 4, 4);
        // 기준선과 세로 기준선(곡이 바뀐 자리 — 점선)
        double Y(double v) => plot.Top + (-6 - Math.Clamp(v, -36, -6)) / 30.0 * plot.Height;
        foreach (var ticks in new[] { -10.0, -20.0, -30.0 })
        {
            dc.DrawRectangle(Frozen(c.Grid), null, new Rect(plot.Left, Y(ticks) - 0.25, plot.Width, 0.5));
            DrawText(dc, Text($"{ticks:0}", 9, c.Label, null), plot.Left - 6, Y(ticks), TextAlignment.Right);
        }
        var dash = new Pen(Frozen(Color.FromArgb(90, c.Label.R, c.Label.G, c.Label.B)), 1) { DashStyle = new DashStyle(new double[] { 2, 3 }, 0) };
        dash.Freeze();
        foreach (int m in marks.Where(m => m < vals.Count))
        { double mx = plot.Right - (vals.Count - 1 - m) / 599.0 * plot.Width;
          dc.DrawLine(dash, new Point(mx, plot.Top + 2), new Point(mx, plot.Bottom - 2)); }
        // 구간마다 그리기(끊긴 칸은 선을 잇지 않는다)
        var runs = new List<List<Point>>(); var run = new List<Point>();
        double X(int i) => plot.Right - (vals.Count - 1 - i) / 599.0 * plot.Width;
        for (int i = 0; i < vals.Count; i++)
            if (vals[i] is { } v) run.Add(new Point(X(i), Y(v)));
            else if (run.Count > 0) { runs.Add(run); run = []; }
        if (run.Count > 0) runs.Add(run);
        var fillBrush = new LinearGradientBrush(Color.FromArgb(82, c.Bar.R, c.Bar.G, c.Bar.B), Color.FromArgb(5, c.Bar.R, c.Bar.G, c.Bar.B),
            new Point(0, plot.Top), new Point(0, plot.Bottom)) { MappingMode = BrushMappingMode.Absolute };
        fillBrush.Freeze();
        var linePen = new Pen(Frozen(c.Bar), 1.6) { LineJoin = PenLineJoin.Round };
        linePen.Freeze();
        // Single-point runs are skipped because a fill or line needs at least two points.
        foreach (var pts in runs.Where(r2 => r2.Count > 1))
        {
            var area = new StreamGeometry();
            using (var g = area.Open())
            { g.BeginFigure(new Point(pts[0].X, plot.Bottom), true, true); g.PolyLineTo(pts, false, false);
              g.LineTo(new Point(pts[^1].X, plot.Bottom), false, false); }
            area.Freeze(); dc.DrawGeometry(fillBrush, null, area);
            var line = new StreamGeometry();
            using (var g = line.Open()) { g.BeginFigure(pts[0], false, false); g.PolyLineTo(pts.Skip(1).ToList(), true, true); }
            line.Freeze(); dc.DrawGeometry(null, linePen, line);
        }
        // Draws a dot on the newest plotted point. It is the last point of the last run, even when
        // later entries are null.
        if (runs.LastOrDefault() is { } last2 && last2.LastOrDefault() is { } end && runs.Count > 0)
            dc.DrawEllipse(Frozen(c.Text), null, end, 3, 3);
        if (!vals.Any(v => v is not null))
            DrawText(dc, Text("소리가 나면 그려져요", 10, c.Label, null),
                plot.Left + plot.Width / 2, plot.Top + plot.Height / 2, TextAlignment.Center);
    }

    /// <summary>
    /// Draws the phase correlation bar from a value in -1..+1, or a dash when no value is given.
    /// Redraws are limited to one per 120 ms after the first draw, and happen only when the rounded
    /// value, layout or theme changes.
    /// </summary>
    private void RefreshPhase(float? corr)
    {
        // 매 프레임 다시 그리지 않도록 120ms에 한 번으로 묶는다
        long pnow = Environment.TickCount64;
        if (phaseRect.Width < 40 || (pnow - phaseDrawn < 120 && phaseKey.Length > 0)) return;
        // The key rounds correlation to steps of 0.02 (round(v × 50) / 50), so small jitter does
        // not trigger a redraw.
        var key = $"{phaseRect}|{Palette.Current}|{(corr is { } cq ? MathF.Round(cq * 50) / 50 : (float?)null):0.00}";
        if (key == phaseKey) return;
        phaseKey = key; phaseDrawn = pnow;
        var r = phaseRect;
        using var dc = phaseVisual.RenderOpen();
        // Green from 0.5 up, yellow from 0 to 0.5, red below 0. Without a value, the label colour
        // is used.
        var col = corr is { } cv ? (cv >= 0.5f ? MonitorColors.Green : cv >= 0 ? MonitorColors.Yellow : MonitorColors.ClipRed) : c.Label;
        bool bad = (corr ?? 1) < 0;
        DrawText(dc, Text(bad ? "위상 반대 · Mono Sum 검토" : "위상", 10, bad ? MonitorColors.ClipRed : c.Label, bad ? FontWeights.SemiBold : FontWeights.Normal),
            r.Left, r.Top + 7, TextAlignment.Left);
        DrawText(dc, Text(corr is { } cr2 ? cr2.ToString("+0.00;−0.00;0.00", CultureInfo.InvariantCulture) : "—", 11, corr is null ? c.Label : c.Text, FontWeights.SemiBold), r.Right, r.Top + 7, TextAlignment.Right);
        var bar = new Rect(r.Left + 4, r.Top + 18, r.Width - 8, 6);
        double mid = bar.Left + bar.Width / 2;
        dc.DrawRoundedRectangle(Frozen(c.Well), null, bar, 3, 3);
        dc.DrawRectangle(Frozen(c.Grid), null, new Rect(mid - 0.5, bar.Top - 2, 1, bar.Height + 4));
        if (corr is { } cv2)
        { double x = mid + cv2 * bar.Width / 2;
          dc.DrawRoundedRectangle(Frozen(Color.FromArgb(140, col.R, col.G, col.B)), null,
              new Rect(Math.Min(x, mid), bar.Top, Math.Abs(x - mid), bar.Height), 3, 3);
          dc.DrawEllipse(Frozen(col), null, new Point(x, bar.Top + bar.Height / 2), 4, 4); }
        DrawText(dc, Text("−1", 8, c.Label, null), bar.Left, r.Top + 32, TextAlignment.Left);
        DrawText(dc, Text("0", 8, c.Label, null), mid, r.Top + 32, TextAlignment.Center);
        DrawText(dc, Text("+1", 8, c.Label, null), bar.Right, r.Top + 32, TextAlignment.Right);
    }

    /// <summary>
    /// Draws the status lamp row from left to right, a host message pill, and a separately keyed
    /// clock. The lamps redraw only when a lamp label, lamp state or the message changes.
    /// </summary>
    private void RefreshLamps()
    {
        var p = engine.Player;
        var vo = voiceover;
        (string Text, bool Show, Color Color)[] items =
        [("ON AIR", engine.Announcer.Status == AnnounceStatus.OnAir, LampOnAir),
            (vo is { } vv ? $"보이스오버 {vv:0} dB".Replace("-", "−") : "보이스오버",
                vo is not null, LampVoice),
            ("효과음", engine.Pads.AnyPlaying, MonitorColors.PurpleLight),
            ("미리듣기", engine.Previewer.IsPlaying, LampPreview), ("구간 반복",
                p.IsLooping, LampLoop),
            ("끝나면 정지", p.Current is not null && (p.EndsHere(p.Current) || p.Mode == PlayMode.StopAfterEach), LampStop),
            ("잠금", App.Ui?.Locked ?? false, c.Text)];
        string hm = HostMessage.Shared.Text;
        var g = lampRect;
        // 시계는 초마다 바뀌므로 따로 그린다
        string now = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // The clock key changes every second, so the clock layer is redrawn apart from the lamp
        // row.
        var ckey = $"{g}|{Palette.Current}|{now}";
        if (ckey != clockKey)
        { clockKey = ckey;
          using var scope = clockVisual.RenderOpen();
          DrawText(scope, Text(now, 15, c.Text, FontWeights.SemiBold),
              g.Right - 2, g.Top + g.Height / 2, TextAlignment.Right); }
        var key = $"{g}|{Palette.Current}|{string.Join("", items.Select(i => i.Text + i.Show))}|{hm}";
        if (key == lampKey) return;
        lampKey = key;
        using var dc = lampVisual.RenderOpen();
        double cy = g.Top + (g.Height - 22) / 2;
        // Right limit for lamps and the message. It reserves the width of a full HH:mm:ss string
        // at the clock's size, plus 14 px.
        double x = g.Right - Text("00:00:00", 15, c.Text, FontWeights.SemiBold).Width - 14;
        double left = g.Left;
        foreach (var (Text1, on, col) in items)
        { var t = Text(Text1, 11, on ? col : Alpha(c.Label, 0.75), on ? FontWeights.Bold : FontWeights.Medium);
          double w = t.Width + 30;
          // Lamps that do not fit before the clock are dropped, along with every lamp after them.
          if (left + w >= x - 8) break;
          var rr = new Rect(left, cy, w, 22);
          if (on)
          { dc.DrawRoundedRectangle(Frozen(Alpha(col, Palette.Current == AppTheme.Dark ? 0.2 : 0.14)), null, rr, 11, 11);
            dc.DrawEllipse(Frozen(Alpha(col, 0.3)), null, new Point(rr.Left + 14, rr.Top + 11), 6, 6);
            dc.DrawEllipse(Frozen(col), null, new Point(rr.Left + 14, rr.Top + 11), 4, 4); }
          else { var pen = new Pen(Frozen(c.Grid), 1); pen.Freeze();
              dc.DrawRoundedRectangle(null, pen, new Rect(rr.Left + 0.5, rr.Top + 0.5, rr.Width - 1, rr.Height - 1), 10.5, 10.5);
              dc.DrawEllipse(Frozen(c.Unplayed), null, new Point(rr.Left + 13.5, rr.Top + 11), 3.5, 3.5); }
          DrawText(dc, t, rr.Left + 23, rr.Top + 11, TextAlignment.Left);
          left += w + 6; }
        if (hm.Length > 0)
        {
            var tag = Text("사회자 화면  ", 10, Color.FromArgb(0x99, 0, 0, 0), FontWeights.Medium);
            var msg = Text(hm, 11, Colors.Black, FontWeights.SemiBold);
            // The message pill is right-aligned against the clock reserve and limited to the free
            // space after the lamps. It is drawn only when more than 90 px fit, and the text is
            // trimmed to one line.
            double want = Math.Min(tag.WidthIncludingTrailingWhitespace + msg.Width + 22, x - left - 8);
            if (want > 90)
            { var mr = new Rect(x - want, cy, want, 22);
              dc.DrawRoundedRectangle(Frozen(NoteYellow), null, mr, 11, 11);
              DrawText(dc, tag, mr.Left + 11, mr.Top + 11, TextAlignment.Left);
              msg.MaxTextWidth = Math.Max(mr.Width - 22 - tag.WidthIncludingTrailingWhitespace, 10);
              msg.MaxLineCount = 1; msg.Trimming = TextTrimming.CharacterEllipsis;
              DrawText(dc, msg, mr.Left + 11 + tag.WidthIncludingTrailingWhitespace, mr.Top + 11, TextAlignment.Left); }
        }
    }

    /// <summary>
    /// Draws the next 30 minutes of the queue as blocks on a time axis with 5-minute wall-clock
    /// grid lines and stop markers. The timeline comes from the player, using library lookups
    /// unless the static overrides are set.
    /// </summary>
    private void RefreshTimeline()
    {
        var p = engine.Player;
        var lib = engine.Library; string key = p.QueueListID;
        var durations = RenderDurations ?? (d => lib.Duration(d));
        var sections = RenderSections ?? (d => lib.SectionBefore(d, key)?.Name);
        var tl = p.Timeline(durations, sections, TlSpan);
        var now = DateTime.Now;
        // The time part of the key changes every 5 seconds. Without a timeline change, the grid
        // shifts at most that often.
        var tkey = $"{timeRect}|{Palette.Current}|{(long)(now.TimeOfDay.TotalSeconds / 5)}|{tl.Key}";
        if (tkey == timeKey) return;
        timeKey = tkey;
        var r = timeRect;
        using var dc = timeVisual.RenderOpen();
        DrawText(dc, Text("큐 타임라인", 11, c.Label, FontWeights.Medium), r.Left + 14, r.Top + 14, TextAlignment.Left);
        DrawText(dc, Text("앞으로 30분", 10, Alpha(c.Label, 0.7), null), r.Left + 86, r.Top + 14, TextAlignment.Left);
        DrawText(dc, Text(tl.Summary(now), 11, tl.StopIn is null ? c.Label : c.Text, FontWeights.SemiBold),
            r.Right - 14, r.Top + 14, TextAlignment.Right);
        var plot = new Rect(r.Left + 14, r.Top + 25, r.Width - 28, 22);
        dc.DrawRoundedRectangle(Frozen(c.Well), null, plot, 5, 5);
        double Xs(double sec) => plot.Left + Math.Clamp(sec / TlSpan, 0, 1) * plot.Width;
        // 정지 지점 (시각 눈금 글자가 겹치지 않게 비켜 둔다)
        var stopX = tl.Blocks.Where(b => b.StopsAfter && b.Start + b.Length < TlSpan).Select(b => Xs(b.Start + b.Length)).ToList();
        double start = now.TimeOfDay.TotalSeconds;
        // Grid lines fall on whole 5-minute wall-clock marks. For example, a start at 10:02:30
        // (36150 s) gives a first line at 36300 s, 10:05, about 90 s in.
        for (double t = Math.Ceiling(start / 300) * 300; t - start < TlSpan; t += 300)
        { double x = Xs(t - start);
            dc.DrawRectangle(Frozen(c.Grid), null, new Rect(x - 0.25, plot.Top, 0.5, plot.Height + 4));
            if (x - plot.Left > 18 && plot.Right - x > 18 && !stopX.Any(sx => Math.Abs(sx - x) < 30))
                DrawText(dc, Text(now.Date.AddSeconds(t).ToString("HH:mm", CultureInfo.InvariantCulture), 9, c.Label, null), x, plot.Bottom + 10, TextAlignment.Center); }
        if (tl.Blocks.Count == 0)
        {
            DrawText(dc, Text("재생 중인 곡 없음", 11, c.Label, null), plot.Left + plot.Width / 2, plot.Top + plot.Height / 2, TextAlignment.Center);
            return;
        }
        bool dark = Palette.Current == AppTheme.Dark;
        foreach (var b in tl.Blocks.Where(b => b.Start < TlSpan))
        { var br = new Rect(Xs(b.Start), plot.Top + 1, Math.Max(Xs(b.Start + b.Length) - Xs(b.Start) - 2, 2), plot.Height - 2);
            // Blocks after a stop get a dashed outline. The current block is purple, less opaque
            // when tl.State is non-empty, and any other block is tinted with the bar colour.
            Color tc; if (b.AfterStop) { tc = c.Label;
            { var ap = new Pen(Frozen(Alpha(c.Label, 0.6)), 1) { DashStyle = new DashStyle(new[] { 3, 2.0 }, 0) };
            ap.Freeze(); dc.DrawRoundedRectangle(null, ap, new Rect(br.Left + 0.5, br.Top + 0.5, Math.Max(br.Width - 1, 1), br.Height - 1), 4, 4); } }
            else if (b.Current) { tc = Colors.White;
                dc.DrawRoundedRectangle(Frozen(Alpha(MonitorColors.Purple, tl.State.Length == 0 ? 0.9 : 0.55)), null, br, 4, 4); }
            else { tc = c.Text; dc.DrawRoundedRectangle(Frozen(Alpha(c.Bar, dark ? 0.26 : 0.2)), null, br, 4, 4); }
            if (b.Section is not null) dc.DrawRoundedRectangle(Frozen(NoteYellow), null, new Rect(br.Left, br.Top, 2.5, br.Height), 1, 1);
            if (br.Width > 30)
            { string dur = b.Endless ? "" : Fmt(b.Length);
              // 길이는 칸이 넓을 때만 쓴다
              int durW = br.Width > 150 && dur.Length > 0 ? 40 : 0;
              double lx = br.Left + 7, maxW = br.Width - 12 - durW;
              if (b.Section is { } snm) { var sn = Text(snm + "  ", 11, dark || b.Current ? NoteYellow : MonitorColors.Rgb(0xB8860B), FontWeights.Bold);
                  sn.MaxTextWidth = Math.Max(maxW, 10); sn.MaxLineCount = 1; sn.Trimming = TextTrimming.CharacterEllipsis;
                  // A section name is drawn before the title, and the title's position and width
                  // are reduced by the name's width.
                  DrawText(dc, sn, lx, br.Top + br.Height / 2, TextAlignment.Left); lx += sn.WidthIncludingTrailingWhitespace; maxW -= sn.WidthIncludingTrailingWhitespace; }
              if (maxW > 12) { string note = b.Endless ? (b.Current && p.Mode == PlayMode.RepeatOne ? " · 한 곡 반복" : " · 구간 반복") : "";
                  var st = Text(b.Title + note, 11, tc, b.Current ? FontWeights.SemiBold : FontWeights.Normal);
                  st.MaxTextWidth = maxW; st.MaxLineCount = 1; st.Trimming = TextTrimming.CharacterEllipsis;
                  DrawText(dc, st, lx, br.Top + br.Height / 2, TextAlignment.Left); }
              if (durW > 0) DrawText(dc, Text(dur, 10, Alpha(tc, 0.7), null), br.Right - 6, br.Top + br.Height / 2, TextAlignment.Right); }
            if (b.StopsAfter && b.Start + b.Length < TlSpan)
            { double sx = Xs(b.Start + b.Length) - 1;
                dc.DrawRoundedRectangle(Frozen(LampOnAir), null, new Rect(sx - 1, plot.Top - 3, 2.5, plot.Height + 6), 1, 1);
                DrawText(dc, Text("정지", 9, LampOnAir, FontWeights.Bold), sx, plot.Bottom + 10, TextAlignment.Center); } }
        // 지금 자리(왼쪽 끝)
        dc.DrawRoundedRectangle(Frozen(c.Text), null, new Rect(plot.Left - 1, plot.Top - 3, 2.5, plot.Height + 6), 1, 1);
    }

    /// <summary>
    /// Lays out the square vectorscope inside its panel and draws the round grid and labels into
    /// scopeVisual. It creates or resizes the pixel bitmap that PushScope writes into.
    /// </summary>
    private void DrawScopeFrame(DrawingContext dc)
    {
        var r = scopeRect;
        DrawText(dc, Text("벡터스코프", 10, c.Label, FontWeights.Medium), r.Left + 10, r.Top + 12, TextAlignment.Left);
        double d = Math.Min(r.Width - 16, r.Height - 28);
        scopePlot = new Rect(r.Left + (r.Width - d) / 2, r.Top + 22, d, d);
        // The bitmap is one pixel per unit at 96 dpi and is square. The plot side is the smaller
        // of the panel width less 16 and the height less 28.
        int dpx = Math.Max((int)Math.Round(d), 1);
        int wellInt = c.Well.R << 16 | c.Well.G << 8 | c.Well.B;
        if (scope is null || scope.PixelWidth != dpx || scopeWell != wellInt)
        {
            // Old traces are resampled into a resized bitmap only when the well colour is
            // unchanged. After a theme change, the bitmap starts from the new well colour.
            var old = scopeWell == wellInt ? scope : null;
            var oldPx = scopePixels;
            scope = new WriteableBitmap(dpx, dpx, 96, 96, PixelFormats.Bgr32, null);
            scopePixels = new int[dpx * dpx];
            Array.Fill(scopePixels, wellInt);
            if (old is not null) for (int py = 0; py < dpx; py++) for (int px = 0; px < dpx; px++)
                        scopePixels[py * dpx + px] = oldPx[py * old.PixelHeight / dpx * old.PixelWidth + px * old.PixelWidth / dpx];
            scopeWell = wellInt;
            scope.WritePixels(new Int32Rect(0, 0, dpx, dpx), scopePixels, dpx * 4, 0);
        }
        double x = scopePlot.Left + d / 2, y = scopePlot.Top + d / 2, rad = d / 2;
        var gridPen = new Pen(Frozen(c.Grid), 1); gridPen.Freeze();
        var gridPen2 = new Pen(Frozen(c.Grid), 1) { DashStyle = new DashStyle(new double[] { 2, 3 }, 0) };
        gridPen2.Freeze();
        using var sdc = scopeVisual.RenderOpen();
        // The square bitmap is clipped to the grid circle so its corners do not show.
        sdc.PushClip(new EllipseGeometry(new Point(x, y), rad, rad));
        sdc.DrawImage(scope, scopePlot);
        sdc.Pop();
        sdc.DrawEllipse(null, gridPen, new Point(x, y), rad, rad);
        sdc.DrawEllipse(null, gridPen, new Point(x, y), rad / 2, rad / 2);
        sdc.DrawLine(gridPen, new Point(x, y - rad), new Point(x, y + rad));
        // k = rad × 0.7071 puts the diagonal ends on the circle at 45°. The diagonals pass through
        // the L and R label positions, and the vertical line through the M label.
        double k = rad * 0.7071;
        sdc.DrawLine(gridPen2, new Point(x - k, y - k), new Point(x + k, y + k));
        sdc.DrawLine(gridPen2, new Point(x + k, y - k), new Point(x - k, y + k));
        DrawText(sdc, Text("M", 8, c.Label, FontWeights.SemiBold), x + 6, scopePlot.Top + 5, TextAlignment.Left);
        DrawText(sdc, Text("L", 8, c.Label, FontWeights.SemiBold), x - k - 4, y - k - 4, TextAlignment.Center);
        DrawText(sdc, Text("R", 8, c.Label, FontWeights.SemiBold), x + k + 4, y - k - 4, TextAlignment.Center);
    }

    // 지난 점은 바닥색 쪽으로 절반씩 옅게 하고 새 점을 찍는다
    private void PushScope(float[] points)
    {
        // Mixes 191/255, about three-quarters of the way, from a well channel toward the curve
        // colour. This gives the colour of new points.
        static int Mix(int v, int w) => v + (w - v) * 191 / 255;
        if (scope is null) return;
        int dpx = scope.PixelWidth;
        var px = scopePixels;
        int wr = c.Well.R, wg = c.Well.G, wb = c.Well.B, well = wr << 16 | wg << 8 | wb;
        // Every pixel that differs from the well moves half-way toward it. For example, a channel
        // of 200 on a well of 20 becomes 110. Integer division lets a one-step difference drop to
        // the well itself.
        for (int i = 0; i < px.Length; i++)
        { int col = px[i];
          if (col != well)
        { int r0 = (col >> 16) & 255, gg = (col >> 8) & 255, b0 = col & 255;
              r0 = wr + (r0 - wr) * 128 / 256; gg = wg + (gg - wg) * 128 / 256; b0 = wb + (b0 - wb) * 128 / 256;
          px[i] = r0 << 16 | gg << 8 | b0; } }
        if (points.Length >= 2)
        {
            var cc = MonitorColors.EqCurve;
            int line = Mix(wr, cc.R) << 16 | Mix(wg, cc.G) << 8 | Mix(wb, cc.B);
            double half = dpx / 2.0 - 1.5;
            // Points are read as x,y pairs centred on the bitmap and scaled to just under half its
            // width, with y flipped so positive values go up. Each pair sets one pixel, and the
            // loop bounds drop pixels outside the bitmap.
            for (int i = 0; i + 1 < points.Length; i += 2)
            {
                int sx = (int)(dpx / 2.0 + points[i] * half - 0.5);
                int sy = (int)(dpx / 2.0 - points[i + 1] * half - 0.5);
                for (int dy = Math.Max(sy, 0); dy < Math.Min(sy + 1, dpx); dy++)
                    for (int dx = Math.Max(sx, 0); dx < Math.Min(sx + 1, dpx); dx++)
                        px[dy * dpx + dx] = line;
            }
        }
        scope.WritePixels(new Int32Rect(0, 0, dpx, dpx), px, dpx * 4, 0);
    }

    /// <summary>
    /// Draws the spectrogram labels and places its bitmap at device-pixel size, keeping the old
    /// image when the size changes. PushSpectrogram adds columns at the right edge.
    /// </summary>
    private void DrawSpecFrame(DrawingContext dc)
    {
        var r = specRect;
        DrawText(dc, Text("스펙트로그램", 11, c.Label, FontWeights.Medium), r.Left + 14, r.Top + 14, TextAlignment.Left);
        DrawText(dc, Text("가로 = 시간 (오른쪽이 지금)", 10, c.Label, null), r.Right - 14, r.Top + 14, TextAlignment.Right);
        specPlot = new Rect(r.Left + 40, r.Top + 26, r.Width - 54, r.Height - 36);
        foreach (var (fq, la) in new[] { (100.0, "100"), (1000.0, "1k"), (10000.0, "10k") })
            DrawText(dc, Text(la, 9, c.Label, null), specPlot.Left - 6,
                specPlot.Bottom - Math.Log10(fq / 20.0) / 3 * specPlot.Height, TextAlignment.Right);
        // The bitmap matches device pixels, and its dpi is set to 96 × PixelsPerDip, so it maps
        // one-to-one onto the plot.
        int iw = Math.Max((int)(specPlot.Width * Dip), 1), ih = Math.Max((int)(specPlot.Height * Dip), 1);
        if (spec is null || spec.PixelWidth != iw || spec.PixelHeight != ih)
        {
            var old = spec; var oldPx = specPixels;
            spec = new WriteableBitmap(iw, ih, 96 * Dip, 96 * Dip, PixelFormats.Bgr32, null);
            specPixels = new int[iw * ih];
            // 바닥색으로 시작한다
            var wl = c.Well; int well = wl.R << 16 | wl.G << 8 | wl.B;
            Array.Fill(specPixels, well);
            // 화면 크기가 변한 잔상은 옮겨서 살린다
            if (old is not null)
                for (int py = 0; py < ih; py++)
                    for (int px = 0; px < iw; px++)
                        specPixels[py * iw + px] = oldPx[py * old.PixelHeight / ih * old.PixelWidth + px * old.PixelWidth / iw];
            spec.WritePixels(new Int32Rect(0, 0, iw, ih), specPixels, iw * 4, 0);
        }
        using var sdc = specVisual.RenderOpen();
        sdc.DrawImage(spec, specPlot);
    }

    // 스펙트럼 한 줄을 오른쪽 끝에 붙이고 나머지는 한 칸씩 민다
    private void PushSpectrogram(float[] bands)
    {
        // Does nothing until DrawSpecFrame has made a bitmap, or when the frame carries no bands.
        if (spec is null || bands.Length == 0) return;
        int w = spec.PixelWidth, h = spec.PixelHeight, n = bands.Length;
        var lut = SpecLut();
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            // Shifts the row one pixel left, so the right column can take the new value.
            Array.Copy(specPixels, row + 1, specPixels, row, w - 1);
            double fq = 20 * Math.Pow(1000, (h - 1 - y) / (double)Math.Max(h - 1, 1));
            // Each row's frequency is turned into a band index with 20·log10(f / 1000) + 34, about
            // six steps per octave with index 34 at 1 kHz. For example, 2 kHz gives about 40.02,
            // which interpolates between bands 40 and 41.
            double p = Math.Clamp(20 * Math.Log10(fq / 1000) + 34, 0, n - 1);
            int i0 = (int)p; float fr = (float)(p - i0);
            float v = i0 + 1 < n ? bands[i0] + (bands[i0 + 1] - bands[i0]) * fr : bands[i0];
            // Levels from -72 to 0 dB map to table indices 0 to 255. For example, -36 dB gives
            // index 127.
            specPixels[row + w - 1] = lut[(int)(Math.Clamp((v + 72) / 72, 0, 1) * 255)];
        }
        spec.WritePixels(new Int32Rect(0, 0, w, h), specPixels, w * 4, 0);
    }



    // 세기(dB) → 그라디언트 색(테마별), 바닥색과 섞어 부드럽게
    private int[] SpecLut()
    {
        // Cached per theme in a static table, so the well colour of the instance that builds it
        // first is the one stored.
        if (lutCache.TryGetValue(Palette.Current, out var hit)) return hit;
        var base2 = c.Well; var max = RtaVisual.Colors[^1];
        var lut = new int[256];
        for (int i = 0; i < 256; i++)
        {
            // Each index stands for a level from -72 dB (index 0) to 0 dB (index 255).
            double db = i / 255.0 * 72 - 72;
            var col = MonitorColors.Rgb(max);
            for (int k = RtaVisual.Levels.Length - 1; k > 0; k--)
            {
                double hi = RtaVisual.Levels[k], lo = RtaVisual.Levels[k - 1];
                // Finds the segment of RtaVisual.Levels that contains the level and interpolates
                // between the two matching colours. If none matches, the last colour is kept.
                if (db >= hi && db <= lo)
                {
                    double f = (db - hi) / Math.Max(lo - hi, 0.001);
                    var clo = MonitorColors.Rgb(RtaVisual.Colors[k]);
                    var cup = MonitorColors.Rgb(RtaVisual.Colors[k - 1]);
                    col = Color.FromRgb(
                        (byte)(clo.R + (cup.R - clo.R) * f),
                        (byte)(clo.G + (cup.G - clo.G) * f),
                        (byte)(clo.B + (cup.B - clo.B) * f));
                    break;
                }
            }
            // Blends toward the well as levels fall. Levels from -36 dB up get the full colour;
            // -54 dB gets about 0.33 (0.5^1.6), and -72 dB gets the well colour.
            double mix = Math.Pow(Math.Clamp((db + 72) / 36, 0, 1), 1.6);
            byte Mix(byte a, byte b) => (byte)(a + (b - a) * mix);
            lut[i] = Mix(base2.R, col.R) << 16 | Mix(base2.G, col.G) << 8 | Mix(base2.B, col.B);
        }
        lutCache[Palette.Current] = lut;
        return lut;
    }

    /// <summary>
    /// Entry point for each analysis frame. It stores the frame, position and voiceover level,
    /// appends the short-term LUFS to the shared history, and rebuilds the layout before drawing.
    /// </summary>
    public void Apply(MonitorFrame f, double pos, double? vo)
    {
        frame = f; position = pos; voiceover = vo;
        LoudnessHistory.Add(f.Lufs, engine.Player.Current?.Path);
        // A change in which auxiliary meters are shown alters the column count, so the layout is
        // forced to rebuild even when the size is unchanged.
        if (f.Lobby != lobbyShown || f.Preview != previewShown)
        { lobbyShown = f.Lobby; previewShown = f.Preview; Rebuild(true); }
        else Rebuild(false);
        DrawLive();
    }

    private double Dip => VisualTreeHelper.GetDpi(this).PixelsPerDip;
    private static FontFamily UiFont => (FontFamily)Application.Current.FindResource("UiFont");

    /// <summary>
    /// Builds text in the UI font resource with the current pixel density, using a cached frozen
    /// brush for the colour.
    /// </summary>
    private FormattedText Text(string s, double size, Color color, FontWeight? weight = null)
        => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(UiFont, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal), size, Frozen(color), Dip);

    /// <summary>
    /// Returns one frozen brush per colour. Repeated draws reuse it instead of allocating a new
    /// brush each time.
    /// </summary>
    private static SolidColorBrush Frozen(Color col)
    {
        if (brushes.TryGetValue(col, out var hit)) return hit;
        var b = new SolidColorBrush(col); b.Freeze(); brushes[col] = b; return b;
    }

    private static void DrawText(DrawingContext dc, FormattedText t, double x, double y, TextAlignment align)
    {
        // The x anchor is the left edge, centre or right edge depending on alignment. The text is
        // always centred vertically on y.
        double dx = align switch { TextAlignment.Center => -t.Width / 2, TextAlignment.Right => -t.Width, _ => 0 };
        dc.DrawText(t, new Point(x + dx, y - t.Height / 2));
    }

    // 배경 그리기 — 크기·테마·화면 구성이 달라질 때만.
    private void Rebuild(bool force)
    {
        // Layouts under 50 px in either direction are skipped, and the previous drawing remains.
        var size = RenderSize;
        if (size.Width < 50 || size.Height < 50) return;
        // The key covers size, theme, auxiliary meters, pixel density and monitor options. A
        // forced call still rebuilds when the key is unchanged, as after an options change.
        var key = $"{size.Width:0}x{size.Height:0}|{Palette.Current}|{lobbyShown}|{previewShown}|{Dip}|{MonitorOptions.Key}";
        if (!force && key == staticKey) return;
        staticKey = key;
        waveKey = "";          // 폭이 바뀌면 파형을 다시 그린다
        c = MonitorColors.For(Palette.Current);
        if (Parent is Window w) w.Background = Frozen(c.Bg);

        // Clearing every panel key makes the next DrawLive redraw all layers against the new
        // rectangles and colours.
        timeKey = lampKey = phaseKey = loudKey = nextKey = "";
        textKey = "";
        double top = MonitorOptions.Lamps ? 26 : 0;
        lampRect = new Rect(12, 12, size.Width - 24, top);
        double waveTop = 12 + (top > 0 ? top + 8 : 0);
        // The next-track panel is 28% of the width, kept between 220 and 300 px. For example, a
        // 1000 px width gives 280, and the scope adds 132 more when the width is at least 760.
        double nextW = MonitorOptions.Next ? Math.Min(300, Math.Max(220, size.Width * 0.28)) : 0;
        double scopeW = MonitorOptions.Scope && size.Width >= 760 ? 132 : 0;
        waveRect = new Rect(12, waveTop, size.Width - 24 - (nextW > 0 ? nextW + 10 : 0) - (scopeW > 0 ? scopeW + 10 : 0), 132);
        nextRect = new Rect(waveRect.Right + 10, waveTop, nextW, 132);
        scopeRect = new Rect((nextW > 0 ? nextRect.Right : waveRect.Right) + 10, waveTop, scopeW, 132);
        double botY = size.Height - 12 - 16;
        double timeH = MonitorOptions.Timeline ? 68 : 0;
        // The timeline is dropped when it would leave less than 250 px between it and the bottom
        // margin.
        if (timeH > 0 && botY - 10 - (waveRect.Bottom + 10 + timeH + 10) < 250) timeH = 0; // 한 화면에 안 들어가면 타임라인을 뺀다
        timeRect = new Rect(12, waveRect.Bottom + 10, size.Width - 24, timeH);
        double meterTop = (timeH > 0 ? timeRect.Bottom : waveRect.Bottom) + 10;
        double lowH = Math.Max(botY - 10 - meterTop, 120);
        string[] names = ["메인", .. (previewShown ? new[] { "미리듣기" } : []), .. (lobbyShown ? new[] { "방송" } : [])];
        // The meter panel is 168 px for the main pair plus 68 px for each extra group. With
        // preview and lobby shown it is 304 px.
        double meterW = 168 + 68 * (names.Length - 1);
        meterRect = new Rect(size.Width - 12 - meterW, meterTop, meterW, lowH);
        double leftW = meterRect.Left - 10 - 12;
        // RTA·스펙트로그램·라우드니스는 미터 왼쪽에 세로로 쌓는다
        double loudH = MonitorOptions.Loudness ? Math.Min(104, Math.Max(80, lowH * 0.2)) : 0;
        // Loudness takes 20% of the lower height, kept between 80 and 104 px. The spectrogram
        // takes 34% of what remains, at least 80 px.
        double specH = MonitorOptions.Spectrogram ? Math.Max(80, (lowH - loudH) * 0.34) : 0;
        const double gap = 10; // 칸 사이 간격
        double Rest() => lowH - (loudH > 0 ? loudH + gap : 0) - (specH > 0 ? specH + gap : 0);
        // If the spectrum panel would fall below 130 px, the spectrogram is dropped first and then
        // the loudness panel. The spectrum panel never gets less than 80 px.
        if (Rest() < 130) specH = 0;
        if (Rest() < 130) loudH = 0;
        double meterH = Math.Max(Rest(), 80);
        var meterPanelRect = new Rect(12, meterTop, leftW, meterH);
        specRect = new Rect(12, meterPanelRect.Bottom + gap, leftW, specH);
        loudRect = new Rect(12, (specH > 0 ? specRect.Bottom : meterPanelRect.Bottom) + gap, leftW, loudH);
        waveBars = new Rect(waveRect.Left + 14, waveRect.Top + 42, waveRect.Width - 28, waveRect.Height - 54);
        var rtaRect = new Rect(meterPanelRect.Left + 8, meterPanelRect.Top + 10, meterPanelRect.Width - 20, meterPanelRect.Height - 16);
        rtaPlot = new Rect(rtaRect.Left + RtaLeft, rtaRect.Top + 6, rtaRect.Width - RtaLeft, rtaRect.Height - 22);
        zoneBrush = RtaVisual.Gradient(rtaPlot, 1);

        using (var dc = back.RenderOpen())
        {
            var border = new Pen(Frozen(c.Stroke), 1); border.Freeze();
            foreach (var panel in new[] { waveRect, meterPanelRect, meterRect })
                dc.DrawRoundedRectangle(Frozen(c.Panel), border, panel, 7, 7);
            foreach (var opt in new[] { nextRect, loudRect, specRect, timeRect, scopeRect }.Where(r => r.Width > 0 && r.Height > 0))
                dc.DrawRoundedRectangle(Frozen(c.Panel), border, opt, 7, 7);
            // When an optional panel is off, its bitmap is dropped and its layer is emptied by
            // opening and closing it, so stale content does not remain.
            if (scopeW > 0) DrawScopeFrame(dc); else { scope = null; using (scopeVisual.RenderOpen()) { } }
            if (top == 0) { using (lampVisual.RenderOpen()) using (clockVisual.RenderOpen()) clockKey = ""; }
            if (timeH == 0) { using (timeVisual.RenderOpen()) { } }
            if (specH > 0) DrawSpecFrame(dc); else { spec = null; using (specVisual.RenderOpen()) { } }
            dc.DrawRoundedRectangle(Frozen(c.Well), null, rtaPlot, 4, 4);
            foreach (var ticks in RtaTicks)                                     // 가로 눈금 + dBFS 축
            { double yy = RtaY(ticks);
                dc.DrawRectangle(Frozen(c.Grid), null, new Rect(rtaPlot.Left, yy - 0.25, rtaPlot.Width, 0.5));
                DrawText(dc, Text(ticks == 0 ? "0" : $"{ticks:0}", 9, c.Label, null), rtaPlot.Left - 5, yy, TextAlignment.Right); }
            foreach (int i in RtaFreqLabels)
            { var (bx, bw) = RtaBar(i * 2);
              // Each label is centred under bar index i × 2 of the spectrum plot.
              DrawText(dc, Text(MonitorDsp.Labels[i], 9, c.Label, null), bx + bw / 2, rtaRect.Bottom - 6, TextAlignment.Center); }
            DrawText(dc, Text("LUFS · S 3초", 10, c.Label, null), meterRect.Left + 12, meterRect.Top + 53, TextAlignment.Left);
            // 미터 열
            meterCols.Clear();
            double phaseH = MonitorOptions.Phase ? 46 : 0;
            // With lamps off, 26 px is kept at the panel bottom. DrawLive then draws the voiceover
            // pill there.
            double lampGap = MonitorOptions.Lamps ? 0 : 26;
            var meterZone = new Rect(meterRect.Left + 12, meterRect.Top + 98, meterRect.Width - 24, meterRect.Height - 98 - 12 - lampGap - phaseH);
            phaseRect = new Rect(meterRect.Left + 12, meterZone.Bottom + 4, meterRect.Width - 24, Math.Max(phaseH - 6, 0));
            int cols = names.Length;
            // Meter groups share the width left after the 22 px label gutter and 10 px gaps.
            // Within each group, two columns of up to 14 px are centred 4 px apart.
            double cw = (meterZone.Width - MeterLabelW - 10 * (cols - 1)) / cols;
            double tx = meterZone.Top + 6 + 3;
            double ch = meterZone.Height - 6 - 3 - 5 - 34;
            for (int s = 0; s < cols; s++)
            {
                var sec = new Rect(meterZone.Left + MeterLabelW + s * (cw + 10), tx, cw, ch);
                double barW = Math.Min((sec.Width - 4) / 2, MeterMaxW);
                var left = new Rect(sec.Left + sec.Width / 2 - (barW * 2 + 4) / 2, sec.Top, barW, sec.Height);
                var right = new Rect(left.Right + 4, sec.Top, left.Width, sec.Height);
                if (s == 0)
                {   // 첫 미터 왼쪽에 눈금 글자 (겹치면 건너뛴다)
                    double lastY = double.NegativeInfinity, minus60 = MeterY(-60, sec);
                    foreach (double db in MeterTicks)
                    {
                        double yy = MeterY(db, sec);
                        // Tick labels closer than 11 px to the previous label or to the -60 label
                        // are skipped. The 0 and -60 labels are always drawn.
                        if (db != 0 && db != -60 && (yy - lastY < 11 || minus60 - yy < 11)) continue;
                        lastY = yy;
                        DrawText(dc, Text(db == 0 ? "0" : $"{db:0}", 9, c.Label, null), left.Left - 6, yy, TextAlignment.Right);
                    }
                }
                foreach (var col in new[] { left, right })
                {
                    // Columns are appended left then right for each group in names order, matching
                    // the level, hold and clip arrays.
                    meterCols.Add(col);
                    dc.DrawRoundedRectangle(Frozen(c.Well), null, col, 2, 2);
                    foreach (double db in MeterTicks.Where(t => t > -60 && t < 0))
                        dc.DrawRectangle(Frozen(c.Grid), null, new Rect(col.Left, MeterY(db, col) - 0.25, col.Width, 0.5));
                    dc.DrawRoundedRectangle(Frozen(c.Well), null, new Rect(col.Left, col.Top - 6 - 3, col.Width, 6), 1.5, 1.5); // 클립 표시 자리
                    DrawText(dc, Text(col == left ? "L" : "R", 10, c.Label, FontWeights.Medium), col.Left + col.Width / 2, sec.Bottom + 12, TextAlignment.Center);
                }
                DrawText(dc, Text(names[s], 10, c.Label, null), sec.Left + sec.Width / 2, sec.Bottom + 27, TextAlignment.Center);
            }
            // 미터 색 띠(높이 정한 뒤) — 아래에서부터 그라디언트
            if (meterCols.Count > 0)
            {
                var mc = meterCols[0];
                // Gradient stops are placed with MeterY on the first column. Every column has the
                // same top and height, so this one absolutely mapped brush fits all of them.
                double T(double db) => Math.Clamp((MeterY(db, mc) - mc.Top) / Math.Max(mc.Height, 1), 0, 1);
                meterBrush = new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(MonitorColors.Rgb(0xF15459), T(0)), new GradientStop(MonitorColors.Rgb(0xF15459), T(-3)),
                    new GradientStop(MonitorColors.Rgb(0xEBC64D), T(-9)), new GradientStop(MonitorColors.Rgb(0x38CE85), T(-18)),
                    new GradientStop(MonitorColors.Rgb(0x35B8C4), T(-60))
                }, new Point(0, mc.Top), new Point(0, mc.Bottom)) { MappingMode = BrushMappingMode.Absolute };
                meterBrush.Freeze();
            }
            DrawText(dc, Text("1/6 옥타브 · dBFS", 11, c.Label, null), size.Width - 12 - 4, botY + 8, TextAlignment.Right);
        }
    }

    // 파형은 곡·분석·구간이 바뀔 때만 다시 그린다
    private void RefreshWave()
    {
        // Rebuilds the waveform layers only when the track, peaks, duration, loop, in/out points
        // or layout key change. The playhead moves only through the clip rectangle.
        var p = engine.Player;
        var url = p.Current;
        double dur = p.Duration;
        byte[]? PeaksX = url is null ? null : engine.Analyzer.Result(url.Path)?.Peaks;
        var lr = p.LoopRange(url);
        double inPt = p.InPoint(url);
        double? outPt = p.OutPoint(url);
        var key = $"{url?.Path}|{PeaksX?.Length}|{dur}|{lr}|{p.LoopReleased}|{inPt}|{outPt}|{staticKey}";
        if (key == waveKey) return;
        waveKey = key;

        using var baseDc = waveBase.RenderOpen();
        using var playedDc = wavePlayed.RenderOpen();
        using var marksDc = waveMarks.RenderOpen();
        // The three layers were opened above. Returning here leaves them empty, which clears the
        // waveform when nothing is loaded.
        if (url is null || dur <= 0) return;
        var r = waveBars;
        double inFrac = inPt / dur, outFrac = (outPt ?? dur) / dur;
        double yMid = r.Top + r.Height / 2;
        // 구간 반복 표시
        if (lr is { } loop)
            foreach (double t in new[] { loop.Item1, loop.Item2 })
                marksDc.DrawRectangle(Frozen(Alpha(MonitorColors.Hot, p.LoopReleased ? 0.4 : 1.0)), null,
                    new Rect(r.Left + r.Width * t / dur - 0.75, r.Top, 1.5, r.Height));
        if (PeaksX is { Length: > 0 })
        {
            int n = PeaksX.Length;
            double cw = r.Width / n;
            // Bars before the in point or after the out point use the unplayed colour at 40% of
            // its alpha, in both layers, so they stay dim after the playhead passes.
            var dim = Frozen(Alpha(c.Unplayed, c.Unplayed.A / 255.0 * 0.4));
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / n;
                // Peak bytes scale to the bar height less 4 px, with a 1.5 px minimum. For
                // example, 128 in a 74 px strip gives about 35 px.
                double h = Math.Max(1.5, (r.Height - 4) * PeaksX[i] / 255.0);
                var bar = new Rect(r.Left + i * cw, yMid - h / 2, Math.Max(cw - 0.8, 0.6), h);
                bool outside = t < inFrac || t > outFrac;
                baseDc.DrawRectangle(outside ? dim : Frozen(c.Unplayed), null, bar);
                playedDc.DrawRectangle(outside ? dim : Frozen(c.Bar), null, bar);
            }
        }
        else
        {
            // Without analysis peaks, a 2 px line stands in for the waveform in both the unplayed
            // and played colours.
            baseDc.DrawRectangle(Frozen(c.Unplayed), null, new Rect(r.Left, yMid - 1, r.Width, 2));
            playedDc.DrawRectangle(Frozen(c.Bar), null, new Rect(r.Left, yMid - 1, r.Width, 2));
        }
        // 시작점(초록)·끝점(빨강)
        if (inPt > 0)
            marksDc.DrawRectangle(Frozen(Color.FromArgb(204, 48, 209, 88)), null, new Rect(r.Left + r.Width * inFrac - 1, r.Top, 2, r.Height));
        if (outPt.HasValue)
            marksDc.DrawRectangle(Frozen(Color.FromArgb(204, 255, 69, 58)), null, new Rect(r.Left + r.Width * outFrac - 1, r.Top, 2, r.Height));
    }

    private static Color Alpha(Color col, double a)
        => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), col.R, col.G, col.B);

    /// <summary>
    /// Runs once per frame from Apply. It spreads the panel refreshes over frame counts, sets the
    /// meter targets, moves the meters if the render tick is idle, and redraws the text layer when
    /// its key changes.
    /// </summary>
    private void DrawLive()
    {
        if (meterCols.Count == 0) return;
        RefreshWave();
        frameCount++;
        // Next and loudness refresh every eighth frame, four frames apart. A disabled panel is
        // cleared once and marked "-" so it is not cleared again.
        if (MonitorOptions.Next) { if (frameCount % 8 == 0 || nextKey.Length == 0) RefreshNext(); }
        else if (nextKey != "-") { nextKey = "-"; using (nextVisual.RenderOpen()) { } }
        if (MonitorOptions.Loudness && loudRect.Height > 0) { if (frameCount % 8 == 4 || loudKey.Length == 0) RefreshLoudness(); }
        else if (loudKey != "-") { loudKey = "-"; using (loudVisual.RenderOpen()) { } }
        if (MonitorOptions.Phase) RefreshPhase(frame.Correlation);
        else if (phaseKey != "-") { phaseKey = "-"; using (phaseVisual.RenderOpen()) { } }
        // The spectrogram advances on even frames and the scope on odd frames. Lamps run on frames
        // where the count mod 6 is 2, and the timeline where the count mod 10 is 6.
        if (MonitorOptions.Spectrogram && specRect.Height > 0 && frameCount % 2 == 0) PushSpectrogram(frame.Instant);
        if (MonitorOptions.Lamps && lampRect.Height > 0 && (frameCount % 6 == 2 || lampKey.Length == 0)) RefreshLamps();
        if (MonitorOptions.Timeline && timeRect.Height > 0 && (frameCount % 10 == 6 || timeKey.Length == 0)) RefreshTimeline();
        if (MonitorOptions.Scope && scope is not null && frameCount % 2 == 1) PushScope(frame.Scope);

        var p = engine.Player;
        var url = p.Current;
        double dur = p.Duration;
        var fp = frame;
        tgtBand = fp.Bands;
        tgtPeak = fp.BandPeaks;
        float[] lLevels = fp.Preview ? fp.PreviewLevel : [];
        float[] aLevels = fp.Lobby ? fp.LobbyLevel : [];
        // Levels are concatenated main, preview, lobby to line up with meterCols.
        tgtLevel = [.. fp.Level, .. lLevels, .. aLevels];
        // 렌더 틱이 돌지 않을 때는 여기서 미터를 움직인다
        if (!rendering || Environment.TickCount64 / 1000.0 - lastRender > 0.1) DrawMotion(!rendering);

        // The remaining time counts down to PlayEnd when it is finite, otherwise to the full
        // duration.
        double truncated = double.IsFinite(p.PlayEnd) ? p.PlayEnd : dur;
        string loudLine = fp.Lufs is { } lv ? lv.ToString("0.0", CultureInfo.InvariantCulture).Replace("-", "−") : "—";
        string loudLine2 = "INT  " + (fp.Integrated is { } iv ? $"{iv:0.0} LUFS" : "—");
        string loudLine3 = "TP   " + (fp.TruePeak is { } tpv ? $"{tpv:0.0} dBTP" : "—");
        string output = engine.Output.MainName;
        // Sample rates are shown in kHz. 48000 shows as 48 kHz and 44100 as 44.1 kHz.
        if (fp.Rate > 0) output = output + "   " + (fp.Rate % 1000 == 0 ? $"{fp.Rate / 1000:0} kHz" : $"{fp.Rate / 1000:0.0} kHz");
        if (engine.Audio.Holding) output += "   독점";
        // The voiceover level is shown here only when the lamp row, which also shows it, is turned
        // off.
        string voT = voiceover is { } v3 && !MonitorOptions.Lamps ? $"보이스오버 {v3:0} dB".Replace("-", "−") : "";
        string rem = url is not null && dur > 0 ? "-" + Fmt(Math.Max(truncated - position, 0)) : "";
        string elap = url is not null && dur > 0 ? Fmt(position) : "";
        var tone = url is null ? TrackTone.Flat : p.Tone(url.Path);
        // The key holds the layout key and every displayed string. The text layer is redrawn only
        // when a visible value changes, such as the remaining time moving by a second.
        var tkey = $"{staticKey}|{url?.Title}|{p.IsPlaying}|{rem}|{elap}|{loudLine}|{loudLine2}|{loudLine3}|{voT}|{output}|{tone}";
        if (tkey == textKey) return;
        textKey = tkey;
        using var dc = liveText.RenderOpen();
        dc.DrawEllipse(Frozen(p.IsPlaying ? MonitorColors.Purple : c.Label), null, new Point(waveRect.Left + 18, waveRect.Top + 23), 4, 4);
        var title = Text(url?.Title ?? "재생 중인 곡 없음", 15, url is null ? c.Label : c.Text, FontWeights.SemiBold);
        title.MaxTextWidth = Math.Max(waveRect.Width - 230, 50); title.MaxLineCount = 1; title.Trimming = TextTrimming.CharacterEllipsis;
        DrawText(dc, title, waveRect.Left + 32, waveRect.Top + 23, TextAlignment.Left);
        if (rem.Length > 0)
        {
            DrawText(dc, Text(rem, 22, c.Text, FontWeights.SemiBold), waveRect.Right - 14, waveRect.Top + 22, TextAlignment.Right);
            DrawText(dc, Text(elap, 13, c.Label, null), waveRect.Right - 14 - 94, waveRect.Top + 25, TextAlignment.Right);
        }
        DrawEq(dc);
        DrawText(dc, Text(loudLine, 30, c.Text, FontWeights.SemiBold), meterRect.Left + 12, meterRect.Top + 28, TextAlignment.Left);
        DrawText(dc, Text(loudLine2, 10, c.Label, null), meterRect.Left + 12, meterRect.Top + 70, TextAlignment.Left);
        DrawText(dc, Text(loudLine3, 10, c.Label, null), meterRect.Left + 12, meterRect.Top + 84, TextAlignment.Left);
        if (voT.Length > 0)
        {
            var vt = Text(voT, 11, Colors.White, FontWeights.Medium);
            var vr = new Rect(meterRect.Left + 12, meterRect.Bottom - 12 - 20, vt.Width + 18, 20);
            dc.DrawRoundedRectangle(Frozen(MonitorColors.Hot), null, vr, 7, 7);
            DrawText(dc, vt, vr.Left + 9, vr.Top + 10, TextAlignment.Left);
        }
        DrawText(dc, Text(output, 11, c.Label, null), 16, RenderSize.Height - 12 - 8, TextAlignment.Left);
    }

    /// <summary>
    /// Formats whole seconds as minutes and seconds, with minutes allowed past 59. For example,
    /// 3725 s becomes 62:05. Negative values become 0:00.
    /// </summary>
    private static string Fmt(double s)
    {
        int t = (int)Math.Max(s, 0);
        return $"{t / 60}:{t % 60:00}";
    }

    /// <summary>
    /// Linear scale from -72 dB at the plot bottom to 0 dB at the top, with values outside clamped.
    /// For example, -36 dB maps to the middle.
    /// </summary>
    private double RtaY(double db)
    {
        double f = (Math.Clamp(db, RtaBottom, 0) - RtaBottom) / 72;
        return rtaPlot.Bottom - f * rtaPlot.Height;
    }
    private (double x, double w) RtaBar(int b) => RtaVisual.Bar(b, rtaPlot);

    private static double MeterY(double db, Rect plot)
    {
        // 위쪽(0~−20 dB)이 높이의 절반, 나머지(−20~−60 dB)가 아래 절반
        double u = Math.Clamp(db, -60, 0);
        // For example, -10 dB gives 0.75 of the height and -40 dB gives 0.25. Anything at or below
        // -60 dB sits at the bottom.
        double f = u >= -20 ? 0.5 + 0.5 * (u + 20) / 20 : 0.5 * (u + 60) / 40;
        return plot.Bottom - f * plot.Height;
    }
}
