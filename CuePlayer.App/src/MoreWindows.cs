using System.Windows.Threading;
using CuePlayer.Core;
using Microsoft.Win32;

namespace CuePlayer.App;

/// <summary>A plain tool window in the app's look.</summary>
public class ToolWindow : Window
{
    protected ToolWindow(string title, double width, double height)
    {
        Title = title;
        Width = width; Height = height;
        // A main window that has not loaded yet is not used as owner, since WPF refuses an owner
        // that has never been shown. Without an owner the window centres on the screen instead.
        Owner = Application.Current.MainWindow is { IsLoaded: true } m ? m : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = Palette.Brush("BaseBrush");
        Foreground = Palette.Brush("TextBrush");
        FontFamily = Ui.Font;
        UseLayoutRounding = true;
        // The title bar can only be restyled once the native window exists, which is what
        // SourceInitialized marks.
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
    }
}

/// <summary>The mixing desk's meters, names, mutes and solos (<see cref="MixerMeterSurface"/>
/// over the shared <see cref="MixerLink"/>), ticked while the window is open.</summary>
public sealed class MixerMeterWindow : ToolWindow
{
    public static MixerMeterWindow? Current { get; private set; }
    public MixerMeterSurface Surface { get; }
    readonly DispatcherTimer ticker = new() { Interval = TimeSpan.FromMilliseconds(50) };

    MixerMeterWindow() : base("믹서 미터", 1100, 560)
    {
        Background = new SolidColorBrush(MonitorColors.For(AppTheme.Dark).Bg);
        Surface = new MixerMeterSurface();
        var link = MixerLink.Shared;
        // Top right, beside the headline: the desk to follow.
        Button select = null!;
        // The menu is rebuilt on every click, so it lists the desks found up to that moment. The
        // lambda reads select, which is why the variable is declared before it is assigned.
        select = Ui.Button("Select Mixer", () => SelectMenu(select, link).IsOpen = true);
        select.HorizontalAlignment = HorizontalAlignment.Right;
        select.VerticalAlignment = VerticalAlignment.Top;
        select.Margin = new Thickness(0, 12, 16, 0);
        // Both sit in one grid cell, so the button floats over the top right of the surface.
        Content = new Grid { Children = { Surface, select } };
        // The fixed layer follows the link as it changes (names, mutes, the desk's layout).
        Action changed = () => Surface.Rebuild(force: false);
        ticker.Tick += (_, _) => link.Tick();
        // Retain and Release are paired, one on Loaded and one on Closed. The handler on the
        // shared link must come off on close, or the link would keep this window alive and keep
        // rebuilding its surface.
        Loaded += (_, _) => { link.Changed += changed; link.Retain(MixerLink.Client.Window); ticker.Start(); };
        // Current is cleared on close, so the next Open makes a new window.
        Closed += (_, _) => { ticker.Stop(); link.Changed -= changed; link.Release(MixerLink.Client.Window); Current = null; };
        // The modifiers must be exactly Ctrl+Shift. With Alt also held, the key passes through.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.X && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { e.Handled = true; Close(); } };
    }

    /// <summary>The desks found on the network, an address typed in, or a new search.</summary>
    ContextMenu SelectMenu(Button anchor, MixerLink link)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var m in link.Found)
        {
            var item = new MenuItem { Header = m.Label, IsChecked = m == link.Mixer };
            item.Click += (_, _) => link.Choose(m);
            menu.Items.Add(item);
        }
        if (link.Found.Count > 0) menu.Items.Add(new Separator());
        var typed = new MenuItem { Header = "Enter IP Address…" };
        typed.Click += (_, _) =>
        {
            var text = Prompt.Ask(this, "믹서 주소", "믹서의 IP 주소 (예: 192.168.0.64 또는 192.168.0.64:10023)", link.PreferredHost);
            // A null answer means the prompt was dismissed, and nothing happens. The warning shows
            // only when Connect returns false for the typed text.
            if (text != null && !link.Connect(text))
                MessageBox.Show(this, $"‘{text}’ 는 IP 주소로 읽을 수 없어요", "믹서 미터", MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        menu.Items.Add(typed);
        var again = new MenuItem { Header = "다시 찾기" };
        again.Click += (_, _) => link.Rescan();
        menu.Items.Add(again);
        return menu;
    }

    public static void Open()
    {
        // Only one window exists at a time. A second Open brings the first one forward.
        if (Current != null) { Current.Activate(); return; }
        Current = new MixerMeterWindow();
        Current.Show();
    }

    public static void Toggle()
    {
        if (Current != null) Current.Close(); else Open();
    }
}

/// <summary>The single full-screen video window, if one is open.</summary>
public static class Fullscreen
{
    public static Window? Single { get; internal set; }
}

/// <summary>The playing video's picture over a whole screen; Esc or a double click closes it.</summary>
public sealed class FullScreenWindow : Window
{
    /// <summary>Holds the picture; its DataContext is the feed being shown.</summary>
    public Border VideoHost { get; }
    public Image VideoImage { get; }

