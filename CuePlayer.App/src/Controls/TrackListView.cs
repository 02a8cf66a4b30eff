/*
 * A virtualized track list that paints only the rows in view straight onto a DrawingContext and
 * runs its own vertical scrolling through IScrollInfo. Reload turns the visible tracks into a row
 * list in which each section header takes a row of its own, and rowOfTrack maps a track index back
 * to its row. Painting, hit testing, marquee selection, drag insert lines and ScrollIntoView all
 * work from that row list and the shared offset. Left-button input is a small state machine: press
 * captures the mouse and sets Pending, a move past a threshold picks header drag, reorder or
 * marquee, and release commits the drag or handles it as a click.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using CuePlayer.Core;
using Wpf = System.Windows;
using Media = System.Windows.Media;

namespace CuePlayer.App.Controls;

/// <summary>가상화된 곡 목록.</summary>
public sealed partial class TrackListView : Wpf.FrameworkElement, System.Windows.Controls.Primitives.IScrollInfo
{
    /// <summary>
    /// Margin on every side in dp; a row's top in view coordinates is always Pad + row * RowStep -
    /// offset.
    /// </summary>
    private const double Pad = 8;
    /// <summary>
    /// RowStep is RowHeight plus a 2 dp gap, and hit testing treats that gap as belonging to no
    /// row.
    /// </summary>
    private double RowHeight = 32, RowStep = 34; // dp — 글씨 크기에 맞춰 같이 커진다.
    private void ApplyTextSize()
    {
        // Keeps the same row at the top when the row pitch changes: with old RowStep 34 and offset
        // 340 (row 10), a new RowHeight of 40 gives RowStep 42 and offset 340 / 34 * 42 = 420,
        // still row 10.
        double old = RowStep;
        RowHeight = TextSize.Len(32); RowStep = RowHeight + 2;
        LufsWidth = TextSize.Len(62); ChipWidth = TextSize.Len(36); DbWidth = TextSize.Len(44);
        NumberWidth = TextSize.Len(24); ChipHeight = TextSize.Len(18);
        if (old != RowStep) offset = System.Math.Max(0, offset / old * RowStep);
        InvalidateMeasure(); InvalidateVisual();
    }

    /// <summary>
    /// Both come from App statics when the control is built, so App.Ui and App.Engine must already
    /// exist before the first TrackListView is created.
    /// </summary>
    private readonly UiState ui = App.Ui;
    private readonly CueEngine engine = App.Engine;

    private IReadOnlyList<Track> tracks = System.Array.Empty<Track>();
    /// <summary>구분선을 쓰는 목록 — 검색 중에는 null.</summary>
    private string? sectionKey;
    private bool searching;
    /// <summary>보이는 줄 — 구분선도 한 줄을 차지하니, 곡 번호를 줄 번호로 바로 쓰면 어긋난다.</summary>
    private List<(int track, ListSection? header)> rows = new();
    /// <summary>곡 번호에서 줄 번호로. 줄 위치를 잡을 때 쓴다(O(1)).</summary>
    private int[] rowOfTrack = System.Array.Empty<int>();

    // --- 마우스 ---
    private enum Drag { None, Pending, Marquee, Reorder, Header }
    /// <summary>
    /// Current phase of a left-button gesture; None between gestures, Pending from press until the
    /// pointer moves past the threshold.
    /// </summary>
    private Drag drag;
    /// <summary>
    /// Press point in control coordinates, used for the threshold test, for choosing the drag mode
    /// and as the click point on release.
    /// </summary>
    private Wpf.Point dragStart;
    /// <summary>누른 때의 스크롤 위치 — 마키 시작점을 목록 좌표로 붙잡아 둔다.</summary>
    private double dragStartOffset;
    /// <summary>목록 밖으로 끈 화면 좌표에 있는 탭 — 이 위젯은 창과 탭의 모양을 모른다.</summary>
    public System.Func<Wpf.Point, string?>? TabAt;
    /// <summary>
    /// Called with the tab name whenever the hovered tab changes, and with null when a drag leaves
    /// the tabs or ends.
    /// </summary>
    public System.Action<string?>? TabHover;
    /// <summary>
    /// Tab under the pointer during a reorder drag; when set, release sends the tracks to that tab
    /// instead of reordering.
    /// </summary>
    private string? dropTab;
    /// <summary>
    /// Marquee rectangle in view coordinates, drawn on top of the rows.
    /// </summary>
    private Wpf.Rect? marquee;
    /// <summary>
    /// Selection kept when Ctrl was held as the marquee started; each move adds the tracks the
    /// rectangle covers to it.
    /// </summary>
    private HashSet<string> marqueeBase = new();
    /// <summary>
    /// Snapshot of the selected paths at drag start, compared case-insensitively; painting dims
    /// these rows and release moves them.
    /// </summary>
    private HashSet<string> dragged = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>끼워 넣을 곡 자리(0..곡 수).</summary>
    private int? insertIndex;
    /// <summary>끼울 자리가 구분선 바로 아래, 구획의 처음인가.</summary>
    private bool insertSectionStart;
    /// <summary><see cref="insertIndex"/>가 몇 번째 '줄(행)'인지. 줄(행)과 곡은 구분선 때문에 어긋난다.</summary>
    private int insertRow;
    /// <summary>
    /// Path of the track just below the header being dragged; the section is identified through
    /// that track.
    /// </summary>
    private string? draggedHeader;
    /// <summary>실제 클릭(더블클릭 포함) 횟수 — 드래그 판정 threshold와 더블클릭을 다르게 두기 위해 MouseDown 때 저장.</summary>
    private int clickCount;
    /// <summary>
    /// Raised only after ui.DropFilesAt accepted a file drop.
    /// </summary>
    public System.Action? FileDropped;
    /// <summary>
    /// True while a file drag from outside is over the rows and shares insertIndex and the insert
    /// line with the internal drags.
    /// </summary>
    private bool fileDrop;
    /// <summary>A file drag is over the list and its insert line is drawn.</summary>
    public bool FileDropShown => fileDrop && insertIndex is not null;
    /// <summary>
    /// Last file list checked by LooseAudio, so repeated DragOver events with the same files skip
    /// the audio check.
    /// </summary>
    private string[]? fileDropPaths;
    private bool fileDropLoose;
    /// <summary>
    /// Set only while OnMouseLeftButtonUp releases capture itself, so OnLostMouseCapture leaves the
    /// cleanup to it.
    /// </summary>
    private bool releasing;

    /// <summary>
    /// Starting widths in dp; ApplyTextSize rescales them with the row height.
    /// </summary>
    private double LufsWidth = 62, ChipWidth = 36, DbWidth = 44, NumberWidth = 24, ChipHeight = 18;

    public TrackListView()
    {
        Focusable = true;
        FocusVisualStyle = null; // 포커스 링이 0,0에 튄다
        ClipToBounds = true;
        TextSize.Track(this, ApplyTextSize);

        // A change of list or search alters which tracks and rows exist, so the rows are rebuilt;
        // the other properties only change how rows look, so a repaint is enough.
        ui.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(UiState.SelectedList) or nameof(UiState.Search)) Reload();
            else if (e.PropertyName is nameof(UiState.Selection) or nameof(UiState.Locked)
                     or nameof(UiState.ShowLevels) or nameof(UiState.Unified) or nameof(UiState.Console)) InvalidateVisual();
        };
        ui.ScrollRequested += ScrollIntoView;
        engine.Library.Changed += Reload;
        engine.Library.DurationsChanged += InvalidateVisual;
        // Analysis results appear only when levels are shown, so other updates skip the repaint.
        engine.Analyzer.Updated += _ => { if (ui.ShowLevels) InvalidateVisual(); };
        engine.Player.GainChanged += InvalidateVisual;
        engine.Player.PropertyChanged += OnPlayerChanged;
        engine.Previewer.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Previewer.Kind) or nameof(Previewer.IsPlaying)) InvalidateVisual(); };
        // Builds the first row list before the first measure and render.
        Reload();
    }

    /// <summary>
    /// Tracks of each section keyed by the track index under its header; DrawHeader fills it lazily
    /// and Reload clears it because the indices move.
    /// </summary>
    private readonly Dictionary<int, List<Track>> sectionParts = new();

    private void OnPlayerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The listed properties are all the player state a row shows: play mark, cue mark, flags,
        // note and gain chips.
        if (e.PropertyName is nameof(Player.Current) or nameof(Player.HasEdit) or nameof(Player.HasLoop)
            or nameof(Player.IsPlaying) or nameof(Player.Normalize) or nameof(Player.Cued) or nameof(Player.Note)
            or nameof(Player.HasMarks) or nameof(Player.StopsAfter)
            or nameof(Player.LoudnessTarget) or nameof(Player.LoudnessRaise) or "") InvalidateVisual();
    }

    public IReadOnlyList<Track> Tracks => tracks;

    /// <summary>
    /// Example: tracks A, B, C with a header before B give rows (0, null), (1, header), (1, null),
    /// (2, null) and rowOfTrack [0, 2, 3]; a header row carries the index of the track it sits
    /// above.
    /// </summary>
    private void Reload()
    {
        sectionParts.Clear();
        tracks = ui.VisibleTracks();
        // Text made only of spaces does not count as a search, and while searching sectionKey is
        // null, so headers are neither drawn nor dragged nor edited.
        searching = ui.Search.Trim().Length > 0;
        sectionKey = searching ? null : ui.ShownPlaylistID();

        rows = new(tracks.Count);
        rowOfTrack = new int[tracks.Count];
        for (int t = 0; t < tracks.Count; t++)
        {
            var header = engine.Library.SectionBefore(tracks[t].Path, sectionKey);
            if (header is not null) rows.Add((t, header));
            // Recorded before the track row is added, so it is the index that row is about to get.
            rowOfTrack[t] = rows.Count;
            rows.Add((t, null));
        }
        InvalidateMeasure();
        InvalidateVisual();
        // Raised after the rows are rebuilt, so listeners that read Tracks see the new list.
        TracksChanged?.Invoke();
    }

    /// <summary>곡 목록에 나타난 곡이 바뀌었다.</summary>
    public event System.Action? TracksChanged;

    protected override void OnRender(Media.DrawingContext dc)
    {
        // 투명 바탕이라도 칠해 두지 않으면 빈 곳을 눌러도 마우스 이벤트가 안 온다 — 선택 해제·마키가 빗나간다.
        dc.DrawRectangle(Media.Brushes.Transparent, null, new Wpf.Rect(RenderSize));
        // Returns only after the transparent fill, so an empty list still gets clicks and
        // right-clicks for the empty-area menu.
        if (tracks.Count == 0) return;

        var dpi = Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Visible row range: with offset 0, height 200, Pad 8 and RowStep 34, first is 0 and last
        // is min(lastRow, 192 / 34 + 1) = 6; the +1 covers the row cut off at the bottom.
        int first = System.Math.Max(0, (int)((offset - Pad) / RowStep));
        int lastRow = rows.Count - 1;
        int last = System.Math.Min(lastRow, (int)((offset + RenderSize.Height - Pad) / RowStep) + 1);
        var player = engine.Player;

        var textBrush = Palette.Brush("TextBrush");
        var secondaryBrush = Palette.Brush("SecondaryBrush");
        var tertiaryBrush = Palette.Brush("TertiaryBrush");
        var accentBrush = Palette.Brush("AccentBrush");
        var warnBrush = Palette.Brush("OrangeBrush");
        var onAccent = Media.Brushes.White;
        // Semi-transparent white variants so secondary text and chips stay readable on the accent
        // stripe of a selected row.
        var chipOnAccent = new Media.SolidColorBrush(Media.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
        var tertiaryOnAccent = new Media.SolidColorBrush(Media.Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));

        var face = new Media.Typeface(Wpf.Documents.TextElement.GetFontFamily(this),
            Wpf.FontStyles.Normal, Wpf.FontWeights.Normal, Wpf.FontStretches.Normal);
        var bold = new Media.Typeface(face.FontFamily, Wpf.FontStyles.Normal, Wpf.FontWeights.SemiBold, Wpf.FontStretches.Normal);
        var medium = new Media.Typeface(face.FontFamily, Wpf.FontStyles.Normal, Wpf.FontWeights.Medium, Wpf.FontStretches.Normal);
        var icon = new Media.Typeface(new Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            Wpf.FontStyles.Normal, Wpf.FontWeights.Normal, Wpf.FontStretches.Normal);

        double w = RenderSize.Width;

        // Only rows first..last are measured and drawn, which keeps long lists cheap to paint.
        for (int row = first; row <= last; row++)
        {
            int t = rows[row].track;
            var track = tracks[t];
            double y = Pad + row * RowStep - offset;

            // Header rows are drawn separately and skip the track layout below.
            if (rows[row].header is { } header) { DrawHeader(dc, header, t, y, w, dpi, medium, face); continue; }

            var rect = new Wpf.Rect(Pad, y, System.Math.Max(0, w - Pad - Pad), RowHeight);
            bool selected = ui.Selection.Contains(track.Path);
            bool playing = track.Equals(player.Current);
            // 통합 창에서는 고른 줄 전체를 강조색 띠로 칠하고, 글자는 그 안에서 흰색으로 대비를 얻는다.
            bool stripe = ui.Unified && selected;

            if (ui.Unified)
            {
                // The band spans the whole RowStep, so selected rows next to each other merge into
                // one strip with no gap.
                var band = new Wpf.Rect(rect.X, y - (RowStep - RowHeight) / 2, rect.Width, RowStep);
                int chrome = ui.Console ? 0 : 6; // 콘솔 모양에서는 모서리를 둥글리지 않는다
                if (selected) dc.DrawRoundedRectangle(accentBrush, null, band, chrome, chrome);
                else if (playing) dc.DrawRoundedRectangle(Palette.Brush("AccentFaintBrush"), null, band, chrome, chrome);
                else if (t % 2 == 1) dc.DrawRoundedRectangle(Palette.Brush("ZebraBrush"), null, band, chrome, chrome);
            }
            else if (selected) dc.DrawRoundedRectangle(Palette.Brush("AccentSoftBrush"), null, rect, 9, 9);
            else if (playing) dc.DrawRoundedRectangle(Palette.Brush("HoverBrush"), null, rect, 9, 9);

            var primary = stripe ? onAccent : textBrush;
            var second = stripe ? chipOnAccent : secondaryBrush;
            var tertiary = stripe ? tertiaryOnAccent : tertiaryBrush;
            var markOn = stripe ? onAccent : accentBrush;

            // Rows being reordered are dimmed to 0.45; a missing file is dimmed to 0.55; the push
            // is matched by dc.Pop at the end of the row.
            double opacity = drag == Drag.Reorder && dragged.Contains(track.Path) ? 0.45 : (track.Missing ? 0.55 : 1);
            dc.PushOpacity(opacity);

            double mid = y + RowHeight / 2;
            // One mark per row, first match wins: missing warning, play or pause state for the
            // current track, cue mark, otherwise the 1-based position t + 1.
            var mark = track.Missing ? Text("\uE7BA", icon, 12, warnBrush, dpi)
                : playing ? Text(player.IsPlaying ? "\uE995" : "\uE767", icon, 14, markOn, dpi)
                : track.Equals(player.Cued) ? Text("\uE893", icon, 13, warnBrush, dpi)
                : Text($"{t + 1}", face, 13, tertiary, dpi);
            // Right-aligned inside a NumberWidth column that starts 10 dp into the row, so numbers
            // of different widths line up on their last digit.
            dc.DrawText(mark, TextQuality.Snap(new Wpf.Point(rect.X + 10 + NumberWidth - mark.Width, mid - mark.Height / 2), dpi));

            // The right side is laid out leftwards: each item moves `right` left by its width plus
            // a gap, and the title gets whatever space remains.
            double right = rect.Right - 10;
            // A track whose duration is not yet known shows a placeholder of the same form.
            var duration = Text(engine.Library.Duration(track.Path) is double s ? Formats.Time(s) : "--:--", face, 13, second, dpi);
            right -= duration.Width;
            dc.DrawText(duration, TextQuality.Snap(new Wpf.Point(right, mid - duration.Height / 2), dpi));

            if (engine.Previewer.IsPreviewing(track))
            {
                var ear = Text("\uE7F6", icon, 12, markOn, dpi);
                right -= ear.Width + 10;
                dc.DrawText(ear, TextQuality.Snap(new Wpf.Point(right, mid - ear.Height / 2), dpi));
            }

            if (!track.Missing)
            {
                double gain = player.GainDb(track.Path);
                // In this branch the LUFS column and the chip slot are reserved even while
                // analysis is pending, so rows keep the same layout before and after results
                // arrive.
                if (ui.ShowLevels && player.Normalize)
                {
                    right -= 10 + LufsWidth;
                    var a = engine.Analyzer.Fresh(track.Path);
                    // No current result: analysis is queued and the row leaves the column blank;
                    // the Analyzer.Updated handler repaints once results exist.
                    if (a is null) engine.Analyzer.AnalyzeQuietly(track.Path);
                    else
                    {
                        if (a.Lufs is null)
                        {
                            // 무음이거나 너무 짧은 곡 — "-inf LUFS" 대신 "무음"으로 보인다.
                            var silent = Text("무음", face, 11.5, tertiary, dpi);
                            dc.DrawText(silent, TextQuality.Snap(new Wpf.Point(right + LufsWidth - silent.Width, mid - silent.Height / 2), dpi));
                        }
                        else
                        {
                            var lufs = Text(Formats.Lufs(a.Lufs!.Value), face, 11.5, tertiary, dpi);
                            dc.DrawText(lufs, TextQuality.Snap(new Wpf.Point(right + LufsWidth - lufs.Width, mid - lufs.Height / 2), dpi));

                            double applied = player.LoudnessGainDb(a);
                            // Gains under 0.05 dB count as none: 0.03 is drawn in plain tertiary
                            // text with no background, +2 in accent and -3 in orange, both bold on
                            // a tinted chip.
                            bool flat = System.Math.Abs(applied) < 0.05;
                            string? brushKey = flat ? null : applied > 0 ? "AccentBrush" : "OrangeBrush";
                            var chip = Text(Formats.GainChip(applied), flat ? face : bold, 10.5, stripe ? onAccent : brushKey is null ? tertiary : Palette.Brush(brushKey), dpi);
                            var cr = new Wpf.Rect(right - 6 - ChipWidth, mid - ChipHeight / 2, ChipWidth, ChipHeight);
                            if (brushKey is not null)
                            {
                                var c = Palette.ColorOf(brushKey);
                                // The chip background is the chip's own colour at low alpha, or
                                // translucent white on the selection stripe.
                                dc.DrawRoundedRectangle(stripe ? new Media.SolidColorBrush(Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF))
                                    : new Media.SolidColorBrush(Media.Color.FromArgb(0x28, c.R, c.G, c.B)), null, cr, 4, 4);
                            }
                            dc.DrawText(chip, TextQuality.Snap(new Wpf.Point(cr.X + (cr.Width - chip.Width) / 2, mid - chip.Height / 2), dpi));
                        }
                    }
                    right -= 6 + ChipWidth;
                }
                else if (ui.ShowLevels)
                {
                    // Without normalization the row shows the output level in dB instead of LUFS
                    // and a gain chip.
                    var a = engine.Analyzer.Result(track.Path);
                    if (a is not null)
                    {
                        var db = Text($"{player.OutputLevel(a, gain):0} dB", face, 11.5, tertiary, dpi);
                        right -= 10 + DbWidth;
                        dc.DrawText(db, TextQuality.Snap(new Wpf.Point(right + DbWidth - db.Width, mid - db.Height / 2), dpi));
                    }
                    else
                    {
                        // The column is reserved while analysis is queued so the rest of the row
                        // does not shift when the number appears.
                        engine.Analyzer.AnalyzeQuietly(track.Path);
                        right -= 10 + DbWidth;
                    }
                }

                if (gain != 0)
                {
                    // Format keeps at most one decimal and always a sign: 1.5 becomes "+1.5", -2
                    // becomes "-2".
                    var chip = Text(gain.ToString("+0.#;-0.#"), bold, 11, markOn, dpi);
                    // A pill 10 dp wider than the text, ending 10 dp left of the previous item;
                    // radius ChipHeight / 2 rounds the ends fully.
                    var chipRect = new Wpf.Rect(right - 10 - chip.Width - 10, mid - ChipHeight / 2, chip.Width + 10, ChipHeight);
                    var c = Palette.ColorOf("AccentBrush");
                    dc.DrawRoundedRectangle(stripe ? new Media.SolidColorBrush(Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF))
                        : new Media.SolidColorBrush(Media.Color.FromArgb(0x24, c.R, c.G, c.B)), null, chipRect, ChipHeight / 2, ChipHeight / 2);
                    dc.DrawText(chip, TextQuality.Snap(new Wpf.Point(chipRect.X + 5, mid - chip.Height / 2), dpi));
                    // The next item is placed relative to the chip's left edge.
                    right = chipRect.X;
                }

                if (player.Tone(track.Path).IsActive)
                {
                    var eq = Text("\uE9E9", icon, 11, markOn, dpi);
                    right -= eq.Width + 8;
                    dc.DrawText(eq, TextQuality.Snap(new Wpf.Point(right, mid - eq.Height / 2), dpi));
                }
            }

            // These three flags are drawn even for missing files, because they sit outside the
            // !track.Missing block.
            if (player.HasLoop(track)) { var rep = Text("\uE8EE", icon, 11, stripe ? onAccent : Palette.Brush("PurpleBrush"), dpi); right -= rep.Width + 10; dc.DrawText(rep, TextQuality.Snap(new Wpf.Point(right, mid - rep.Height / 2), dpi)); }
            if (player.HasEdit(track)) { var trim = Text("\uE8C6", icon, 11, second, dpi); right -= trim.Width + 10; dc.DrawText(trim, TextQuality.Snap(new Wpf.Point(right, mid - trim.Height / 2), dpi)); }
            if (player.StopsAfter(track)) { var stop = Text("\uE769", icon, 11, stripe ? onAccent : Palette.Brush("OrangeBrush"), dpi); right -= stop.Width + 10; dc.DrawText(stop, TextQuality.Snap(new Wpf.Point(right, mid - stop.Height / 2), dpi)); }

            double titleX = rect.X + 10 + NumberWidth + 12;
            // The title keeps at least 10 dp, so on a very narrow row it is cut to an ellipsis
            // rather than given a negative width.
            double titleW = System.Math.Max(10, right - 12 - titleX);
            var title = Text(track.Title, playing ? bold : face, 13.5, playing ? markOn : primary, dpi, titleW);
            string? memo = player.Note(track.Path);
            // Second line, first match wins: missing-file message, the note (prefixed with the
            // group while searching), the group alone while searching, otherwise no second line.
            var sub = track.Missing ? Text("파일을 찾을 수 없어요 (옮겼거나 지웠어요)", face, 11, warnBrush, dpi, titleW)
                    : memo is not null ? Text(searching ? $"{track.Group} · {memo}" : memo, face, 11, second, dpi, titleW)
                    : searching ? Text(track.Group, face, 11, second, dpi, titleW) : null;

            if (sub is null) dc.DrawText(title, TextQuality.Snap(new Wpf.Point(titleX, mid - title.Height / 2), dpi));
            else
            {
                // The two lines overlap by 2 dp and the pair is centred on the row's middle.
                double top = mid - (title.Height + sub.Height - 2) / 2;
                dc.DrawText(title, TextQuality.Snap(new Wpf.Point(titleX, top), dpi));
                dc.DrawText(sub, TextQuality.Snap(new Wpf.Point(titleX, top + title.Height - 2), dpi));
            }

            dc.Pop();
        }

        if (marquee is { } m)
        {
            var a = Palette.ColorOf("AccentBrush");
            dc.DrawRoundedRectangle(new Media.SolidColorBrush(Media.Color.FromArgb(0x26, a.R, a.G, a.B)),
                new Media.Pen(new Media.SolidColorBrush(Media.Color.FromArgb(0xCC, a.R, a.G, a.B)), 1), m, 3, 3);
        }
        // 끌기 중에는 끼워 넣을 자리에 금을 그린다.
        if ((drag is Drag.Header or Drag.Reorder || fileDrop) && insertIndex is not null)
        {
            // The insert line sits 1.5 dp above the top of insertRow, in the gap between rows,
            // with a small circle at its left end.
            double yy = Pad + insertRow * RowStep - offset - 1.5;
            dc.DrawRoundedRectangle(accentBrush, null, new Wpf.Rect(18, yy - 1.5, System.Math.Max(0, w - Pad - 16 - 18), 3.5), 1.75, 1.75);
            dc.DrawEllipse(Palette.Brush("SurfaceBrush"), new Media.Pen(accentBrush, 2.2), new Wpf.Point(16, yy + 0.25), 4, 4);
        }
    }

    /// <summary>
    /// Draws a header row: the track count and total time on the right, the name in accent on the
    /// left, an optional stop marker after the name and a thin accent underline.
    /// </summary>
    private void DrawHeader(Media.DrawingContext dc, ListSection header, int trackIndex, double y, double width, double dpi, Media.Typeface medium, Media.Typeface normal)
    {
        var accent = Palette.Brush("AccentBrush");
        // Centre pushed 3 dp down so the header text sits near the underline at the bottom of the
        // row.
        double mid = y + RowHeight / 2 + 3;
        double right = width - Pad - 10;
        const double lx = 18;

        if (!sectionParts.TryGetValue(trackIndex, out var parts))
            sectionParts[trackIndex] = parts = sectionKey is null ? new() : engine.Library.TracksInSection(tracks[trackIndex].Path, sectionKey);
        // Total play time of the section: missing files are left out, and a track whose play
        // length is unknown counts as zero.
        double total = parts.Where(x => !x.Missing).Sum(x => engine.Player.PlayLength(x, engine.Library.Duration(x.Path)) ?? 0);
        var time = Text($"{parts.Count}곡 · {CueSheet.LongTime(total)}", normal, 12, Palette.Brush("SecondaryBrush"), dpi);
        right -= time.Width;
        dc.DrawText(time, TextQuality.Snap(new Wpf.Point(right, mid - time.Height / 2), dpi));

        // 멈춤표(작은 원)는 글씨보다 먼저 재서, 글씨를 그 만큼 줄이고 그린다.
        double reserveR = 0; Media.FormattedText? stopFt = null;
        // The header above the list's first track never shows the stop marker, matching
        // ShowHeaderMenu, which offers the stop toggle only for index above 0.
        if (header.Stop && trackIndex > 0)
        {
            stopFt = Text("여기서 멈춤", medium, 12, Palette.Brush("OrangeBrush"), dpi);
            // Reserved width equals what is drawn after the title: a 12 dp gap, the 12 dp dot, a 5
            // dp gap and the label, 29 dp plus the label width.
            reserveR = 17 + stopFt.Width + 12;
        }

        // The header being dragged is dimmed like dragged track rows.
        dc.PushOpacity(drag == Drag.Header && draggedHeader is not null && PathKey.Same(draggedHeader, tracks[trackIndex].Path) ? 0.45 : 1);
        var title = Text(header.Name, medium, 13, accent, dpi, System.Math.Max(10, right - 16 - reserveR - lx));
        dc.DrawText(title, TextQuality.Snap(new Wpf.Point(lx, mid - title.Height / 2), dpi));
        if (stopFt is not null)
        {
            double cx = lx + title.Width + 12 + 6; // ● 가운데
            var dot = new Wpf.Point(cx, mid);
            dc.DrawEllipse(Palette.Brush("OrangeBrush"), null, dot, 6, 6);
            var bg = Palette.Brush(ui.Unified ? "WindowBrush" : "SurfaceBrush");
            // Two thin bars in the background colour are cut into the orange dot; the colour
            // follows the unified or normal window surface so the cut matches what lies behind.
            dc.DrawRectangle(bg, null, new Wpf.Rect(dot.X - 2.4, dot.Y - 2.6, 1.6, 5.2));
            dc.DrawRectangle(bg, null, new Wpf.Rect(dot.X + 0.8, dot.Y - 2.6, 1.6, 5.2));
            dc.DrawText(stopFt, TextQuality.Snap(new Wpf.Point(cx + 6 + 5, mid - stopFt.Height / 2), dpi));
        }
        dc.Pop();

        var c = Palette.ColorOf("AccentBrush");
        dc.DrawRectangle(new Media.SolidColorBrush(Media.Color.FromArgb(0x66, c.R, c.G, c.B)), null,
            new Wpf.Rect(14, y + RowHeight, System.Math.Max(0, width - 16 - 12), 1));
    }

    /// <summary>한 줄로 자르는 글씨.</summary>
    private Wpf.Media.FormattedText Text(string s, Media.Typeface f, double size, Media.Brush brush, double dpi, double maxWidth = 0)
    {
        // Sizes pass through TextSize.Px so the text follows the user's text size; a maxWidth of 0
        // leaves the width unlimited, and longer text ends in an ellipsis on a single line.
        var t = new Media.FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture, Wpf.FlowDirection.LeftToRight, f, TextSize.Px(size), brush, null, Media.TextOptions.GetTextFormattingMode(this), dpi)
        { MaxLineCount = 1, Trimming = Wpf.TextTrimming.CharacterEllipsis };
        if (maxWidth > 0) t.MaxTextWidth = maxWidth;
        return t;
    }

    /// <summary>손가락 자리에 놓인 '줄'. 구분선 줄도 잡힌다.</summary>
    private int? DisplayRowAt(Wpf.Point p)
    {
        // Example with Pad 8, RowStep 34, RowHeight 32 and offset 0: p.Y 50 gives y 42, row 1, 8
        // dp into the row, so a hit; p.Y 41 gives y 33, row 0, 33 > 32, the gap, so null.
        double y = p.Y + offset - Pad;
        if (y < 0) return null;
        int row = (int)(y / RowStep);
        if (row >= rows.Count || y - row * RowStep > RowHeight) return null;
        // 좌우 여백 띠는 어느 줄도 아니다.
        if (p.X < Pad || p.X > RenderSize.Width - Pad) return null;
        return row;
    }

    /// <summary>
    /// Both return a track index, not a row index; a header row answers with the track below it.
    /// </summary>
    private int? RowAt(Wpf.Point p) => DisplayRowAt(p) is { } row && rows[row].header is null ? rows[row].track : null;
    private int? HeaderAt(Wpf.Point p) => DisplayRowAt(p) is { } row && rows[row].header is not null ? rows[row].track : null;

    /// <summary>
    /// Nothing is decided on press; the mouse is captured so moves and the release arrive even
    /// outside the control, and the move threshold or the release chooses drag or click.
    /// </summary>
    protected override void OnMouseLeftButtonDown(Wpf.Input.MouseButtonEventArgs e)
    {
        Focus();
        dragStart = e.GetPosition(this);
        dragStartOffset = offset;
        clickCount = e.ClickCount;
        drag = Drag.Pending;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(Wpf.Input.MouseEventArgs e)
    {
        if (drag == Drag.None || e.LeftButton != Wpf.Input.MouseButtonState.Pressed) return;
        var p = e.GetPosition(this);

        // The threshold is 4 dp, or 12 after a double-click, so the small slip of a double-click
        // does not start a drag.
        if (drag == Drag.Pending && (p - dragStart).Length > (clickCount >= 2 ? 12 : 4))
        {
            // The mode is chosen from where the press happened, not from where the pointer is now.
            int? track = RowAt(dragStart);
            if (HeaderAt(dragStart) is { } header)
            {
                // The return leaves drag at Pending, so later moves test again and a release still
                // counts as a click on the header.
                if (ui.Locked || sectionKey is null) return;
                draggedHeader = tracks[header].Path;
                drag = Drag.Header;
                DragGhost.Show(engine.Library.SectionBefore(draggedHeader, sectionKey)?.Name ?? "");
            }
            else if (track is { } t)
            {
                // Reordering is refused while searching because the shown order is a filtered
                // view; the press still ends as a click.
                if (searching || ui.Locked) return;
                // Dragging a row outside the selection first selects that row alone, so the drag
                // moves what was grabbed.
                if (!ui.Selection.Contains(tracks[t].Path)) ui.Select(new[] { tracks[t].Path });
                dragged = new(ui.Selection, System.StringComparer.OrdinalIgnoreCase);
                drag = Drag.Reorder;
                DragGhost.Show(dragged.Count == 1 ? tracks[t].Title : $"{dragged.Count}곡");
            }
            else
            {
                // Ctrl at marquee start keeps the current selection and adds to it; otherwise the
                // marquee starts from nothing.
                marqueeBase = (Wpf.Input.Keyboard.Modifiers & Wpf.Input.ModifierKeys.Control) != 0 ? new(ui.Selection) : new();
                drag = Drag.Marquee;
            }
        }

        if (drag == Drag.Marquee)
        {
            // The start point is shifted by the scroll since the press, so it stays fixed to the
            // list during autoscroll: pressed at y 100 with offset 0, after scrolling to 34 it is
            // drawn at y 66.
            var rect = new Wpf.Rect(new Wpf.Point(dragStart.X, dragStart.Y + dragStartOffset - offset), p);
            marquee = rect;
            var sel = new HashSet<string>(marqueeBase, System.StringComparer.OrdinalIgnoreCase);
            // Every track is tested, not only visible ones, using rowOfTrack so header rows are
            // skipped; tracks scrolled out of view stay selected.
            for (int i = 0; i < tracks.Count; i++)
            {
                var r = new Wpf.Rect(Pad, Pad + rowOfTrack[i] * RowStep - offset, RenderSize.Width - Pad - Pad, RowHeight);
                if (r.IntersectsWith(rect)) sel.Add(tracks[i].Path);
            }
            ui.Select(sel);
            AutoScroll(p);
        }
        else if (drag == Drag.Header)
        {
            DragGhost.Follow();
            SetInsertSlot(p); AutoScroll(p); InvalidateVisual();
        }
        else if (drag == Drag.Reorder)
        {
            DragGhost.Follow();
            // Tabs are asked only when the pointer leaves over the top, left or right edge, and
            // screen coordinates are passed since the tabs lie outside this control.
            string? target = p.Y < 0 || p.X < 0 || p.X > ActualWidth ? TabAt?.Invoke(PointToScreen(p)) : null;
            if (target != dropTab) { dropTab = target; TabHover?.Invoke(target); }
            // Over a tab there is no insert position, so no line is drawn and release drops onto
            // the tab.
            if (target is not null) { insertIndex = null; InvalidateVisual(); return; }

            SetInsertSlot(p);
            AutoScroll(p);
            InvalidateVisual();
        }
    }

    /// <summary>손가락 y에 맞는 끼울 자리를 잡는다.</summary>
    private void SetInsertSlot(Wpf.Point p)
    {
        // The pointer y is converted to list coordinates first; the result gives the row for the
        // insert line, the track position to insert at and whether that is the start of a section.
        var (row, at, start) = TrackDropSlot.At(p.Y + offset - Pad, RowStep, rows, tracks.Count);
        insertRow = row;
        insertIndex = at;
        insertSectionStart = start;
    }

    /// <summary>끌어온 파일에 음원이 있는가 — 같은 파일 묶음이면 앞서 잰 답을 쓴다.</summary>
    private bool LooseAudio(System.Windows.IDataObject data)
    {
        if (!data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return false;
        if (data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files) return false;
        // The answer is reused only when the dragged list is element-for-element the same as last
        // time.
        if (fileDropPaths is null || !files.AsSpan().SequenceEqual(fileDropPaths))
        {
            fileDropPaths = files;
            fileDropLoose = UiState.HasLooseAudio(files);
        }
        return fileDropLoose;
    }

    private void UpdateFileDrop(Wpf.DragEventArgs e, bool scroll = true)
    {
        var p = e.GetPosition(this);
        double y = p.Y + offset - Pad;
        // A file drop needs no internal drag in progress, an unlocked and non-empty list, at least
        // one audio file, the pointer inside the control and a position over the rows.
        bool over = drag == Drag.None && !ui.Locked && tracks.Count > 0 && LooseAudio(e.Data)
            && p.X >= 0 && p.X <= ActualWidth && p.Y >= 0 && p.Y <= ActualHeight
            && !TrackDropSlot.BelowRows(y, RowStep, rows.Count); // 맨 아래 빈자리는 창 전체가 맡는다 — 끝에 곡 추가
        if (over)
        {
            fileDrop = true;
            SetInsertSlot(p);
            if (scroll) AutoScroll(p);
            InvalidateVisual();
            return;
        }
        // Anything else hides the insert line, leaving the drop to other handlers.
        ClearFileDrop();
    }

    /// <summary>테스트용 — IDataObject 없이 줄 자리만 계산해 삽입선을 보인다.</summary>
    internal void PreviewFileDrop(int row)
    {
        // Places the pointer at the top of the given row in view coordinates, so the slot is
        // computed as for a real drag at that row.
        fileDrop = true;
        SetInsertSlot(new Wpf.Point(0, Pad + row * RowStep - offset));
        InvalidateVisual();
    }

    public void ClearFileDrop()
    {
        // Returning early avoids a repaint on every DragOver outside the rows.
        if (!fileDrop) return;
        fileDrop = false;
        insertIndex = null;
        InvalidateVisual();
    }

    protected override void OnDragEnter(Wpf.DragEventArgs e) { base.OnDragEnter(e); UpdateFileDrop(e); }
    protected override void OnDragOver(Wpf.DragEventArgs e) { base.OnDragOver(e); UpdateFileDrop(e); }
    /// <summary>
    /// The cached file list is dropped so the next drag checks its files afresh.
    /// </summary>
    protected override void OnDragLeave(Wpf.DragEventArgs e) { base.OnDragLeave(e); ClearFileDrop(); fileDropPaths = null; }

    protected override void OnDrop(Wpf.DragEventArgs e)
    {
        base.OnDrop(e);
        // The slot is computed once more at the drop point without autoscroll, then read before
        // ClearFileDrop resets insertIndex.
        UpdateFileDrop(e, scroll: false);
        var slot = FileDropShown ? (insertIndex!.Value, insertSectionStart) : ((int, bool)?)null;
        ClearFileDrop();
        fileDropPaths = null;
        if (slot is not (int at, bool start) || e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files) return;
        // e.Handled is set only when the files were accepted, so a refused drop stays unhandled
        // for elements further up.
        if (!ui.DropFilesAt(files, at, start)) return;
        e.Handled = true;
        FileDropped?.Invoke();
    }

    private void AutoScroll(Wpf.Point p)
    {
        // Within 16 dp of the top or bottom edge each mouse or drag move scrolls half a row, so
        // holding still near the edge does not keep scrolling.
        if (p.Y < 16) SetVerticalOffset(offset - RowStep / 2);
        else if (p.Y > RenderSize.Height - 16) SetVerticalOffset(offset + RowStep / 2);
    }

    protected override void OnLostMouseCapture(Wpf.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        DragGhost.Hide();
        // 버튼을 놓아 스스로 캡처를 풀 때는 OnMouseLeftButtonUp이 정리한다 — 다른 까닭으로 캡처를 잃으면 여기서 끌기 상태를 푼다.
        if (!releasing && drag is Drag.Reorder or Drag.Header)
        {
            // Cancels a reorder or header drag when capture is lost for another reason; nothing is
            // moved.
            if (dropTab is not null) TabHover?.Invoke(null);
            dropTab = null;
            insertIndex = null;
            draggedHeader = null;
            drag = Drag.None;
            InvalidateVisual();
        }
    }

    protected override void OnMouseLeftButtonUp(Wpf.Input.MouseButtonEventArgs e)
    {
        // 스스로 캡처를 푸는 동안에는 OnLostMouseCapture가 끌기 상태를 지우지 않는다.
        releasing = true;
        // The try/finally guarantees the flag is cleared even if releasing capture throws.
        try { ReleaseMouseCapture(); }
        finally { releasing = false; }
        DragGhost.Hide();

        switch (drag)
        {
            // The tab check comes first, so a reorder released over a tab never also reorders.
            case Drag.Reorder when dropTab is { } name:
                // Paths are taken in list order, not in the set's order, so the tab receives the
                // tracks in the order they were shown.
                ui.DropTracks(tracks.Where(t => dragged.Contains(t.Path)).Select(x => x.Path).ToList(), name);
                break;
            case Drag.Reorder when insertIndex is { } before:
                Reorder(before);
                break;
            case Drag.Header when draggedHeader is { } path && sectionKey is { } key && insertIndex is { } i:
                // Insert position tracks.Count lies below the last track and moves nothing,
                // because MoveSection needs a track to place the section before.
                if (i < tracks.Count) engine.Library.MoveSection(path, tracks[i].Path, key);
                break;
            // Still Pending means the pointer never passed the threshold or the drag was refused,
            // so the press counts as a click at the press point.
            case Drag.Pending:
                Click(dragStart);
                break;
        }

        // Clears every drag field so the next press starts from a clean state.
        if (dropTab is not null) TabHover?.Invoke(null);
        drag = Drag.None;
        dropTab = null;
        marquee = null;
        insertIndex = null;
        draggedHeader = null;
        dragged.Clear();
        InvalidateVisual();
    }

    private void Click(Wpf.Point p)
    {
        if (HeaderAt(p) is { } headed)
        {
            if (sectionKey is { } key)
            {
                // A header takes single and double clicks itself; with no section key it falls
                // through to the track checks below.
                if (clickCount >= 2) EditSection(tracks[headed], key); // 더블클릭: 이름·멈춤 고치기
                else SelectSection(tracks[headed].Path, key);
                return;
            }
        }
        // A click on empty space or in a gap clears the selection.
        if (RowAt(p) is not { } row) { ui.Select(System.Array.Empty<string>()); return; }

        var track = tracks[row];
        var mod = Wpf.Input.Keyboard.Modifiers;
        // 더블클릭은 그 곡만 고르고 재생한다.
        if (clickCount >= 2) { ui.Select(new[] { track.Path }); if (!track.Missing) Play([track.Path]); else Sound.Beep(); return; }
        // Ctrl toggles one track and moves both anchor and cursor to it.
        if ((mod & Wpf.Input.ModifierKeys.Control) != 0)
        {
            var set = new HashSet<string>(ui.Selection, System.StringComparer.OrdinalIgnoreCase);
            if (!set.Remove(track.Path)) set.Add(track.Path);
            ui.Select(set);
            ui.SelectionAnchor = ui.SelectionCursor = track.Path;
        }
        else if ((mod & Wpf.Input.ModifierKeys.Shift) != 0 && ui.SelectionAnchor is { } anchor && IndexOf(anchor) is { } ai)
        {
            // Selects the whole span between anchor and click: anchor index 2 and click 5 give
            // Skip(2).Take(4), tracks 2 to 5; the anchor stays so further Shift clicks extend from
            // it.
            ui.Select(tracks.Skip(System.Math.Min(ai, row)).Take(System.Math.Abs(row - ai) + 1).Select(x => x.Path));
            ui.SelectionCursor = track.Path;
        }
        else
        {
            ui.Select(new[] { track.Path });
            ui.SelectionAnchor = ui.SelectionCursor = track.Path;
        }
    }

    private int? IndexOf(string path)
    {
        // Linear scan comparing with PathKey.Same; the first match wins.
        for (int i = 0; i < tracks.Count; i++)
            if (PathKey.Same(tracks[i].Path, path)) return i;
        return null;
    }

    private void Reorder(int to)
    {
        // Reordering needs a shown playlist ID; without one nothing moves.
        if (ui.ShownPlaylistID() is not { } id) return;
        // Positions of the dragged tracks in list order, passed with the insert position and the
        // section-start flag set during the drag.
        var local = tracks.Select((t, i) => (t, i)).Where(x => dragged.Contains(x.t.Path)).Select(x => x.i).ToList();
        if (local.Count == 0) return;
        engine.Library.Move(id, local, to, insertSectionStart);
    }

    private void Play(IEnumerable<string> paths)
    {
        // The queue is every visible playable track, starting at the first of the given paths in
        // list order.
        var set = paths.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        var playable = tracks.Where(t => !t.Missing).ToList();
        int first = playable.FindIndex(t => set.Contains(t.Path));
        if (first >= 0) engine.Player.Play(playable, first, ui.ShownPlaylistID());
    }

    protected override void OnMouseRightButtonUp(Wpf.Input.MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        if (HeaderAt(p) is { } headed && sectionKey is { } key) { ShowHeaderMenu(tracks[headed], headed, key); e.Handled = true; return; }
        if (RowAt(p) is not { } row) { ShowEmptyMenu(); e.Handled = true; return; }

        var t = tracks[row];
        // 고른 곡 밖을 누르면 그 곡만 고른다 — 메뉴는 고른 곡들에 쓰인다.
        if (!ui.Selection.Contains(t.Path))
        {
            ui.Select(new[] { t.Path });
            ui.SelectionAnchor = ui.SelectionCursor = t.Path;
        }
        var targets = ui.Selection.ToList();  // 메뉴를 연 때의 선택 — 그 뒤에 선택이 바뀌어도 누른 그대로 간다
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        // Each item acts on targets, the selection captured when the menu opened.
        menu.Items.Add(Item("재생", () => Play(targets)));
        var preview = engine.Previewer;
        menu.Items.Add(Item(preview.IsPreviewing(t) ? "미리듣기 멈춤" : "미리듣기", () => preview.Toggle(t, engine.Player.StartPoint(t)), !t.Missing, "P"));

        var pad = new MenuItem { Header = engine.Pads.Pages.Count > 1 ? $"효과음 패드에 넣기 ({engine.Pads.Page.Name})" : "효과음 패드에 넣기", IsEnabled = !ui.Locked };
        // Items 1 to 9 are numbered and later slots get a dot; the labels show the pads of the
        // current page.
        foreach (var (s, i) in engine.Pads.Slots.Select((s, i) => (s, i)))
        {
            int id = s.Id;  // 람다 공유를 피해 이 칸의 번호를 따로 둔다
            pad.Items.Add(Item($"{(i < 9 ? $"{i + 1}" : "·")} · {s.Name}{(s.IsCustom && !s.IsLibrary && !s.IsEmpty ? " (내 음원)" : "")}",
                () => engine.Pads.Assign(id, t.Path)));
        }
        menu.Items.Add(pad);

        string? noteKey = sectionKey;  // 검색 중이면 null
        // The label asks to edit when the track already has a note or, inside a list, a host
        // script.
        menu.Items.Add(Item(engine.Player.Note(t.Path) is null && (noteKey is null || engine.Library.HostScript(t.Path, noteKey) is null) ? "메모 · 사회자 멘트…" : "메모 · 사회자 멘트 고치기…",
            () => NotePopup.Show(this, t, noteKey)));

        if (sectionKey is { } sk) menu.Items.Add(Item(engine.Library.SectionBefore(t.Path, sk) is null ? "위에 구분선 넣기…" : "구분선 고치기…", () => EditSection(t, sk), !ui.Locked));

        menu.Items.Add(Item("게인 · EQ…", () => GainPopup.Show(this, t), !t.Missing));
        menu.Items.Add(Item("곡 편집…", () => TrackEditPopup.Show(this, t), !t.Missing));
        // The item turns stop-after off only when every target already has it; otherwise it turns
        // it on.
        bool allStop = targets.All(engine.Player.StopsAfter);
        menu.Items.Add(Item(allStop ? "끝나면 멈춤 끄기" : "끝나면 멈춤", () => engine.Player.ToggleStopAfter(targets), !ui.Locked, "S"));
        if (engine.Player.HasLoop(t)) menu.Items.Add(Item("반복 구간 지우기", () => engine.Player.ClearLoop(t), !ui.Locked));
        if (engine.Player.HasEdit(t)) menu.Items.Add(Item("곡 편집 지우기 (시작 · 끝 · 페이드)", () => engine.Player.ClearEdit(t), !ui.Locked));
        menu.Items.Add(Item("탐색기에서 보기", () => ShowInExplorer(t.Path)));
        // Captured so the conversion acts on the list shown when the menu opened.
        var list = tracks;
        menu.Items.Add(Item("다른 형식으로 저장…", () =>
        {
            // Both sides are normalized before matching, so the same file written differently is
            // still found.
            var picked = targets.Select(PathKey.Normalize).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            ConvertWindow.Open(list.Where(x => !x.Missing && picked.Contains(PathKey.Normalize(x.Path))).Select(x => x.Path).ToList());
        }, targets.Count > 1 || !t.Missing));

        menu.Items.Add(new Wpf.Controls.Separator());
        // The targets are reselected first because RemoveSelected acts on the current selection.
        menu.Items.Add(Item("목록에서 빼기", () => { ui.Select(targets); ui.RemoveSelected(); }, !ui.Locked, "Delete"));
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>곡 위의 구분선을 만들거나 고친다.</summary>
    /// <param name="t">구분선이 위에 올 곡.</param>
    /// <param name="key">구분선이 있는 목록 — 검색에서는 오지 않는다.</param>
    private void EditSection(Track t, string key)
    {
        if (ui.Locked || Wpf.Window.GetWindow(this) is not { } owner) return;
        // The third argument to SectionDialog.Ask is false only for the list's first track, the
        // same track for which the stop marker is never drawn.
        bool first = tracks.Count > 0 && tracks[0].Equals(t);
        var submitted = SectionDialog.Ask(owner, engine.Library.SectionBefore(t.Path, key), !first);
        if (submitted is not null) engine.Library.SetSection(submitted, t.Path, key);
    }

    private void SelectSection(string path, string key)
    {
        // Selects the section's tracks with the anchor on the first and the cursor on the last, so
        // a Shift click afterwards extends from the section's top.
        var parts = engine.Library.TracksInSection(path, key);
        if (parts.Count == 0) return;
        ui.Select(parts.Select(x => x.Path));
        ui.SelectionAnchor = parts[0].Path;
        ui.SelectionCursor = parts[^1].Path;
    }

    private void ShowHeaderMenu(Track t, int index, string key)
    {
        var header = engine.Library.SectionBefore(t.Path, key);
        if (header is null) return;
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(Item("구분선 고치기…", () => EditSection(t, key), !ui.Locked));
        // The stop toggle is offered only below the first track and writes a copy of the header
        // with Stop flipped.
        if (index > 0) menu.Items.Add(Item(header.Stop ? "여기서 멈춤 끄기" : "여기서 멈춤 켜기", () => engine.Library.SetSection(header with { Stop = !header.Stop }, t.Path, key), !ui.Locked));
        menu.Items.Add(Item("구분선 아래 곡 모두 고르기", () => SelectSection(t.Path, key)));
        menu.Items.Add(new Wpf.Controls.Separator());
        menu.Items.Add(Item("구분선 지우기 (곡은 그대로)", () => engine.Library.SetSection(null, t.Path, key), !ui.Locked));
        menu.IsOpen = true;
    }

    private void ShowEmptyMenu()
    {
        var owner = Wpf.Window.GetWindow(this) as MainWindow;
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(Item("곡 파일 추가…", () => owner?.PickFiles(), !ui.Locked, "Ctrl+O"));
        menu.Items.Add(Item("폴더 추가…", () => owner?.PickFolder(), !ui.Locked));
        if (sectionKey is { } key && tracks.Count > 0)
        {
            // 구분선이 없는 고른 곡이 있으면 그 위에, 아니면 맨 위에.
            var picked = tracks.FirstOrDefault(x => ui.Selection.Contains(x.Path) && engine.Library.SectionBefore(x.Path, key) is null);
            // Prefers a selected track without a header; otherwise the top track if it has none;
            // when neither exists, a disabled hint is shown instead.
            var target = picked ?? (engine.Library.SectionBefore(tracks[0].Path, key) is null ? tracks[0] : null);
            if (target is not null)
                menu.Items.Add(Item(picked is not null ? "고른 곡 위에 구분선 넣기…" : "맨 위에 구분선 넣기…",
                    () => EditSection(target, key), !ui.Locked));
            else
                menu.Items.Add(Item("구분선 넣기… (넣을 곳의 곡을 고른 뒤)", () => { }, false));
        }

        menu.Items.Add(new Wpf.Controls.Separator());
        string listKey = ui.ShownPlaylistID();
        string name = engine.Library.Playlist(listKey)?.Name ?? "곡 목록";
        // Snapshot taken when the menu opens, so the check runs on the list as it was then; it is
        // disabled while searching or when the list is empty.
        var list = tracks.ToList();  // 메뉴를 연 때의 목록
        menu.Items.Add(Item("행사 전 점검…", () => { if (owner is not null) PreflightWindow.Show(owner, name, list, listKey); }, list.Count > 0 && !searching));
        menu.Items.Add(new Wpf.Controls.Separator());
        menu.Items.Add(Item("사회자에게 글…", HostMessageWindow.Open, true, "Ctrl+Shift+E"));
        // The pad window counts as shown only when both the UI flag and the pads' visibility are
        // on; showing sets both, hiding clears only visibility.
        bool padWindowOn = ui.PadWindow && engine.Pads.Visible;
        menu.Items.Add(Item(padWindowOn ? "효과음 창 숨기기" : "효과음 창 보이기", () =>
        {
            if (padWindowOn) engine.Pads.Visible = false;
            else { ui.PadWindow = true; engine.Pads.Visible = true; }
        }));
        menu.Items.Add(Item("설정…", () => App.ShowSettings(), true, "Ctrl+,"));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds a menu item that runs the given action on click, with an optional shortcut text shown
    /// beside it.
    /// </summary>
    private static MenuItem Item(string header, System.Action click, bool enabled = true, string? gesture = null)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => click();
        return item;
    }

    public static void ShowInExplorer(string path)
    {
        // Any failure to start Explorer is ignored.
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\""); }
        catch { }
    }

    // --- 가상화 스크롤 ---

    public bool CanVerticallyScroll { get; set; } = true;
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => extent.Width;
    public double ExtentHeight => extent.Height;
    public double ViewportWidth => viewport.Width;
    public double ViewportHeight => viewport.Height;
    /// <summary>
    /// The list never scrolls sideways, so the horizontal offset is always 0 and the horizontal
    /// methods do nothing.
    /// </summary>
    public double HorizontalOffset => 0;
    public double VerticalOffset => offset;
    public System.Windows.Controls.ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// The single vertical scroll position in dp, shared by painting, hit testing, the marquee and
    /// drag slots; it stays between 0 and extent minus viewport.
    /// </summary>
    private double offset;
    private Wpf.Size extent, viewport;

    protected override Wpf.Size MeasureOverride(Wpf.Size available)
    {
        // An unbounded size falls back to 400 dp, and the control takes all the space it is
        // offered.
        double w = double.IsInfinity(available.Width) ? 400 : available.Width;
        double h = double.IsInfinity(available.Height) ? 400 : available.Height;
        UpdateScroll(new Wpf.Size(w, h));
        return new Wpf.Size(w, h);
    }

    protected override Wpf.Size ArrangeOverride(Wpf.Size final)
    {
        UpdateScroll(final);
        return final;
    }

    private void UpdateScroll(Wpf.Size size)
    {
        // Extent height is the rows plus top and bottom padding: 10 rows give 16 + 340 = 356, so a
        // 200 dp viewport allows offsets 0 to 156.
        var ext = new Wpf.Size(size.Width, Pad * 2 + rows.Count * RowStep);
        double clamped = System.Math.Clamp(offset, 0, System.Math.Max(0, ext.Height - size.Height));
        // When nothing changed the ScrollViewer is not told, which avoids extra scroll updates on
        // every arrange.
        if (size == viewport && ext == extent && clamped == offset) return;
        viewport = size;
        extent = ext;
        offset = clamped;
        ScrollOwner?.InvalidateScrollInfo();
    }

    public void SetVerticalOffset(double value)
    {
        // Clamped to the current extent and viewport; moves under 0.01 dp are ignored so repeated
        // calls do not repaint.
        double next = System.Math.Clamp(value, 0, System.Math.Max(0, extent.Height - viewport.Height));
        if (System.Math.Abs(next - offset) < 0.01) return;
        offset = next;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateVisual();
    }

    public void SetHorizontalOffset(double value) { /* 곡 목록은 가로로 밀지 않는다 */ }
    /// <summary>
    /// A line is one row, the wheel moves two rows and a page moves one viewport height.
    /// </summary>
    public void LineUp() => SetVerticalOffset(offset - RowStep);
    public void LineDown() => SetVerticalOffset(offset + RowStep);
    public void PageUp() => SetVerticalOffset(offset - viewport.Height);
    public void PageDown() => SetVerticalOffset(offset + viewport.Height);
    public void MouseWheelUp() => SetVerticalOffset(offset - RowStep * 2);
    public void MouseWheelDown() => SetVerticalOffset(offset + RowStep * 2);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }

    /// <summary>
    /// Reports the requested rectangle unchanged and does not scroll; ScrollIntoView is the way to
    /// bring a track into view.
    /// </summary>
    public Wpf.Rect MakeVisible(System.Windows.Media.Visual visual, Wpf.Rect rectangle) => rectangle;

    /// <summary>곡 줄의 화면 좌표 — 곡이 없거나 화면에 붙어 있지 않으면 null.</summary>
    public CuePlayer.Core.Box? RowOnScreen(string path)
    {
        // PointToScreen needs the control to be connected to a presentation source, so a detached
        // control returns null first.
        if (IndexOf(path) is not { } i || Wpf.PresentationSource.FromVisual(this) is null) return null;
        int row = rowOfTrack[i];
        var a = PointToScreen(new Wpf.Point(Pad, Pad + row * RowStep - offset));
        var b = PointToScreen(new Wpf.Point(RenderSize.Width - Pad, Pad + row * RowStep - offset + RowHeight));
        return new CuePlayer.Core.Box(a.X, a.Y, b.X - a.X, b.Y - a.Y);
    }

    public void ScrollIntoView(string path)
    {
        if (IndexOf(path) is not { } i) return;
        double top = Pad + rowOfTrack[i] * RowStep;
        // Scrolls only as far as needed: top 8 + 5 * 34 = 178, RowHeight 32, offset 0 and viewport
        // 200 give 210 > 200, so offset becomes 178 + 32 + 8 - 200 = 18.
        if (top < offset) SetVerticalOffset(top - Pad);
        else if (top + RowHeight > offset + viewport.Height) SetVerticalOffset(top + RowHeight + Pad - viewport.Height);
    }
}
