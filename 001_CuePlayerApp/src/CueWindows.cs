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

public sealed partial class SettingsWindow : Window
{
    private sealed partial class ib
    {
        internal void bml()
        {
            if (!r.Enabled)
            {
                stateTitle.Text = "꺼져 있어요";
                stateTitle.Foreground = Palette.Brush("SecondaryBrush");
                stateNote.Text = "켜기 전에는 아무것도 받지 않아요";
            }
            else if (r.Problem is string problem)
            {
                stateTitle.Text = "받지 못하고 있어요";
                stateTitle.Foreground = Palette.Brush("OrangeBrush");
                stateNote.Text = problem;
            }
            else
            {
                stateTitle.Text = r.Listening ? "받는 중" : "여는 중…";
                stateTitle.Foreground = Palette.Brush(r.Listening ? "GreenBrush" : "SecondaryBrush");
                stateNote.Text = r.LastCommandAt is DateTime at ? $"마지막 명령 {at:tt h:mm:ss}" : "아직 받은 명령이 없어요";
            }
            // Each log entry becomes one row; only the last row is flagged, which goes by index
            // against Log.Count.
            var rows = r.Log.Select((l, i) => (UIElement)Ui.Row(l.Text, $"{l.Time:HH:mm:ss} · {l.Peer}", null, i == r.Log.Count - 1, true)).ToList();
            foreach (var (row, line) in rows.Zip(r.Log))
            {
                if (line.Ok) continue;
                // Ui.Row returns either a Grid or a StackPanel whose first child is the Grid; the
                // cast assumes one of these two shapes.
                var grid = row as Grid ?? (Grid)((StackPanel)row).Children[0];
                // 거절한 요청은 제목을 주황으로 칠한다.
                if (grid.Children[0] is StackPanel texts && texts.Children[0] is TextBlock title)
                    title.Foreground = Palette.Brush("OrangeBrush");
            }
            // The placeholder row is added only when the log is empty, after the rejected-entry
            // colouring pass.
            if (rows.Count == 0)
                rows.Add(Ui.Row("아직 기록이 없어요", "받은 명령 · 거절한 요청이 시간 · 보낸 곳과 함께 20줄까지 보여요 (토큰은 기록하지 않아요)", null, true, false));
            logBox.Children.Clear();
            logBox.Children.Add(Ui.Card(rows.ToArray()));
        }

        internal void bmn(object? sender, PropertyChangedEventArgs e)
        {
            // Status-only changes redraw just the status and log in place.
            if (e.PropertyName is "Listening" or "Problem" or "Log" or "LastCommandAt")
            {
                bml();
                return;
            }
            // Enabled and PhoneAllowed change the page layout, so the whole page is rebuilt later
            // on the dispatcher, but not while the user is typing, so focus and input are not
            // lost.
            if ((e.PropertyName is "Enabled" or "PhoneAllowed") && !blz.IsTyping())
                blz.Dispatcher.BeginInvoke(new Action(bmo));
        }

        internal void bmo()
        {
            // The rebuild is skipped if the user has moved to another page since it was queued.
            if (blz.current == "remote") blz.Show(blz.current);
        }

        internal void bmp()
        {
            r.PropertyChanged -= watch;
        }
    }

    private sealed class ic
    {
        public List<string>? urls;
        public ib? bmq;

        internal void bmr()
        {
            bmq!.blz.Copy(urls![0]);
        }
    }

    private sealed class ie
    {
        public string? url;
        public ib? bms;

        internal void bmt()
        {
            bms!.blz.Copy(url!);
        }
    }

    private sealed class ih
    {
        public CuePlayer.Core.RemoteControl? r;
        public SettingsWindow? bnd;
        public RemoteRelay? relay;
        public Border? qr;
        public TextBlock? codeText;
        public TextBlock? countdown;
        public TextBlock? linkText;
        public bool linked;
        public StackPanel? pairBox;
        public string? qrFor;
        public Grid? pairRow;
        public PropertyChangedEventHandler? watch;
        public DispatcherTimer? timer;

        internal void bne(bool on)
        {
            r!.PhoneAllowed = on;
            bnd!.ShowAfterToggle();
        }

        internal void bnf(object sender, RoutedEventArgs e)
        {
            relay!.ClearPairCode();
        }

