/*
 * Builds a preview window for printable sheets that the user can save as PDF or send to a printer,
 * and serves both the cue sheet and the play log. A SheetSource carries the window and file
 * titles, a status-text formatter and a factory that lays the pages out for a given page width and
 * height. Build calls that factory once at A4 size for the on-screen pages and the PDF, and Print
 * calls it again at the printer's printable size. CueSheetPreview and PlayLogPreview only assemble
 * a SheetSource and hand it to SheetPreview.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;
using Microsoft.Win32;

namespace CuePlayer.App;

/// <summary>인쇄 문서를 만드는 방법 — 본문은 호출하는 쪽, 창 틀은 여기.</summary>
public sealed record SheetSource(
    string WindowTitle, string FileStem, string PdfTitle,
    Func<int, string> Status, Func<double, double, CueSheetPages> Make);

/// <summary>미리보기 — 양식을 검토하고 바로 저장/인쇄할 수 있는 창(큐시트·진행 기록 공용).</summary>
public static class SheetPreview
{
    /// <summary>
    /// Opens a modeless owned window without a taskbar entry, centred on the owner when there is
    /// one and on the screen otherwise.
    /// </summary>
    public static void Show(Window? owner, SheetSource src)
    {
        var window = new Window
        {
            Title = src.WindowTitle,
            Width = 860, Height = 900, MinWidth = 520, MinHeight = 420,
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = Palette.Brush("BaseBrush"),
            Foreground = Palette.Brush("TextBrush"),
            ShowInTaskbar = false,
            FontFamily = (FontFamily)Application.Current.FindResource("UiFont"),
            UseLayoutRounding = true,
        };
        window.Content = Build(src, window);
        // SourceInitialized fires once, so the title bar follows the theme current at opening and
        // not later theme changes.
        window.SourceInitialized += (_, _) => Palette.DarkTitleBar(window, Palette.Current == AppTheme.Dark);
        // Handled in the tunnelling preview event, so Esc closes the window even while a button
        // has focus.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.Close();
                e.Handled = true;
            }
        };
        window.Show();
    }

    /// <summary>
    /// With a null window, the close button does nothing and Ctrl+P is not wired up.
    /// </summary>
    internal static FrameworkElement Build(SheetSource src, Window? window)
    {
        // This is A4 in WPF's 1/96-inch units: 210 mm ÷ 25.4 × 96 ≈ 793.7 and 297 mm ≈ 1122.5.
        var sheet = src.Make(793.7, 1122.5);
        var stack = new StackPanel { Margin = new Thickness(24, 20, 24, 8), HorizontalAlignment = HorizontalAlignment.Center };
        // One ScaleTransform is shared by every page border, so a single change zooms all pages
        // together. As a LayoutTransform it also shrinks the scroll extent.
        var scale = new ScaleTransform(1, 1);
        foreach (var page in sheet.Pages)
            stack.Children.Add(new Border
            {
                Child = new CueSheetPages.PageView(page) { Width = sheet.Width, Height = sheet.Height },
                Background = Brushes.White,
                Margin = new Thickness(0, 0, 0, 18),
                LayoutTransform = scale,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.18 },
            });
        // Horizontal scrolling is disabled so the viewport width drives the fit-to-width zoom
        // below.
        var scroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        scroll.SizeChanged += (_, _) =>
        {
            // Subtracts the stack's 48 units of side margin plus 8 more. A 700-wide viewport gives
            // (700−56)/793.7 ≈ 0.81. Pages are never enlarged past 1.0 or shrunk below 0.3.
            double z = Math.Clamp((scroll.ActualWidth - 56) / sheet.Width, 0.3, 1.0);
            scale.ScaleX = scale.ScaleY = z;
        };

        var status = Ui.Text(src.Status(sheet.Pages.Count), 12.5, "SecondaryBrush");
        // The link stays hidden until a PDF is saved. Its real handler is the Click below, which
        // reads the captured savedPdf.
        var openLink = Ui.Button("열기", () => { }, true, "Plain");
        openLink.Visibility = Visibility.Collapsed;
        string? savedPdf = null;
        openLink.Click += (_, _) =>
        {
            if (savedPdf is null) return;
            // Shell execute opens the file in its associated app, and any failure is silently
            // ignored.
            try { Process.Start(new ProcessStartInfo(savedPdf) { UseShellExecute = true }); } catch { }
        };
        var savePdfBtn = Ui.Button("PDF로 저장…", () =>
        {
            var dlg = new SaveFileDialog
            {
                Title = src.PdfTitle + " PDF로 저장",
                Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true,
                FileName = SafeName(src.FileStem) + ".pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // ShowDialog returns bool?, so both cancel and null leave everything unchanged.
            if (dlg.ShowDialog(window) != true) return;
            try
            {
                sheet.SavePdf(dlg.FileName, src.PdfTitle);
                savedPdf = dlg.FileName;
                status.Text = "PDF로 저장했어요 · " + Path.GetFileName(dlg.FileName);
                openLink.Visibility = Visibility.Visible;
            }
            catch (Exception e)
            {
                // On failure, savedPdf and the link keep whatever an earlier successful save left.
                Log.Write($"{src.PdfTitle} PDF 저장 실패: {e}");
                status.Text = "PDF로 저장하지 못했어요 (파일이 열려 있으면 닫고 다시)";
            }
        }, true, "Outline");
        // Printing goes through src rather than the already-built sheet so the layout is redone
        // for the printer's page.
        var printBtn = Ui.Button("인쇄…", () => Print(src), true, "Outline");
        var closeBtn = Ui.Button("닫기", () => window?.Close(), true, "Outline");
        savePdfBtn.Margin = printBtn.Margin = new Thickness(0, 0, 8, 0);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(savePdfBtn);
        right.Children.Add(printBtn);
        right.Children.Add(closeBtn);
        var leftside = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        leftside.Children.Add(status);
        leftside.Children.Add(openLink);
        // With LastChildFill off, the status group docks left at its natural width instead of
        // stretching.
        var bar = new DockPanel { Margin = new Thickness(18, 10, 18, 12), LastChildFill = false };
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(leftside);

        var root = new DockPanel();
        var bottomBar = new Border
        {
            Child = bar,
            BorderThickness = new Thickness(0, 1, 0, 0),
            BorderBrush = Palette.Brush("HairlineBrush"),
            Background = Palette.Brush("HeaderBrush"),
        };
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        // The bottom bar is added before the scroller so the scroller, as last child, fills the
        // remaining space.
        root.Children.Add(bottomBar);
        root.Children.Add(scroll);
        if (window is not null)
            window.PreviewKeyDown += (_, e) =>
            {
                // An exact modifier match means Ctrl+Shift+P does not print.
                if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    Print(src);
                    e.Handled = true;
                }
            };
        return root;
    }

    private static void Print(SheetSource src)
    {
        var pd = new PrintDialog();
        // Any exception from forcing A4 is ignored, and the driver's default size stays.
        try { pd.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4); }
        catch { }
        if (pd.ShowDialog() != true) return;
        // A reported area of 100 or less, for example 0, falls back to the A4 width of 793.7; the
        // height does the same with 1122.5.
        double w = pd.PrintableAreaWidth > 100 ? pd.PrintableAreaWidth : 793.7;
        double h = pd.PrintableAreaHeight > 100 ? pd.PrintableAreaHeight : 1122.5;
        // The printed page count can differ from the preview's because the layout uses the
        // printer's printable area.
        var doc = src.Make(w, h).ToFixedDocument();
        pd.PrintDocument(doc.DocumentPaginator, src.PdfTitle);
    }

    private static string SafeName(string s)
    {
        // Each character invalid in file names becomes '_', so "A/B" turns into "A_B".
        foreach (char c in Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s;
    }
}

/// <summary>큐시트 미리보기.</summary>
public static class CueSheetPreview
{
    /// <summary>
    /// The sheet is dated with the current time, while Build takes the date from the caller.
    /// </summary>
    public static void Show(Window? owner, string name, IReadOnlyList<Track> tracks, string listID)
        => SheetPreview.Show(owner, Source(name, tracks, listID, DateTime.Now));

    internal static FrameworkElement Build(string name, IReadOnlyList<Track> tracks, string listID,
                                           DateTime date, Window? window)
        => SheetPreview.Build(Source(name, tracks, listID, date), window);

    /// <summary>
    /// The file stem embeds the date as yyyy-MM-dd, and the status shows page and track counts.
    /// </summary>
    private static SheetSource Source(string name, IReadOnlyList<Track> tracks, string listID, DateTime date)
        => new("큐시트 · " + name,
               $"큐시트 - {name} - {date:yyyy-MM-dd}", "큐시트 - " + name,
               pages => $"A4 · {pages}쪽 · {tracks.Count}곡",
               (w, h) => new CueSheetPages(name, tracks, listID, date, w, h));
}

/// <summary>진행 기록 미리보기.</summary>
public static class PlayLogPreview
{
    public static void Show(Window? owner, string name, string list, string day)
        => SheetPreview.Show(owner, Source(name, list, day));

    internal static FrameworkElement Build(string name, string list, string day, Window? window)
        => SheetPreview.Build(Source(name, list, day), window);

    /// <summary>
    /// Entries come from the engine's play log for the given list and day.
    /// </summary>
    internal static SheetSource Source(string name, string list, string day)
        => Source(name, day, App.Engine.PlayLog.Entries(list, day));

    internal static SheetSource Source(string name, string day, List<PlayLogEntry> entries)
    {
        var log = App.Engine.PlayLog;
        // Only entries whose K is "song" are counted for the status line.
        int songs = entries.Count(e => e.K == "song");
        return new("진행 기록 · " + name,
                   "진행 기록 - " + name + " - " + day, "진행 기록 - " + name,
                   pages => $"A4 · {pages}쪽 · 곡 {songs}번 · {PlayLog.DayLabel(day, true)}",
                   (w, h) => new CueSheetPages(CueSheetPages.PlayLogModel(name, day, entries, log), w, h));
    }
}