    public FullScreenWindow(VideoFeed feed, ImageSource picture, Transform rotation)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        Background = Brushes.Black;
        Title = "CuePlayer 영상";
        // LayoutTransform, unlike RenderTransform, changes the measured size, so Uniform stretch
        // fits a rotated picture in its turned shape.
        VideoImage = new Image { Source = picture, Stretch = Stretch.Uniform, LayoutTransform = rotation };
        VideoHost = new Border { Child = VideoImage, DataContext = feed };
        Content = VideoHost;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Close(); };
        // This is cleared only while it still points at this window, so a window opened after this
        // one stays registered.
        Closed += (_, _) => { if (Fullscreen.Single == this) Fullscreen.Single = null; };
    }

    /// <summary>Opens the picture full screen, or closes it when it is already.</summary>
    public static void Toggle(VideoFeed? feed, ImageSource? picture, Transform rotation)
    {
        // Any open full-screen window is closed, whatever feed or picture is passed. The arguments
        // matter only when opening.
        if (Fullscreen.Single is { } open) { open.Close(); return; }
        if (feed is null || picture is null) return;
        var w = new FullScreenWindow(feed, picture, rotation);
        Fullscreen.Single = w;
        w.Show();
    }
}

/// <summary>The pre-show check (<see cref="Preflight"/>) for one playlist: what would go wrong,
/// with the songs it concerns and what to do.</summary>
public sealed class PreflightWindow : ToolWindow
{
    PreflightWindow(string name, IReadOnlyList<Track> tracks, string? listKey) : base("행사 전 점검 · " + name, 520, 560)
    {
        var engine = App.Engine;
        var stack = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var status = Ui.Text("곡을 살펴보는 중…", 13.5, "SecondaryBrush");
        stack.Children.Add(status);

        Loaded += async (_, _) =>
        {
            // Songs without a measurement are measured first; the check reads what is stored.
            foreach (var t in tracks.Where(t => !t.Missing)) await engine.Analyzer.MeasureAsync(t.Path);
            // Grouping by path, ignoring case, leaves one result per file. A song listed twice, or
            // under differently cased paths, therefore cannot make ToDictionary throw on a
            // duplicate key. Songs with no result are left out.
            var analysis = tracks.Select(t => (t.Path, A: engine.Analyzer.Result(t.Path))).Where(x => x.A != null)
                .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().A!, StringComparer.OrdinalIgnoreCase);
            var issues = Preflight.Issues(tracks, engine.Library.Duration, engine.Player, analysis, engine.Output);
            stack.Children.Clear();
            if (issues.Count == 0)
            {
                stack.Children.Add(Ui.Text("✓ 점검할 것이 없어요 · 틀 준비가 됐어요", 15, "GreenBrush", bold: true));
                return;
            }
            foreach (var issue in issues)
            {
                var card = new List<UIElement>
                {
                    Ui.Text(issue.Title, 14, "OrangeBrush", bold: true, wrap: true),
                    Ui.Text(issue.Advice, 12.5, "SecondaryBrush", wrap: true),
                };
                // At most 12 songs are listed per issue and the rest are counted. For example, 15
                // songs give 12 lines and "외 3곡".
                foreach (var t in issue.Tracks.Take(12)) card.Add(Ui.Text("· " + t.Title, 13));
                if (issue.Tracks.Count > 12) card.Add(Ui.Text($"외 {issue.Tracks.Count - 12}곡", 12, "SecondaryBrush"));
                var c = Ui.Card([.. card]);
                c.Padding = new Thickness(16, 10, 16, 10);
                c.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(c);
            }
        };
    }

    public static void Show(Window owner, string name, IReadOnlyList<Track> tracks, string? listKey)
    {
        var w = new PreflightWindow(name, tracks, listKey) { Owner = owner };
        w.Show();
    }
}

/// <summary>
/// 파일 변환 · CD 가져오기: the queue (<see cref="ConvertQueue"/>) with its rows, the settings,
/// the discs in the drives, and start, stop and clear.
/// </summary>
public sealed class ConvertWindow : ToolWindow
{
    static ConvertWindow? open;
    static ConvertQueue Q => ConvertQueue.Shared;
    readonly StackPanel head = new() { Margin = new Thickness(16, 12, 16, 0) };
    readonly StackPanel discs = new() { Margin = new Thickness(16, 4, 16, 0) };
    readonly TextBlock notice = Ui.Text("", 12.5, "SecondaryBrush", wrap: true);
    readonly Button start, stop, clear;

    ConvertWindow() : base("파일 변환 · CD 가져오기", 640, 620)
    {
        var list = new ListBox
        {
            ItemsSource = Q.Items, AlternationCount = 2, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(ConvertRow)) },
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var add = Ui.Button("파일 넣기…", PickFiles);
        start = Ui.Button("변환 시작", Q.Start);
        stop = Ui.Button("멈추기", Q.Stop);
        clear = Ui.Button("끝난 것 지우기", Q.ClearFinished);
        var bottom = Ui.Horizontal(8, add, clear, stop, start);
        bottom.Margin = new Thickness(16, 8, 16, 14);
        notice.Margin = new Thickness(16, 6, 16, 0);