        internal void bng()
        {
            if (relay!.PairCode is not { } pair) return;
            // Ceiling keeps the countdown at 1 until the code really expires; e.g. 61.2 seconds
            // left shows 62 → "1:02".
            var left = (int)Math.Ceiling((pair.Item2 - DateTime.Now).TotalSeconds);
            // At zero or below, the QR is hidden and the code text is replaced.
            qr!.Visibility = left > 0 ? Visibility.Visible : Visibility.Collapsed;
            codeText!.Text = left > 0 ? pair.Item1 : "만료됐어요";
            countdown!.Text = left > 0
                ? $"Cue Remote 앱에서 'QR로 연결'을 누르고 비춰 주세요. 코드를 직접 넣어도 돼요 · {left / 60}:{left % 60:00} 남음"
                : "다시 만들어 주세요";
        }

        internal void bnh()
        {
            string brush;
            if (!linked)
            {
                linkText!.Text = "valritia 계정 연결 필요 (설정 → valritia 계정)";
                brush = "SecondaryBrush";
            }
            else
            {
                var (text, color) = relay!.Link switch
                {
                    RemoteRelay.LinkState.Off => ("꺼짐", "SecondaryBrush"),
                    RemoteRelay.LinkState.NoAccount => ("valritia 계정 연결 필요", "SecondaryBrush"),
                    RemoteRelay.LinkState.Connecting => ("연결 중…", "SecondaryBrush"),
                    RemoteRelay.LinkState.Connected => (relay.LastPhone is string phone ? "연결됨 · 최근 " + phone : "연결됨", "GreenBrush"),
                    _ => ("인터넷 다시 연결 중…", "OrangeBrush"),
                };
                linkText!.Text = text;
                brush = color;
            }
            linkText.Foreground = Palette.Brush(brush);
            // The tooltip shows the link error only while reconnecting.
            linkText.ToolTip = relay!.Link == RemoteRelay.LinkState.Reconnecting ? relay.LinkError : null;

            pairBox!.Children.Clear();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(Ui.Text("휴대폰을 이 계정에 연결", 14, "TextBrush", false, false));
            // With no code the button reads "QR 만들기", otherwise it regenerates the code.
            var make = Ui.Button(relay.PairCode == null ? "QR 만들기" : "새로 만들기", relay.MakePairCode, true, "Outline");
            Grid.SetColumn(make, 1);
            head.Children.Add(make);
            pairBox.Children.Add(head);
            if (relay.PairError is string error)
            {
                var note = Ui.Text(error, 12, "OrangeBrush", false, true);
                note.Margin = new Thickness(0, 6, 0, 0);
                pairBox.Children.Add(note);
            }
            if (relay.PairCode is { } pair)
            {
                // 코드가 바뀌었을 때만 QR을 다시 그린다.
                if (qrFor != pair.Item1)
                {
                    qrFor = pair.Item1;
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    // The QR encodes the full pair link, not just the bare code.
                    bitmap.StreamSource = new MemoryStream(RemoteRelay.QrPng(RemoteRelay.PairLink(pair.Item1), 8));
                    bitmap.EndInit();
                    // Frozen so the bitmap can be shared and kept without further change tracking;
                    // OnLoad reads the stream fully during EndInit.
                    bitmap.Freeze();
                    var image = new Image { Source = bitmap, Width = 132, Height = 132 };
                    // Nearest-neighbour scaling keeps the QR modules sharp when the image is
                    // stretched to 132 units.
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
                    qr!.Child = image;
                }
                // pairRow is a single prebuilt element added again after the Clear above, so it
                // has only one parent at a time.
                pairBox.Children.Add(pairRow);
                bng();
            }
        }

        internal void bni(object? sender, EventArgs e)
        {
            bng();
        }

        internal void bnj(object? sender, PropertyChangedEventArgs e)
        {
            // Watcher count changes are ignored, so they do not trigger a full redraw.
            if (e.PropertyName != "Watchers") bnh();
        }

        internal void bnk()
        {
            relay!.PropertyChanged -= watch;
            timer!.Stop();
        }
    }

    private sealed class ii
    {
        public UpdateService? u;
        public SettingsWindow? bnl;
        public (string Name, string Desc)[]? keys;

        internal void bnm()
        {
            u!.Install(bnl!.engine.IsBusy);
        }

        internal void bnn(bool on)
        {
            u!.AutoCheck = on;
        }

        internal FrameworkElement bno((string Name, string Desc) k, int i)
        {
            return Ui.Row(k.Desc, null, Ui.Text(k.Name, 13, "SecondaryBrush", false, false), i == keys!.Length - 1, false);
        }
    }

    private sealed class ij
    {
        public StackPanel? card;
        public PropertyChangedEventHandler? watch;
        public ii? bnp;

