/*
 * Builds a numeric-keypad-shaped sound pad window: a display, bank keys, ten pad buttons supplied
 * by the caller and function keys wired to the engine's pads and player. Keys are repainted
 * whenever the pads or player raise PropertyChanged. While any pad plays or a fade runs, a 33 ms
 * timer keeps repainting them. The native window gets the no-activate extended style, so clicks do
 * not take focus from the window behind. Key presses are handed to the main window's shortcut
 * handler. A hook on system commands records whether the user closed the window, and only then is
 * the pads' Visible flag cleared on close.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;
using InputKey = System.Windows.Input.Key;
using System.Windows.Threading;
using CuePlayer.App.Controls;
using CuePlayer.Core;

namespace CuePlayer.App;

/// 뒤에 있는 창을 가리지 않는 사운드 패드 창.
public sealed class PadWindow : Window
{
    /// <summary>
    /// Width of a key track and of the gap track between keys, in device-independent units.
    /// </summary>
    private const double Key = 78, Gap = 6;
    /// <summary>
    /// Win32 values: the extended-style index, WS_EX_NOACTIVATE, WM_SYSCOMMAND and SC_CLOSE.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WmSysCommand = 0x0112;
    private const long ScClose = 0xF060;
    private readonly CueEngine engine;
    private readonly Grid grid;
    /// <summary>
    /// About 30 repaints per second at render priority; it is started and stopped by the handlers
    /// below.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Every element added through Place, so all of them can be invalidated together.
    /// </summary>
    private readonly List<FrameworkElement> keys = [];
    private readonly Border body, shadow;
    private readonly TextBlock brand, drawerGlyph;
    private readonly CueMark mark;
    private readonly PageDisplay display;
    private readonly FuncKey prevKey, nextKey;
    // 사용자가 닫기(SC_CLOSE)로 닫았을 때만 패드 숨김을 기억함.
    private bool userClosed;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    public PadWindow(Func<int, PadButton> makePad, Func<ContextMenu> pageMenu)
    {
        engine = App.Engine;

        Title = "효과음";
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        ResizeMode = ResizeMode.CanMinimize;
        // 보였을 때 포커스를 빼앗지 않도록.
        ShowActivated = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        grid = new Grid();
        // Tracks alternate key and gap, giving 4 key columns and 5 key rows. The window is
        // 4*78+3*6 = 330 wide and 5*78+4*6 = 414 tall before caption and padding.
        for (var i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(i % 2 == 0 ? Key : Gap) });
        for (var i = 0; i < 9; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(i % 2 == 0 ? Key : Gap) });

        display = new PageDisplay(pageMenu);
        // These are raw grid indices, unlike Place: column span 3 covers key column 0, its gap and
        // key column 1.
        Grid.SetRow(display, 0); Grid.SetColumn(display, 0); Grid.SetColumnSpan(display, 3);
        grid.Children.Add(display);

        // 뱅크 넘기기.
        prevKey = new FuncKey("/", "앞 뱅크", "/ · 앞 뱅크 (숫자 패드 /)", engine.Pads.PreviousPage);
        nextKey = new FuncKey("*", "다음 뱅크", "* · 다음 뱅크 (숫자 패드 *)", engine.Pads.NextPage);
        // Logical positions: key row 0, key columns 2 and 3.
        Place(prevKey, 0, 2); Place(nextKey, 0, 3);

        // Top-to-bottom order of a numeric keypad; r+1 below leaves row 0 for the display and bank
        // keys.
        int[][] rows = [[7, 8, 9], [4, 5, 6], [1, 2, 3]];
        for (var r = 0; r < 3; r++) for (var c = 0; c < 3; c++) Place(makePad(rows[r][c]), r + 1, c);

        var player = engine.Player;
        var accent = MonitorColors.Rgb(0xFF9F0A);
        Place(new FuncKey("−", "페이드", "− · 페이드아웃 (F)", player.FadeOut, () => player.IsFadingOut, accent), 1, 3);
        // 스스로 상태를 가진 키.
        Place(new FuncKey("+", "보이스오버", "+ · 보이스오버 / 원래대로 (D)", player.ToggleBackground, () => player.VoiceoverActive, accent), 2, 3);
        // Spans logical rows 3 and 4, like the Enter key on a keypad.
        Place(new FuncKey("Enter", "재생", "Enter · 고른 곡 재생", () => App.Ui.PlaySelected()), 3, 3, rowSpan: 2);
        // The 0 key spans two columns and pad 10 sits beside it, so makePad is called with 1
        // through 10.
        Place(new FuncKey("0", "효과음 전부 멈춤", "0 · 효과음 전부 멈춤", engine.Pads.StopAll), 4, 0, colSpan: 2);
        Place(makePad(10), 4, 2);

        // Sets the bank keys for the starting page count; later changes arrive through refresh.
        SyncPageKeys();

        brand = new TextBlock { Text = "CuePlayer", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Top }.Fs(10);
        mark = new CueMark { Height = 13, VerticalAlignment = VerticalAlignment.Top };

        // ≡ — 서랍 창을 여닫는 진입점.
        drawerGlyph = Ui.Glyph("\uE8B7", 11, "SecondaryBrush");
        var drawer = new Button { Style = Ui.Style("Plain"), Content = drawerGlyph, Width = 18, Height = 14, Padding = new Thickness(0), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Top, ToolTip = "효과음 서랍: 무료 효과음을 골라 칸에 넣기", Focusable = false };
        drawer.Click += (_, _) => PadDrawerWindow.Toggle();
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        right.Children.Add(drawer); right.Children.Add(mark);
        var caption = new Grid { Height = 26 };
        caption.Children.Add(brand); caption.Children.Add(right);
        var content = new StackPanel();
        content.Children.Add(caption); content.Children.Add(grid);

        body = new Border { CornerRadius = new CornerRadius(18), Padding = new Thickness(12), BorderThickness = new Thickness(1), Child = content };
        shadow = new Border { CornerRadius = body.CornerRadius, IsHitTestVisible = false };
        var halo = new Grid { Margin = new Thickness(10), UseLayoutRounding = true, SnapsToDevicePixels = true };
        halo.Children.Add(shadow); halo.Children.Add(body);
        Content = halo;

        Paint();
        // Stops itself once nothing is playing and no fade is running; refresh restarts it.
        timer.Tick += (_, _) =>
        {
            foreach (var k in keys) k.InvalidateVisual();
            if (engine.Pads.Playing.Count == 0 && !player.IsFadingOut) timer.Stop();
        };
        // An empty property name means all properties changed, so the bank keys are resynced for
        // it as well as for "Pages".
        PropertyChangedEventHandler refresh = (_, e) =>
        {
            foreach (var k in keys) k.InvalidateVisual();
            if (e.PropertyName is "" or "Pages") SyncPageKeys();
            if ((engine.Pads.Playing.Count > 0 || player.IsFadingOut) && !timer.IsEnabled) timer.Start();
        };
        PropertyChangedEventHandler theme = (_, e) => { if (e.PropertyName == "Theme") Paint(); };
        engine.Pads.PropertyChanged += refresh;
        player.PropertyChanged += refresh;
        App.Ui.PropertyChanged += theme;
        // Detaches from engine and app events so the closed window is not kept alive by them.
        Closed += (_, _) =>
        {
            if (userClosed) engine.Pads.Visible = false;
            timer.Stop();
            engine.Pads.PropertyChanged -= refresh;
            player.PropertyChanged -= refresh;
            App.Ui.PropertyChanged -= theme;
        };

        SourceInitialized += (_, _) =>
        {
            Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
            var h = new WindowInteropHelper(this).Handle;
            // The OR keeps the existing extended styles and adds no-activate.
            SetWindowLong(h, GwlExStyle, GetWindowLong(h, GwlExStyle) | WsExNoActivate);
            // Hooks the window procedure so Wnd can see the user closing the window.
            HwndSource.FromHwnd(h)?.AddHook(Wnd);
        };
        // The pad window never activates itself, so a click instead activates its owner when the
        // owner is inactive.
        PreviewMouseLeftButtonDown += (_, _) => { if (Owner is { IsActive: false } o) o.Activate(); };
        // 이 창에서 눌린 키도 본 창의 단축키로 처리.
        PreviewKeyDown += (_, e) =>
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. The event
            // is marked handled only if the main window consumed the key.
            if (System.Windows.Application.Current.MainWindow is MainWindow m && m.HandleKey(e.Key == InputKey.System ? e.SystemKey : e.Key, Keyboard.Modifiers, null)) e.Handled = true;
        };
    }

    private void Place(FrameworkElement element, int row, int col, int rowSpan = 1, int colSpan = 1)
    {
        // Logical positions map to even grid indices, and a span of n keys covers 2n-1 tracks to
        // take in the gaps between them: rowSpan 2 covers 3 grid rows.
        Grid.SetRow(element, row * 2); Grid.SetColumn(element, col * 2);
        Grid.SetRowSpan(element, rowSpan * 2 - 1); Grid.SetColumnSpan(element, colSpan * 2 - 1);
        grid.Children.Add(element);
        keys.Add(element);
    }

    private void Paint()
    {
        var dark = Palette.Current == AppTheme.Dark;
        // Console mode takes the monitor palette background; otherwise the theme's window brush.
        Background = App.Ui.Console
            ? new SolidColorBrush(MonitorColors.For(Palette.Current).Bg)
            : Palette.Brush("WindowBrush");
        body.Background = new LinearGradientBrush(
            MonitorColors.Rgb(dark ? 0x1E232D : 0xF2F3F5),
            MonitorColors.Rgb(dark ? 0x161A22 : 0xE4E6EA), 90);
        body.BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xB4, 0xFF, 0xFF, 0xFF));
        // The shadow border copies the body's shape and fill so the drop shadow has something
        // opaque to cast from; it sits behind the body and takes no hits.
        shadow.Background = body.Background;
        shadow.Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = dark ? 0.55 : 0.18 };
        brand.Foreground = Palette.Brush("TertiaryBrush");
        mark.Foreground = Palette.Brush("TertiaryBrush");
        drawerGlyph.Foreground = Palette.Brush("SecondaryBrush");
        display.Paint();
        foreach (var k in keys) k.InvalidateVisual();
        // Before loading, the title bar is set by the SourceInitialized handler instead.
        if (IsLoaded) Palette.DarkTitleBar(this, dark);
    }

    /// 뱅크가 하나뿐이면 넘기기 키를 끔.
    private void SyncPageKeys()
    {
        // The bank keys work only when there is more than one page.
        prevKey.IsEnabled = nextKey.IsEnabled = engine.Pads.Pages.Count > 1;
    }

    private nint Wnd(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The low four bits of a system command's wParam are masked off before comparing with
        // SC_CLOSE. Handled stays false, so the close goes on normally.
        if (msg == WmSysCommand && (wParam.ToInt64() & 0xFFF0) == ScClose) userClosed = true;
        return IntPtr.Zero;
    }
}
