/*
 * Keeps the player to one running instance and supplies small pieces of its window layer: an
 * instance handoff, a fill-in-the-blanks announcement dialog, DPI-dependent text rendering and a
 * font-size converter. A second launch detects the named mutex held by the first, writes its file
 * list into a temp inbox folder, and signals a named event. The first instance's background thread
 * wakes and dispatches App.Woken onto the UI thread. TakeInbox returns queued paths oldest first
 * and deletes them. TextQuality.Hook installs class-wide handlers so every window, context menu
 * and tooltip gets rendering settings that match its monitor's scale.
 */
using CuePlayer.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CuePlayer.App;

/// <summary>
/// 이미 실행 중일 때 새 실행은 새 창을 띄우는 대신 기존 창으로 넘긴다.
/// 명명 뮤텍스로 "이미 있음"을 알고, 열 파일은 텍스트 파일 하나를 원자적으로 떨군 뒤 이벤트로 깨운다.
/// </summary>
public static class SingleInstance
{
    /// <summary>
    /// Kept in a static field for the process lifetime; while the first instance owns it, later
    /// launches get first == false.
    /// </summary>
    private static Mutex? mutex;
    private static EventWaitHandle? wake;
    private static string inbox = "";

    /// <summary>true면 내가 첫 실행이고, false면 방금 기존 창에 넘겼다.</summary>
    public static bool Claim(string name, IReadOnlyList<string> files)
    {
        // Despite the .open suffix this is a folder, which Post creates as a directory.
        inbox = Path.Combine(Path.GetTempPath(), name + ".open");
        // With initiallyOwned true, the creator takes ownership, and first reports whether this
        // call created the mutex; the Local\ prefix scopes the name to the current session.
        mutex = new Mutex(true, "Local\\" + name + ".mutex", out bool first);
        wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + name + ".wake");
        if (!first)
        {
            if (files.Count > 0) Post(files);
            // Set even with no files, so a bare relaunch still wakes the running instance.
            wake.Set();
            return false;
        }
        // Only the first instance clears leftovers, and it does so before its waiter starts.
        DropStale();
        var w = wake;
        new Thread(() =>
        {
            while (true)
            {
                // AutoReset means each wait consumes one signal, and several Sets before the
                // thread resumes collapse into one wake; TakeInbox drains every file at once, so
                // nothing is lost.
                w.WaitOne();
                Application.Current?.Dispatcher.BeginInvoke(App.Woken);
            }
        }) { IsBackground = true, Name = "SingleInstanceWake" }.Start();
        return true;
    }

    private static void Post(IReadOnlyList<string> files)
    {
        try
        {
            Directory.CreateDirectory(inbox);
            var dir = inbox;
            // The name begins with 19-digit UTC ticks so ordinal sorting matches time order, and
            // the GUID keeps simultaneous posts apart.
            var safe = Path.Combine(dir, DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            File.WriteAllLines(safe + ".tmp", files);
            File.Move(safe + ".tmp", safe + ".txt"); // 확장자까지 원자적으로 — 읽는 쪽은 .txt만 본다
        }
        catch (Exception) { }
    }

    private static void DropStale()
    {
        // 앱이 죽어 가져가지 못한 일감이 나중에 되살아나지 않게 1분이 지나면 버린다.
        try
        {
            if (!Directory.Exists(inbox)) return;
            // Example: a file stamped 90 seconds ago has ticks below cut and is deleted. A file
            // whose part before the first '-' isn't a number is deleted too.
            var cut = DateTime.UtcNow.AddMinutes(-1).Ticks;
            foreach (var f in Directory.GetFiles(inbox))
                if (!long.TryParse(Path.GetFileName(f).Split('-')[0], out long t) || t < cut)
                    try { File.Delete(f); } catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>떨어진 열기 요청을 모두 가져온다(오래된 것부터 — 파일 이름이 시각이다).</summary>
    public static List<string> TakeInbox()
    {
        var got = new List<string>();
        try
        {
            if (!Directory.Exists(inbox)) return got;
            // Ordinal order over the fixed-width tick prefix yields oldest first. A file whose
            // read throws is skipped and left for a later call.
            foreach (var f in Directory.GetFiles(inbox, "*.txt").OrderBy(s => s, StringComparer.Ordinal))
            {
                try
                {
                    // Blank lines are dropped so they never become empty paths.
                    got.AddRange(File.ReadAllLines(f).Where(l => l.Length > 0));
                    File.Delete(f);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return got;
    }

    /// <summary>명령줄에서 실행할 만한(실제로 있는 오디오 파일·폴더) 것만.</summary>
    public static List<string> FilesIn(IEnumerable<string> args)
    {
        var got = new List<string>();
        foreach (var a in args)
        {
            // Empty arguments and anything starting with '-' are treated as switches and skipped.
            if (a.Length == 0 || a.StartsWith('-')) continue;
            try
            {
                // Relative paths resolve against the current directory; an argument that
                // GetFullPath rejects falls into the catch and is ignored.
                var p = Path.GetFullPath(a);
                // Directories are accepted without an audio check; files must pass
                // Formats.IsAudio.
                if ((File.Exists(p) && Formats.IsAudio(p)) || Directory.Exists(p)) got.Add(p);
            }
            catch (Exception) { }
        }
        return got;
    }
}

/// <summary>
/// 자주 하는 방송 문장 틀의 빈칸을 채우는 입력창.
/// 입력칸에 문장을 넣어주므로 다듬어 보내면 된다.
/// </summary>
public sealed class TemplateDialog : Window
{
    private readonly AnnounceTemplate template;
    private readonly SettingsStore settings;
    /// <summary>
    /// Maps each field key to its current text; template.Build reads this, and a null result means
    /// the sentence isn't ready.
    /// </summary>
    private readonly Dictionary<string, string> values = new();
    private readonly TextBlock preview = TextSize.Fs(new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 350 }, 13.5);
    private readonly Button insert;
    private readonly Button? now;

    /// <summary>닫힐 때 채워진 문장이 여기 남는다.</summary>
    public string? Result { get; private set; }

    /// <summary>"바로 방송"을 눌러 닫힌 것이면 true.</summary>
    public bool BroadcastNow { get; private set; }

    public TemplateDialog(AnnounceTemplate template, bool allowBroadcast, SettingsStore settings)
    {
        this.template = template;
        this.settings = settings;
        Title = template.Name;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Palette.Brush("BaseBrush");
        Foreground = Palette.Brush("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);

        var stack = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        TextBox? first = null;
        foreach (var f in template.Fields)
        {
            var box = Ui.Field("", f.Placeholder, 240);
            TextSize.Fs(box, 15); Ui.Large(box); box.Height = TextSize.Grow(38);
            // 붙여넣기까지 막아야 "973"이 "9a73"이 되지 않는다.
            if (f.Numeric)
            {
                // Numeric fields hold up to three ASCII digits: typed text is filtered here, and
                // the pasting handler cancels any paste that contains a non-digit.
                box.MaxLength = 3;
                box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
                DataObject.AddPastingHandler(box, (_, e) =>
                {
                    if (e.DataObject.GetData(typeof(string)) is string s && !s.All(char.IsAsciiDigit))
                        e.CancelCommand();
                });
            }
            // The place field starts from the last saved non-empty place, or the default text when
            // none is saved.
            if (f.Key == "place") box.Text = settings.Get<string>("templatePlace") is { Length: > 0 } place ? place : "본부석";
            // Seeded before the handler is attached so the first Refresh sees prefilled values.
            values[f.Key] = box.Text;
            var key = f.Key;
            box.TextChanged += (_, _) => { values[key] = box.Text; Refresh(); };
            var label = Ui.Text(f.Label + (f.Required ? "" : " (선택)"), 13, "SecondaryBrush");
            label.Width = 100; label.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.Horizontal(10, label, box);
            row.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(row);
            first ??= box;
        }
        stack.Children.Add(new Border
        {
            Background = Palette.Brush("ChipBrush"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10), Margin = new Thickness(0, 4, 0, 12), Child = preview,
        });
        insert = Ui.Button("입력칸에 넣기", () => Done(false), true, "Outline");
        insert.IsDefault = true;
        if (allowBroadcast)
        {
            now = Ui.Button("바로 방송", () => Done(true), true, "Outline");
            now.Background = Palette.Brush("RedBrush");
            ((TextBlock)now.Content).Foreground = System.Windows.Media.Brushes.White;
        }
        stack.Children.Add(now == null ? Ui.Horizontal(8, insert) : Ui.Horizontal(8, insert, now));
        Content = stack;
        // Escape closes without going through Done, so Result stays null and BroadcastNow stays
        // false.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close();
            e.Handled = true;
        };
        Loaded += (_, _) => first?.Focus();
        Refresh();
    }

    /// <summary>창을 띄우기 전에 정한다.</summary>
    public bool Modal { get; init; } = true;

    private string? Text => template.Build(values);

    private void Refresh()
    {
        var text = Text;
        preview.Text = text ?? "빈칸을 채우면 문장이 여기 보여요";
        preview.Foreground = Palette.Brush(text == null ? "TertiaryBrush" : "TextBrush");
        // Both buttons stay disabled while Build returns null; Done still rechecks for null
        // itself.
        insert.IsEnabled = text != null;
        if (now != null) now.IsEnabled = text != null;
    }

    private void Done(bool broadcast)
    {
        var text = Text;
        if (text == null) return;
        // 본부석은 자리가 정해져 있어 거의 바뀌지 않으므로 기본값을 기억해 둔다.
        if (values.TryGetValue("place", out var p) && p.Trim().Length > 0) settings.Set("templatePlace", p.Trim());
        Result = text;
        BroadcastNow = broadcast;
        // DialogResult may only be set on a window shown with ShowDialog, so non-modal use closes
        // directly instead.
        if (Modal) DialogResult = true; else Close();
    }
}

/// <summary>모니터 배율이 바뀌면 새 픽셀 줄에 맞춰 다시 그린다.</summary>
public static class TextQuality
{
    public const double IdealFrom = 1.5;

    public const double LargeFrom = 15;

    public const double IdealLargeFrom = 20;

    /// <summary>낮은 배율(149% 미만)이면 픽셀 격자에 맞춰 또렷하게 그린다.</summary>
    public static bool Crisp(double pixelsPerDip) => pixelsPerDip < 1.49;

    public static void Apply(DependencyObject d, double pixelsPerDip)
    {
        // Example: at 125% scaling pixelsPerDip is 1.25, below 1.49, so it gets Display
        // formatting, ClearType and CrispFont; at 150% it gets Ideal, Grayscale and UiFont.
        var c = Crisp(pixelsPerDip);
        System.Windows.Media.TextOptions.SetTextFormattingMode(d,
            c ? System.Windows.Media.TextFormattingMode.Display : System.Windows.Media.TextFormattingMode.Ideal);
        System.Windows.Media.TextOptions.SetTextRenderingMode(d,
            c ? System.Windows.Media.TextRenderingMode.ClearType : System.Windows.Media.TextRenderingMode.Grayscale);
        // The font changes only if the resource exists and is a FontFamily.
        if (Application.Current?.TryFindResource(c ? "CrispFont" : "UiFont") is System.Windows.Media.FontFamily f)
            System.Windows.Documents.TextElement.SetFontFamily(d, f);
    }

    /// <summary>픽셀 격자에 맞춘 점.</summary>
    public static Point Snap(Point p, double pixelsPerDip) => new(
        Math.Round(p.X * pixelsPerDip) / pixelsPerDip,
        Math.Round(p.Y * pixelsPerDip) / pixelsPerDip);

    /// <summary>
    /// 모든 창·메뉴·툴팁이 여기로 물려, 열릴 때와 창 배율이 바뀔 때 그 화면의 배율에 맞춘다.
    /// </summary>
    public static void Hook()
    {
        // Class handlers fire for every instance of the type app-wide, so no window has to opt in;
        // Loaded uses the scale the visual reports at that moment.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { ApplyHere((System.Windows.Media.Visual)s); TextSize.Inherit((Window)s); }));
        // DpiChanged carries the new scale directly, for example when a window moves to a monitor
        // with different scaling.
        EventManager.RegisterClassHandler(typeof(Window), Window.DpiChangedEvent,
            new DpiChangedEventHandler((s, e) => Apply((DependencyObject)s, e.NewDpi.PixelsPerDip)));
        // Menus and tooltips open in their own popups, so they are adjusted each time they open.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => ApplyHere((System.Windows.Media.Visual)s)));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) => ApplyHere((System.Windows.Media.Visual)s)));
    }

    private static void ApplyHere(System.Windows.Media.Visual v) => Apply(v, VisualTreeHelper.GetDpi(v).PixelsPerDip);
}

/// <summary>글씨 크기가 매개변수로 준 값 이상인지.</summary>
public sealed class FontAtLeast : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// True only when the value is a double and the parameter parses under invariant culture. For
    /// example, 16.0 with "15" gives true, 14.0 gives false, and a missing parameter gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is double v && double.TryParse(parameter as string, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var min) && v >= min;

    /// <summary>
    /// DoNothing leaves the source unchanged if the binding runs back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