        internal void bnq()
        {
            card!.Children.Clear();
            // Precedence is download progress, then checking, then available version, then whether
            // any check has run.
            string title = bnp!.u!.Progress >= 0 ? "받는 중…"
                : bnp.u.Checking ? "확인하는 중…"
                : bnp.u.Available is string version ? "새 버전 " + version + "이 나왔어요"
                : bnp.u.CheckedAt == null ? "업데이트 확인" : "최신 버전이에요";
            string? note = bnp.u.Error;
            if (note == null)
            {
                // The install hint appears only when an update is ready and not already
                // downloading; an error message takes priority over both notes.
                if (bnp.u.Available != null && bnp.u.Progress < 0)
                    note = "재생과 방송을 멈춘 다음 누르세요. 끝나면 앱이 다시 켜져요";
                else if (bnp.u.CheckedAt is DateTime at)
                    note = "마지막 확인 " + (at.Date == DateTime.Today ? at.ToString("tt h:mm") : at.ToString("M월 d일 tt h:mm"));
            }
            FrameworkElement action;
            if (bnp.u.Progress >= 0)
                action = new ProgressBar { Width = 90, Height = 6, Maximum = 1, Value = bnp.u.Progress };
            else if (bnp.u.Available == null)
                action = Ui.Button("확인", bnp.u.Check, !bnp.u.Checking, "Outline");
            else
                action = Ui.Button("지금 업데이트", () => bnp.u.Install(bnp.bnl!.engine.IsBusy), true, "Outline");
            card.Children.Add(Ui.Row(title, note, action, false, true));
            if (bnp.u.Available != null && bnp.u.Notes.Length != 0)
            {
                var notes = new StackPanel { Margin = new Thickness(0, -4, 0, 10) };
                foreach (var line in bnp.u.Notes)
                    notes.Children.Add(Ui.Text("· " + line, 12, "SecondaryBrush", false, true));
                card.Children.Add(notes);
                card.Children.Add(new Border { Height = 1, Background = Palette.Brush("StrokeBrush"), Margin = new Thickness(0, 0, -16, 0) });
            }
            card.Children.Add(Ui.Row("자동으로 확인", "켜 두면 새 버전이 나왔을 때 여기와 메인 창에 알려 줘요. 설치는 누를 때만",
                Ui.Switch(bnp.u.AutoCheck, on => bnp.u.AutoCheck = on, true), true, false));
        }

        internal void bnr(object? sender, PropertyChangedEventArgs e)
        {
            // AutoCheck changes are skipped because the switch that set it already shows the new
            // state.
            if (e.PropertyName != "AutoCheck") bnq();
        }

        internal void bns()
        {
            bnp!.u!.PropertyChanged -= watch;
        }
    }
}

/// <summary>
/// 이미 실행 중일 때 새 실행은 새 창을 띄우는 대신 기존 창으로 넘긴다.
/// 명명 뮤텍스로 "이미 있음"을 알고, 열 파일은 텍스트 파일 하나를 원자적으로 떨군 뒤 이벤트로 깨운다.
/// </summary>
public static class SingleInstance
{
    private static Mutex? mutex;
    private static EventWaitHandle? wake;
    private static string inbox = "";

