/*
 * Lays out printable A4 pages for a cue sheet or a day's play log and renders them for print
 * preview or PDF. The two static model builders turn core rows into a SheetModel of styled text
 * cells. The SheetModel constructor wraps each cell to its column width, moves rows to a new page
 * at the footer limit, and stores every page as a list of drawing ops in device-independent units.
 * PageView replays those ops with WPF for the FixedDocument, and SavePdf replays the same ops
 * through PdfSharp after scaling them to points. Footers are added only after all pages exist, so
 * the page total is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>인쇄하거나 PDF로 저장할 문서를 A4(세로)로 그린다. 큐시트와 진행 기록이 같은 표 모양(`SheetModel`)을 공유한다.</summary>
public sealed class CueSheetPages
{
    /// <summary>
    /// Size in DIPs (1/96 inch): 210 / 25.4 × 96 ≈ 793.7, and 297 / 25.4 × 96 ≈ 1122.5.
    /// </summary>
    public const double A4Width = 793.7;   // 210mm
    public const double A4Height = 1122.5; // 297mm

    /// <summary>
    /// The PDF path uses this name, and the WPF Family below repeats the same literal, so the two
    /// must stay in step for measured widths to match.
    /// </summary>
    public const string FontName = "Malgun Gothic";

    /// <summary>
    /// Gone and Rule hold the same gray but have separate roles: Gone is for missing-track text and
    /// footers, and Rule is for the lines under the header and the band.
    /// </summary>
    static readonly Color Ink = Color.FromRgb(0x11, 0x11, 0x11);
    static readonly Color Dim = Color.FromRgb(0x55, 0x55, 0x55);
    static readonly Color AuxInk = Color.FromRgb(0x77, 0x77, 0x77);
    static readonly Color Gone = Color.FromRgb(0x99, 0x99, 0x99);
    static readonly Color Rule = Color.FromRgb(0x99, 0x99, 0x99);
    static readonly Color Light = Color.FromRgb(0xdd, 0xdd, 0xdd);
    static readonly Color Band = Color.FromRgb(0xee, 0xee, 0xee);
    static readonly Color Stop = Color.FromRgb(0xc2, 0x41, 0x0c);

    /// <summary>
    /// Returns the width including trailing whitespace, so a word that Wrap cut with its trailing
    /// space advances the pen past that space too. PixelsPerDip is fixed at 1.0 so layout does not
    /// depend on the screen.
    /// </summary>
    public static double Measure(string s, double size, bool bold)
    {
        var ft = new FormattedText(
            s,
            System.Globalization.CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            bold ? Bold : Regular,
            size,
            Brushes.Black,
            null,
            TextFormattingMode.Ideal,
            1.0);
        return ft.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Both values are em fractions of the font family, scaled by the size in DIPs, so they grow
    /// linearly with the font size.
    /// </summary>
    public static double LineHeight(double size) => Family.LineSpacing * size;
    public static double Ascent(double size) => Family.Baseline * size;

    public double Width { get; }
    public double Height { get; }
    public List<List<Op>> Pages { get; }

    /// <summary>
    /// Converts points to DIPs. For example, Pt(36) = 36 × 96 / 72 = 48 DIP.
    /// </summary>
    static double Pt(double pt) => pt * 96.0 / 72.0;

    public CueSheetPages(string name, IReadOnlyList<Track> tracks, string listID, DateTime date,
                         double width = A4Width, double height = A4Height) : this(CueSheetModel(name, tracks, listID, date), width, height) { }

    /// <summary>큐시트를 인쇄용 표 모양으로 바꾼다 — `CuePlayer.Core.CueSheet.Rows`의 줄에 인쇄 글씨 결(굵기·빛깔)만 입힌다.</summary>
    public static SheetModel CueSheetModel(string name, IReadOnlyList<Track> tracks, string listID, DateTime date)
    {
        static SheetText[] One(string s) => new[] { new SheetText(s, false, SheetInk.Normal) };
        // Reads the library and player from App.Engine, so the application engine must exist
        // before a cue sheet is built.
        var engine = App.Engine;
        var rows = new List<SheetRow>();
        foreach (var row in CueSheet.Rows(tracks, listID, engine.Library, engine.Player))
        {
            var memo = new List<SheetText>();
            // The memo cell starts with the bold stop notice, if any, and then the marks. A " · "
            // separator goes in only when something already precedes, and each part is NoBreak so
            // Wrap moves it as a whole.
            if (row.StopAfter) memo.Add(new SheetText("끝나면 멈춤", true, SheetInk.Stop, true));
            foreach (var m in row.Marks)
            {
                if (memo.Count > 0) memo.Add(new SheetText(" · ", false, SheetInk.Normal));
                memo.Add(new SheetText(m, false, SheetInk.Normal, true));
            }
            // A band appears only on rows that carry a section. Its stop flag is shown only when
            // the section stops and the row is not number 1.
            SheetBand? band = row.Section is { } sec ? new SheetBand(sec.Name,
                $"{row.SectionCount}곡 · {CueSheet.LongTime(row.SectionLength)}", sec.Stop && row.Number > 1) : null;
            // These six cells line up with the six headers and shares below. Missing tracks set
            // Gone, which turns the whole row gray.
            rows.Add(new SheetRow(new IReadOnlyList<SheetText>[] { One($"{row.Number}"), One(row.Track.Title), One(row.Start), One(row.Length), memo, One(row.Memo) },
                band, row.Track.Missing, false));
        }
        // The shares are percentages that add up to 100: 6 + 34 + 8 + 8 + 22 + 22.
        return new SheetModel(name,
            new[] { CueSheet.Summary(tracks, engine.Library, engine.Player, date),
                    "시작 = 재생을 누른 뒤 그 곡이 나오는 시각 (멈춘 다음부터 다시 0:00)" },
            new[] { "순서", "곡", "시작", "길이", "표시", "메모" },
            new[] { 6d, 34d, 8d, 8d, 22d, 22d },
            rows, "큐시트 · " + name);
    }

    /// <summary>진행 기록을 인쇄용 표 모양으로 바꾼다 — 보조 줄은 회색 한 줄로.</summary>
    public static SheetModel PlayLogModel(string name, string day, IReadOnlyList<PlayLogEntry> entries, PlayLog log)
    {
        static SheetText[] One(string s) => new[] { new SheetText(s, false, SheetInk.Normal) };
        var rows = new List<SheetRow>();
        double maxElapsed;
        // Aux rows have only time and title, and the layout draws them as one gray line. Normal
        // rows have five cells, with the end cell in stop ink when EndStop is set. The out
        // parameter maxElapsed feeds the summary below.
        foreach (var row in PlayLogSheet.Rows(entries, log, out maxElapsed)) rows.Add(row.Aux
            ? new SheetRow(new[] { One(row.Time), One(row.Title) }, null, false, true)
            : new SheetRow(new[] { One(row.Time), One(row.Title), One(row.Length), new[] { new SheetText(row.End, false, row.EndStop ? SheetInk.Stop : SheetInk.Normal) }, One(row.Memo) }, null, false, false));
        // An empty day becomes a single aux row with a blank first cell and the explanatory
        // message in the second.
        if (entries.Count == 0) rows.Add(new SheetRow(new[] { new[] { new SheetText("", false, SheetInk.Normal) },
                new[] { new SheetText("이날 기록이 없어요. 곡을 틀면 시각 · 곡 · 실제 길이가 여기에 남아요.", false, SheetInk.Normal) } }, null, false, true));
        var (summary, split) = PlayLogSheet.Summary(entries, day, maxElapsed);
        // The shares add up to 100: 10 + 42 + 11 + 13 + 24.
        return new SheetModel(name, new[] { summary, split },
            new[] { "시각", "곡", "실제 길이", "끝", "메모" }, new[] { 10d, 42d, 11d, 13d, 24d }, rows, "진행 기록 · " + name);
    }

    public CueSheetPages(SheetModel model, double width = A4Width, double height = A4Height)
    {
        // Each SheetText becomes a Piece whose color is the row color, unless its ink is Stop.
        IEnumerable<Piece> Pieces(IReadOnlyList<SheetText> cell, Color normal)
            => cell.Select(t => new Piece(t.Text, t.Bold, ColorOf(t, normal), t.NoBreak));

        Width = width;
        Height = height;
        Pages = new List<List<Op>>();

        // With A4 and a 48 DIP margin, content is 793.7 − 96 = 697.7 DIP wide. footerY is the
        // lowest y a row may reach, leaving 14pt above the footer line.
        var margin = Pt(36);
        var left = margin;
        var content = width - margin * 2;
        var footerY = height - margin - Pt(14);

        // 란 폭은 model.Shares(백분율)대로 나눈다.
        var n = model.Columns.Count;
        // Columns are placed left to right by running sum. A 34% share gives 697.7 × 0.34 ≈ 237.2
        // DIP. Shares must hold at least as many entries as Columns.
        var colX = new double[n];
        var colW = new double[n];
        {
            double x = left;
            for (int i = 0; i < n; i++)
            {
                colX[i] = x;
                colW[i] = content * model.Shares[i] / 100.0;
                x += colW[i];
            }
        }

        var pad = Pt(4);
        var cellSize = Pt(10);
        var countSize = Pt(9);
        var headSize = Pt(8.5);
        var headH = LineHeight(headSize) + pad * 2;

        // page and y are captured and changed by Text, Header, NewPage and the row loop, so every
        // drawing call depends on their current values.
        var page = new List<Op>();
        var y = margin;

        // top은 글씨 줄의 맨 위 — 기준선은 그 아래 Ascent만큼 내려간다.
        void Text(string s, double x, double top, double size, bool bold, Color c)
            => page.Add(new TextOp(s, x, top + Ascent(size), size, bold, c));

        // 조각 목록을 폭 안에 맞춰 줄로 감는다. 한 조각이 폭보다 길면 글자 단위로 쪼갠다.
        List<List<(string S, bool Bold, Color Color)>> Wrap(IEnumerable<Piece> pieces, double size, double width)
        {
            // Starts with one empty line, so even empty input yields a height of one line. x is
            // the width already used on the current line.
            var lines = new List<List<(string, bool, Color)>> { new() };
            double x = 0;

            void NewLine()
            {
                lines.Add(new List<(string, bool, Color)>());
                x = 0;
            }

            void Put(string s, bool bold, Color color)
            {
                var w = Measure(s, size, bold);
                // Breaks only if the line already holds something and the new piece has visible
                // text. A lone trailing space may therefore overhang the width instead of starting
                // a line.
                if (x > 0 && x + w > width && s.Trim().Length > 0) NewLine();
                // Leading spaces are dropped at the start of a line, so the width is measured
                // again before placing.
                if (x == 0) s = s.TrimStart();
                if (s.Length == 0) return;
                w = Measure(s, size, bold);
                // A piece wider than the whole column is split into text elements, so combining
                // sequences and surrogate pairs stay whole. Each element wraps on its own.
                if (w > width)
                {
                    foreach (var part in StringInfoElements(s))
                    {
                        var pw = Measure(part, size, bold);
                        if (x > 0 && x + pw > width) NewLine();
                        lines[^1].Add((part, bold, color));
                        x += pw;
                    }
                }
                else
                {
                    lines[^1].Add((s, bold, color));
                    x += w;
                }
            }

            foreach (var piece in pieces)
            {
                // The space before the dot becomes a no-break space, so a " · " separator never
                // starts a line. Other text is cut after each space: "a b" becomes "a " and "b".
                var p = piece with { Text = piece.Text.Replace(" · ", "\u00A0· ") };
                if (p.NoBreak) { Put(p.Text, p.Bold, p.Color); continue; }
                var start = 0;
                // The loop runs to Length inclusive, so the final word without a trailing space is
                // still put.
                for (int at = 0; at <= p.Text.Length; at++)
                {
                    if (at < p.Text.Length && p.Text[at] != ' ') continue;
                    // end includes the space itself; at the end of the text it clamps to Length.
                    var end = Math.Min(at + 1, p.Text.Length);
                    if (end > start) Put(p.Text[start..end], p.Bold, p.Color);
                    start = end;
                }
            }
            return lines;
        }

        static IEnumerable<string> StringInfoElements(string s)
        {
            var en = System.Globalization.StringInfo.GetTextElementEnumerator(s);
            while (en.MoveNext()) yield return (string)en.Current;
        }

        // Each line sits one line height below the previous one. Fragments are placed side by side
        // using the same Measure that Wrap used, so the lines keep the widths they were wrapped
        // to.
        void Paragraph(IReadOnlyList<List<(string S, bool Bold, Color Color)>> lines, double x, double top, double size)
        {
            for (int li = 0; li < lines.Count; li++)
            {
                var cx = x;
                foreach (var (s, bold, c) in lines[li])
                {
                    Text(s, cx, top + li * LineHeight(size), size, bold, c);
                    cx += Measure(s, size, bold);
                }
            }
        }

        // 제목(굵은 글씨)과 그 아래 보조 줄(회색).
        var titleSize = Pt(16);
        // The title wraps across the full content width. The subtitles follow it, and then an 8pt
        // gap comes before the header.
        var titleLines = Wrap(new[] { new Piece(model.Title, true, Ink) }, titleSize, content);
        Paragraph(titleLines, left, y, titleSize);
        y += titleLines.Count * LineHeight(titleSize) + Pt(2);
        var subSize = Pt(9);
        foreach (var t in model.Sub)
        {
            var lines = Wrap(new[] { new Piece(t, false, Dim) }, subSize, content);
            Paragraph(lines, left, y, subSize);
            y += lines.Count * LineHeight(subSize);
        }
        y += Pt(8);

        // Draws the column titles at the current y, then the rule under them, and leaves y below
        // that rule.
        void Header()
        {
            for (int i = 0; i < n; i++)
                Text(model.Columns[i], colX[i] + pad, y + pad, headSize, true, Dim);
            y += headH;
            page.Add(new LineOp(left, y, left + content, Rule));
        }
        Header();

        // Closes the current page and restarts at the top margin with a repeated header. The title
        // and subtitles appear only on the first page.
        void NewPage()
        {
            Pages.Add(page);
            page = new List<Op>();
            y = margin;
            Header();
        }

        foreach (var row in model.Rows)
        {
            // Aux rows put cell 0 in the first column and let cell 1 run from column 1 to the
            // right edge. Math.Min(1, n - 1) keeps the index valid when there is only one column.
            if (row.Aux)
            {
                var auxSize = Pt(8.5);
                var gap = Pt(2);
                var modelCells = Wrap(Pieces(row.Cells[0], AuxInk), auxSize, colW[0] - pad * 2);
                var statusCells = Wrap(Pieces(row.Cells.Count > 1 ? row.Cells[1] : Array.Empty<SheetText>(), AuxInk), auxSize, left + content - colX[Math.Min(1, n - 1)] - pad * 2);
                // The height is at least one line even when both cells are empty, plus a 2pt gap
                // above and below.
                var ch = Math.Max(1, Math.Max(modelCells.Count, statusCells.Count)) * LineHeight(auxSize) + gap * 2;
                // The page check comes before any drawing, so the whole row moves to the next
                // page.
                if (y + ch > footerY) NewPage();
                Paragraph(modelCells, colX[0] + pad, y + gap, auxSize);
                Paragraph(statusCells, colX[Math.Min(1, n - 1)] + pad, y + gap, auxSize);
                y += ch;
                page.Add(new LineOp(left, y, left + content, Light));
            }
            else
            {
                var color = row.Gone ? Gone : Ink;
                var wrapped = new List<List<List<(string S, bool Bold, Color Color)>>>();
                for (int i = 0; i < n; i++)
                    wrapped.Add(Wrap(Pieces(i < row.Cells.Count ? row.Cells[i] : Array.Empty<SheetText>(), color), cellSize, colW[i] - pad * 2));
                // The tallest wrapped column sets the row height.
                var innerH = Math.Max(1, wrapped.Max(c => c.Count)) * LineHeight(cellSize) + pad * 2;

                // 구간 띠가 있으면 띠와 줄을 한 페이지에 함께 둔다.
                var rowNeed = innerH + (row.Band != null ? LineHeight(cellSize) + Pt(6) + pad : 0);
                if (y + rowNeed > footerY) NewPage();

                if (row.Band is { } band)
                {
                    var bandH = LineHeight(cellSize) + Pt(6) + pad;
                    page.Add(new RectOp(new Rect(left, y, content, bandH), Band));

                    // 구간 이름(굵게) · 곡 수와 길이 · 멈춤 표시(멈출 때만)를 한 줄에 둔다.
                    var bTop = y + Pt(6);
                    var bx = left + pad;
                    Text(band.Name, bx, bTop, cellSize, true, Ink);
                    bx += Measure(band.Name, cellSize, true) + Pt(8);
                    // The count text is smaller, so its top is shifted by the difference in
                    // ascents to put both baselines at the same y.
                    Text(band.Count, bx, bTop + Ascent(cellSize) - Ascent(countSize), countSize, false, Dim);
                    bx += Measure(band.Count, countSize, false) + Pt(10);
                    if (band.Stop)
                    {
                        var r = Pt(4.2);
                        // The pause icon has a 4.2pt radius, and its center sits 3.4pt above the
                        // band text's baseline.
                        page.Add(new PauseOp(new Point(bx + r, bTop + Ascent(cellSize) - Pt(3.4)), r, Stop));
                        bx += r * 2 + Pt(3);
                        Text("여기서 멈춤", bx, bTop, cellSize, true, Stop);
                    }

                    y += bandH;
                    page.Add(new LineOp(left, y, left + content, Rule));
                }

                var lineTop = y + pad;
                for (int i = 0; i < n; i++) Paragraph(wrapped[i], colX[i] + pad, lineTop, cellSize);
                y += innerH;

                page.Add(new LineOp(left, y, left + content, Light));
            }
        }
        // The last page is always added, even when it holds only the title and header.
        Pages.Add(page);

        // 페이지 아래: 왼쪽에 문서 이름, 오른쪽에 "페이지 / 총 페이지".
        var metaFontSize2 = Pt(8);
        // Footers are added here, after pagination, so each mark can say "p / total". The baseline
        // sits 4pt below the bottom margin, and the page mark is right-aligned by subtracting its
        // measured width.
        for (int p = 0; p < Pages.Count; p++)
        {
            var baseline = height - margin + Pt(4) + Ascent(metaFontSize2);
            Pages[p].Add(new TextOp(model.Footer, left, baseline, metaFontSize2, false, Gone));
            var mark = $"{p + 1} / {Pages.Count}";
            Pages[p].Add(new TextOp(mark, left + content - Measure(mark, metaFontSize2, false), baseline, metaFontSize2, false, Gone));
        }
    }

    /// <summary>A4 세로로 찍는 FixedDocument — 미리보기와 인쇄용.</summary>
    public FixedDocument ToFixedDocument()
    {
        // Each op list becomes a PageView inside a FixedPage, which is attached to a PageContent
        // through IAddChild.
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = new Size(Width, Height);
        foreach (var page in Pages)
        {
            var fp = new FixedPage { Width = Width, Height = Height, Background = Brushes.White };
            fp.Children.Add(new PageView(page) { Width = Width, Height = Height });
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }
        return doc;
    }

    /// <summary>
    /// Measure and PageView share these typefaces, so the wrap widths match what is drawn on
    /// screen.
    /// </summary>
    static readonly System.Windows.Media.FontFamily Family = new("Malgun Gothic");
    static readonly System.Windows.Media.Typeface Regular = new(Family, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
    static readonly System.Windows.Media.Typeface Bold = new(Family, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold, System.Windows.FontStretches.Normal);

    /// <summary>
    /// The static set flag registers the global PdfSharp resolver once. Bold requests map to the
    /// "malgunbd" face and others to "malgun". GetFont reads the matching .ttf from the system
    /// fonts folder, falling back to the regular file when the bold one is absent.
    /// </summary>
    sealed class PdfFonts : PdfSharp.Fonts.IFontResolver
    {
        static bool set;
        public static void Ensure()
        {
            if (set) return;
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PdfFonts();
            set = true;
        }
        public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(bold ? "malgunbd" : "malgun");
        public byte[] GetFont(string faceName)
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var path = Path.Combine(dir, faceName + ".ttf");
            if (!File.Exists(path) && faceName == "malgunbd") path = Path.Combine(dir, "malgun.ttf");
            return File.ReadAllBytes(path);
        }
    }

    /// <summary>한 페이지의 그리기 원소를 화면에 그린다.</summary>
    public sealed class PageView : FrameworkElement
    {
        List<Op> ops;
        /// <summary>
        /// Holds the op list by reference and draws it on every render.
        /// </summary>
        public PageView(List<Op> ops) => this.ops = ops;
        protected sealed override void OnRender(DrawingContext dc)
        {
            // Fills the page white first so the ops draw on an opaque page.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            foreach (var op in ops)
            {
                switch (op)
                {
                    case RectOp r:
                        dc.DrawRectangle(new SolidColorBrush(r.Color), null, r.Rect);
                        break;
                    case LineOp l:
                        // A line is a rectangle 1 DIP tall, centered on Y. SavePdf draws it the
                        // same way.
                        dc.DrawRectangle(new SolidColorBrush(l.Color), null, new Rect(l.X1, l.Y - 0.5, l.X2 - l.X1, 1.0));
                        break;
                    case PauseOp p:
                        dc.DrawEllipse(new SolidColorBrush(p.Color), null, p.Center, p.Radius, p.Radius);
                        {
                            // 원 안의 흰 막대 두 개(일시정지 표시).
                            var ebw = p.Radius * 0.26;
                            var ebh = p.Radius * 0.95;
                            dc.DrawRectangle(Brushes.White, null, new Rect(p.Center.X - ebw * 1.6, p.Center.Y - ebh / 2, ebw, ebh));
                            dc.DrawRectangle(Brushes.White, null, new Rect(p.Center.X + ebw * 0.6, p.Center.Y - ebh / 2, ebw, ebh));
                        }
                        break;
                    case TextOp t:
                        {
                            var f = new FormattedText(t.Text, System.Globalization.CultureInfo.CurrentUICulture,
                                System.Windows.FlowDirection.LeftToRight, t.Bold ? Bold : Regular, t.Size,
                                new SolidColorBrush(t.Color), null, TextFormattingMode.Ideal,
                                VisualTreeHelper.GetDpi(this).PixelsPerDip);
                            // FormattedText draws from its top, so subtracting its own Baseline
                            // puts the glyph baseline at the stored TextOp.Baseline.
                            dc.DrawText(f, new Point(t.X, t.Baseline - f.Baseline));
                            break;
                        }
                }
            }
        }
    }

    /// <summary>페이지에 그릴 원소 — 글씨(TextOp, 기준선 좌표), 바탕(RectOp), 가로선(LineOp), 멈춤 표시(PauseOp).</summary>
    public abstract record Op;
    public sealed record TextOp(string Text, double X, double Baseline, double Size, bool Bold, Color Color) : Op;
    public sealed record RectOp(Rect Rect, Color Color) : Op;
    public sealed record LineOp(double X1, double Y, double X2, Color Color) : Op;
    public sealed record PauseOp(Point Center, double Radius, Color Color) : Op;
    /// <summary>
    /// NoBreak defaults to false, so only memo marks and the stop notice stay whole while wrapping.
    /// </summary>
    sealed record Piece(string Text, bool Bold, Color Color, bool NoBreak = false);

    /// <summary>
    /// Only Stop ink overrides the given color; Normal ink takes the row's color.
    /// </summary>
    internal static Color ColorOf(SheetText t, Color normal) => t.Ink == SheetInk.Stop ? Stop : normal;

    /// <summary>PDF로 저장한다. 좌표는 DIP(1/96인치) 단위라 0.75를 곱해 pt(1/72인치)로 옮긴다.</summary>
    public void SavePdf(string path, string title)
    {
        // The font resolver must be registered before the first XFont is created below.
        PdfFonts.Ensure();
        var doc = new PdfSharp.Pdf.PdfDocument();
        try
        {
        doc.Info.Title = title;
        doc.Info.Creator = "CuePlayer";
        // For example, the A4 width 793.7 × 0.75 ≈ 595.3 pt.
        const double k = 0.75; // 1 DIP(1/96") = 0.75 pt(1/72")

        PdfSharp.Drawing.XColor C(Color c) => PdfSharp.Drawing.XColor.FromArgb(c.R, c.G, c.B);
        // The cache is keyed by DIP size and boldness, so each distinct font is built once per
        // save.
        var dipFont = new Dictionary<(double S, bool B), PdfSharp.Drawing.XFont>();
        PdfSharp.Drawing.XFont Font(double size, bool bold) =>
            dipFont.TryGetValue((size, bold), out var f) ? f
            : dipFont[(size, bold)] = new PdfSharp.Drawing.XFont(FontName, size * k, bold ? PdfSharp.Drawing.XFontStyleEx.Bold : PdfSharp.Drawing.XFontStyleEx.Regular);
        foreach (var page in Pages)
        {
            var pdfPage = doc.AddPage();
            pdfPage.Width = PdfSharp.Drawing.XUnit.FromPoint(Width * k);
            pdfPage.Height = PdfSharp.Drawing.XUnit.FromPoint(Height * k);
            using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(pdfPage);
            foreach (var op in page)
            {
                switch (op)
                {
                    case RectOp r:
                        g.DrawRectangle(new PdfSharp.Drawing.XSolidBrush(C(r.Color)), r.Rect.X * k, r.Rect.Y * k, r.Rect.Width * k, r.Rect.Height * k);
                        break;
                    case LineOp l:
                        g.DrawRectangle(new PdfSharp.Drawing.XSolidBrush(C(l.Color)), l.X1 * k, (l.Y - 0.5) * k, (l.X2 - l.X1) * k, 1.0 * k);
                        break;
                    case PauseOp p:
                        {
                            g.DrawEllipse(new PdfSharp.Drawing.XSolidBrush(C(p.Color)), (p.Center.X - p.Radius) * k, (p.Center.Y - p.Radius) * k, p.Radius * 2 * k, p.Radius * 2 * k);
                            var ebw = p.Radius * 0.26;
                            var ebh = p.Radius * 0.95;
                            g.DrawRectangle(PdfSharp.Drawing.XBrushes.White, (p.Center.X - ebw * 1.6) * k, (p.Center.Y - ebh / 2) * k, ebw * k, ebh * k);
                            g.DrawRectangle(PdfSharp.Drawing.XBrushes.White, (p.Center.X + ebw * 0.6) * k, (p.Center.Y - ebh / 2) * k, ebw * k, ebh * k);
                        }
                        break;
                    case TextOp t:
                        // BaseLineLeft makes y the baseline, matching what TextOp stores.
                        g.DrawString(t.Text, Font(t.Size, t.Bold), new PdfSharp.Drawing.XSolidBrush(C(t.Color)), t.X * k, t.Baseline * k, PdfSharp.Drawing.XStringFormats.BaseLineLeft);
                        break;
                }
            }
        }
        // Saving happens inside the try, so the document is disposed whether or not the save
        // throws.
        doc.Save(path);
        }
        finally { doc?.Dispose(); }
    }
}