        var dock = new DockPanel();
        DockPanel.SetDock(head, Dock.Top); DockPanel.SetDock(discs, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom); DockPanel.SetDock(notice, Dock.Bottom);
        dock.Children.Add(head); dock.Children.Add(discs); dock.Children.Add(bottom); dock.Children.Add(notice);
        // The list is added last so it fills the space the docked parts leave. DockPanel does this
        // for its last child by default.
        dock.Children.Add(list);
        Content = dock;
        AllowDrop = true;
        // Only file drops, which arrive as an array of paths, are taken. Anything else is ignored.
        Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] files) Q.Add(files); };

        BuildHead();
        Refresh();
        Q.Changed += Refresh;
        Loaded += (_, _) => Q.WatchDiscs(true);
        Closed += (_, _) => { Q.WatchDiscs(false); Q.Changed -= Refresh; open = null; };
    }

    void BuildHead()
    {
        head.Children.Clear();
        // Choosing a format rebuilds the head, because the quality choices depend on the format.
        var format = Ui.Picker(ConvertFormats.All.Select(f => (f, f.Label())).ToList(), Q.Format, f => { Q.Format = f; BuildHead(); }, 90);
        var quality = Ui.Picker(Q.Format.Qualities().Select(q => (q, Q.Format.QualityLabel(q))).ToList(), Q.Quality, q => Q.Quality = q, 100);
        var rate = Ui.Picker(new List<(int, string)> { (0, "원본 그대로"), (44100, "44.1 kHz"), (48000, "48 kHz") }, Q.Rate, r => Q.Rate = r, 110);
        head.Children.Add(Ui.Card(
            Ui.Row("형식 · 음질", Q.Format.Note(), Ui.Horizontal(6, format, quality)),
            Ui.Row("샘플레이트", null, rate),
            Ui.Row("곡 편집 넣기", "재생 구간 · 페이드를 잘라서 저장", Ui.Switch(Q.PlayRange, on => Q.PlayRange = on)),
            Ui.Row("게인 · EQ 넣기", "곡마다 맞춘 소리를 그대로 구워요", Ui.Switch(Q.BakeTone, on => Q.BakeTone = on)),
            Ui.Row("CD 앨범 플레이리스트", "CD 곡을 다 바꾸면 앨범 이름으로 목록을 만들어요", Ui.Switch(Q.MakePlaylist, on => Q.MakePlaylist = on)),
            Ui.Row("저장 위치", Q.Folder, Ui.Button("바꾸기…", PickFolder), true)));
    }

    void Refresh()
    {
        discs.Children.Clear();
        foreach (var d in Q.Discs)
        {
            var name = Q.Releases.TryGetValue(d.Id, out var r) ? $"{r.Artist} - {r.Album}" : d.Name;
            var looking = Q.Looking.Contains(d.Id) ? " · 곡 이름 찾는 중…" : "";
            discs.Children.Add(Ui.Card(Ui.Row($"CD {d.Drive}: {name}", $"{d.Tracks.Count}곡{looking}",
                Ui.Button("CD 곡 넣기", () => Q.AddDisc(d), !Q.DiscAdded(d)), true, true)));
        }
        // Failed items enable Start just as waiting ones do. Nothing can start while the queue
        // runs.
        start.IsEnabled = !Q.Running && Q.WaitingCount + Q.Items.Count(i => i.State == ConvertQueue.Kind.Failed) > 0;
        stop.IsEnabled = Q.Running;
        clear.IsEnabled = !Q.Running && Q.Items.Any(i => i.State is ConvertQueue.Kind.Done or ConvertQueue.Kind.Failed);
        // The first case that applies wins: files being examined, then slowed conversion, then the
        // queue's own notice, then the hint for an empty queue.
        notice.Text = Q.Adding > 0 ? "파일을 살펴보는 중…"
            : Q.Slowed ? "재생 · 방송 중이라 천천히 바꾸고 있어요"
            : Q.Notice ?? (Q.Items.Count == 0 ? "곡 파일이나 폴더를 끌어다 놓거나 '파일 넣기'를 누르세요. 음악 CD를 넣으면 위에 보여요." : "");
    }

    void PickFiles()
    {
        var dialog = new OpenFileDialog { Multiselect = true, Filter = MainWindow.AudioFilter };
        if (dialog.ShowDialog(this) == true) Q.Add(dialog.FileNames);
    }

    void PickFolder()
    {
        var dialog = new OpenFolderDialog { InitialDirectory = Q.Folder };
        if (dialog.ShowDialog(this) == true) { Q.Folder = dialog.FolderName; BuildHead(); }
    }

    /// <summary>Opens the window, with these files put in the queue.</summary>
    public static void Open(IReadOnlyList<string>? paths)
    {
        // The existing window is reused. Show and Activate bring it to the front either way.
        open ??= new ConvertWindow();
        if (paths is { Count: > 0 }) Q.Add(paths);
        open.Show();
        open.Activate();
    }
}