    /// <summary>true면 내가 첫 실행이고, false면 방금 기존 창에 넘겼다.</summary>
    public static bool Claim(string name, IReadOnlyList<string> files)
    {
        inbox = Path.Combine(Path.GetTempPath(), name + ".open");
        // The mutex is created already owned; first is true only for the first process in this
        // session ("Local\\"), and that process keeps the mutex in a static field so it stays held
        // for its lifetime.
        mutex = new Mutex(true, "Local\\" + name + ".mutex", out bool first);
        // Both processes open the same named auto-reset event, so each Set wakes the waiting
        // thread exactly once even if several later launches arrive together.
        wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + name + ".wake");
        if (!first)
        {
            // Files are written before the event is set, so the running copy finds them when it
            // wakes and calls TakeInbox.
            if (files.Count > 0) Post(files);
            wake.Set();
            return false;
        }
        // Stale requests are cleared only by the first process, before its wake thread starts, so
        // nothing left from a crashed run is picked up.
        DropStale();
        var w = wake;
        new Thread(() =>
        {
            while (true)
            {
                // The wait thread never exits; being a background thread it does not keep the
                // process alive when the app closes.
                w.WaitOne();
                // App.Woken is marshalled onto the UI thread; if no Application exists yet the
                // wake is dropped.
                Application.Current?.Dispatcher.BeginInvoke((Action)App.Woken);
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
            // The name starts with 19-digit zero-padded UTC ticks, so ordinal sorting of names
            // equals time order; the GUID suffix keeps two launches in the same tick from
            // colliding.
            var safe = Path.Combine(dir, DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            File.WriteAllLines(safe + ".tmp", files);
            // The reader only lists *.txt, so it never sees a half-written .tmp file.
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
            // Example: at 12:00:30 UTC every request stamped before 11:59:30 is deleted, as is any
            // file whose name does not start with a number, including leftover .tmp files.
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
            // Ordinal ordering over the tick prefix gives oldest-first; a culture-aware comparer
            // could reorder digits differently.
            foreach (var f in Directory.GetFiles(inbox, "*.txt").OrderBy(s => s, StringComparer.Ordinal))
            {
                try
                {
                    // Blank lines are skipped; a file that fails to read or delete is left for the
                    // next call and does not stop the others.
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
            // Empty arguments and anything starting with '-' are treated as switches, not paths.
            if (a.Length == 0 || a.StartsWith('-')) continue;
            try
            {
                // Relative paths are resolved against this process's working directory here,
                // because the running copy that receives them may have a different one.
                var p = Path.GetFullPath(a);
                // Folders are accepted without checking their contents; files must pass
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
            // Height goes through TextSize.Grow so the box scales with the chosen text size.
            TextSize.Fs(box, 15); Ui.Large(box); box.Height = TextSize.Grow(38);
            // 붙여넣기까지 막아야 "973"이 "9a73"이 되지 않는다.
            if (f.Numeric)
            {
                // Numeric fields take at most three digits, and typed text is filtered to ASCII
                // digits only.
                box.MaxLength = 3;
                box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
                DataObject.AddPastingHandler(box, (_, e) =>
                {
                    if (e.DataObject.GetData(typeof(string)) is string s && !s.All(char.IsAsciiDigit))
                        e.CancelCommand();
                });
            }
            // The place field starts from the last saved place and falls back to "본부석" when none
            // is saved or it is empty.
            if (f.Key == "place") box.Text = settings.Get<string>("templatePlace") is { Length: > 0 } place ? place : "본부석";
            // Values are seeded before the first Refresh, so the preview reflects prefilled text.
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

    /// <summary>
    /// Build returns null while required blanks are missing; both buttons stay disabled then.
    /// </summary>
    private string? Text => template.Build(values);

    private void Refresh()
    {
        var text = Text;
        preview.Text = text ?? "빈칸을 채우면 문장이 여기 보여요";
        preview.Foreground = Palette.Brush(text == null ? "TertiaryBrush" : "TextBrush");
        insert.IsEnabled = text != null;
        if (now != null) now.IsEnabled = text != null;
    }

    private void Done(bool broadcast)
    {
        var text = Text;
        // This guard covers Enter via IsDefault even when the button would be disabled.
        if (text == null) return;
        // 본부석은 자리가 정해져 있어 거의 바뀌지 않으므로 기본값을 기억해 둔다.
        if (values.TryGetValue("place", out var p) && p.Trim().Length > 0) settings.Set("templatePlace", p.Trim());
        Result = text;
        BroadcastNow = broadcast;
        // Setting DialogResult is valid only for ShowDialog, so a modeless window closes itself
        // instead.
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
        var c = Crisp(pixelsPerDip);
        System.Windows.Media.TextOptions.SetTextFormattingMode(d,
            c ? System.Windows.Media.TextFormattingMode.Display : System.Windows.Media.TextFormattingMode.Ideal);
        System.Windows.Media.TextOptions.SetTextRenderingMode(d,
            c ? System.Windows.Media.TextRenderingMode.ClearType : System.Windows.Media.TextRenderingMode.Grayscale);
        // If the font resource is missing, only the formatting and rendering modes change.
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
        // Class handlers cover every window, context menu and tooltip, including ones created
        // later, so no individual element needs to opt in.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { ApplyHere((System.Windows.Media.Visual)s); TextSize.Inherit((Window)s); }));
        EventManager.RegisterClassHandler(typeof(Window), Window.DpiChangedEvent,
            new DpiChangedEventHandler((s, e) => Apply((DependencyObject)s, e.NewDpi.PixelsPerDip)));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((s, _) => ApplyHere((System.Windows.Media.Visual)s)));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) => ApplyHere((System.Windows.Media.Visual)s)));
    }

    /// <summary>
    /// The DPI is read from the visual itself, so a popup on another monitor uses that monitor's
    /// scale.
    /// </summary>
    private static void ApplyHere(System.Windows.Media.Visual v) => Apply(v, VisualTreeHelper.GetDpi(v).PixelsPerDip);
}

/// <summary>글씨 크기가 매개변수로 준 값 이상인지.</summary>
public sealed class FontAtLeast : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is double v && double.TryParse(parameter as string, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var min) && v >= min;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
