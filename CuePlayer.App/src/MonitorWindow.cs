/*
 * A separate window drives a live signal monitor for a CueEngine. While the window is shown and
 * not minimized, a render-priority timer runs at about 30 Hz, asks the engine's monitor for a
 * frame, and hands it to a MonitorSurface on the UI thread. Visibility and window-state changes
 * start or stop the timer and the monitor analysis together. MonitorColors supplies the theme
 * palette and meter zone colours.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CuePlayer.Core;
using CuePlayer.Core.Audio;

namespace CuePlayer.App;

/// <summary>라이브 신호 모니터를 그리는 별도 창. 보이는 동안 렌더 우선순위 타이머로 갱신하고, 숨기거나 최소화하거나 닫으면 멈춘다.</summary>
public sealed class MonitorWindow : Window
{
    private readonly CueEngine engine;
    private readonly MonitorSurface surface;
    /// <summary>
    /// 1000/30 ms is about 33.3 ms, so the timer ticks roughly 30 times a second.
    /// </summary>
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(1000.0 / 30) };
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Clock time in seconds at the previous tick. It is reset on resume so the first step after a
    /// pause does not include the paused time.
    /// </summary>
    private double last;

    public MonitorWindow(CueEngine engine)
    {
        this.engine = engine;
        Title = "모니터";
        Width = 1040; Height = 720; MinWidth = 560; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        surface = new MonitorSurface(engine);
        Content = surface;
        Background = new SolidColorBrush(MonitorColors.For(Palette.Current).Bg);
        timer.Tick += (_, _) => Tick();
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
        // 숨기거나 최소화하면 틱과 모니터 분석을 멈춘다.
        IsVisibleChanged += (_, _) => UpdateRunning();
        StateChanged += (_, _) => UpdateRunning();
        // Closing stops both the timer and the monitor directly, whatever the Running state is.
        Closed += (_, _) => { timer.Stop(); engine.Monitor.Stop(); };
        // Only exactly Ctrl+Shift+M closes the window. Ctrl+Alt+Shift+M does not match, and
        // Handled keeps the key from going further.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.M && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { e.Handled = true; Close(); } };
    }

    private void UpdateRunning()
    {
        var vis = IsVisible && WindowState != WindowState.Minimized;
        // Repeated events with no real transition return here, so Start and Stop run only when the
        // state actually flips.
        if (vis == engine.Monitor.Running) return;
        // The surface is handed an empty frame on stop, with the current position and a null
        // voiceover level.
        if (vis) { engine.Monitor.Start(); last = clock.Elapsed.TotalSeconds; timer.Start(); }
        else { timer.Stop(); engine.Monitor.Stop(); surface.Apply(new MonitorFrame(), engine.Player.Clock.Position, null); }
    }

    private void Tick()
    {
        var now = clock.Elapsed.TotalSeconds;
        // The step is clamped to between about 4.2 ms and 250 ms. A 1 s stall gives 0.25, and two
        // ticks 1 ms apart give 1/240.
        var dt = Math.Clamp(now - last, 1.0 / 240, 0.25);
        // Position and voiceover level are read at request time and captured for the callback, so
        // the frame is applied with these values.
        var pos = engine.Player.Clock.Position;
        var vo = engine.Player.VoiceoverDb;
        var split = engine.Output.IsBroadcastSplit;
        var lobby = engine.Announcer.LobbyRouter;
        last = now;
        // The callback is posted to the dispatcher at Render priority, and the Running check drops
        // frames that arrive after stopping.
        engine.Monitor.Request(dt, split, lobby, f => Dispatcher.BeginInvoke(DispatcherPriority.Render, () => { if (engine.Monitor.Running) surface.Apply(f, pos, vo); }), false);
    }
}

/// <summary>모니터의 팔레트 한 세트. 테마별 값은 <see cref="For"/>가 만들고, 공용 강조색과 테마를 따르는 단색은 정적 멤버로 둔다.</summary>
public sealed record MonitorColors(
    System.Windows.Media.Color Bg, System.Windows.Media.Color Panel, System.Windows.Media.Color Well, System.Windows.Media.Color Grid,
    System.Windows.Media.Color Label, System.Windows.Media.Color Text, System.Windows.Media.Color Stroke,
    System.Windows.Media.Color Bar, System.Windows.Media.Color BarDeep, System.Windows.Media.Color Peak, System.Windows.Media.Color Unplayed)
{
    // 앱 강조 팔레트. ClipRed는 위험 구간(-3 dB 초과)에 쓴다.
    public static readonly Color Purple = Color.FromRgb(103, 71, 238);
    public static readonly Color PurpleLight = Color.FromRgb(154, 134, 247);
    public static readonly Color Hot = Color.FromRgb(255, 158, 51);
    public static readonly Color ClipRed = Color.FromRgb(255, 59, 64);
    /// <summary>
    /// Alpha runs from 0 to 1 and the byte cast truncates, so 0.5 gives 127.
    /// </summary>
    private static Color W(double a) => Color.FromArgb((byte)(a * 255), 255, 255, 255);
    private static Color B(double a) => Color.FromArgb((byte)(a * 255), 0, 0, 0);
    private static Color G(double v) => Color.FromRgb((byte)(v * 255), (byte)(v * 255), (byte)(v * 255));
    private static Color P(double a) => Color.FromArgb((byte)(a * 255), Purple.R, Purple.G, Purple.B);
    /// <summary>
    /// 0x3395AA splits into R 51, G 149, B 170.
    /// </summary>
    public static Color Rgb(int hex) => Color.FromRgb((byte)(hex >> 16 & 0xff), (byte)(hex >> 8 & 0xff), (byte)(hex & 0xff));
    /// <summary>
    /// These read Palette.Current on every access, so they follow a theme change without rebuilding
    /// the palette.
    /// </summary>
    public static Color EqCard => Rgb(Palette.Current == AppTheme.Dark ? 0x182235 : 0xF4F6F9);
    public static Color EqCurve => Rgb(Palette.Current == AppTheme.Dark ? 0x2DD4BF : 0x168777);
    public static Color Green => Rgb(Palette.Current == AppTheme.Dark ? 0x38CE85 : 0x45AD7C);
    /// <summary>
    /// In Zone, -2 dB gets ClipRed, -6 dB gets Yellow, and exactly -12 dB falls through to the peak
    /// colour.
    /// </summary>
    public static Color Yellow => Rgb(Palette.Current == AppTheme.Dark ? 0xEBC64D : 0xCFAD4A);
    // 미터 구간: -3 dB 초과는 ClipRed, -12 dB 초과는 노랑, 나머지는 peak 색.
    public static Color Zone(double db, Color peak) => db > -3 ? ClipRed : db > -12 ? Yellow : peak;

    /// <summary>테마에 맞는 모니터 팔레트를 만든다.</summary>
    public static MonitorColors For(AppTheme t) => t == AppTheme.Dark
        ? new(
            Bg: Rgb(0x0A0F1C), Panel: Rgb(0x111827), Well: Rgb(0x0A0F1C),
            Grid: Rgb(0x1E2A44), Label: Rgb(0x9AA4B8), Text: Colors.White, Stroke: Rgb(0x1E2A44),
            Bar: Rgb(0x48CADD), BarDeep: Rgb(0x3395AA), Peak: Colors.White, Unplayed: Rgb(0x3C475D))
        : new(
            Bg: Rgb(0xF1F3F7), Panel: Colors.White, Well: Rgb(0xF4F6F9),
            Grid: Rgb(0xDEE3EC), Label: Rgb(0x657087), Text: Rgb(0x182238), Stroke: Rgb(0xDEE3EC),
            Bar: Rgb(0x3395AA), BarDeep: Rgb(0x3395AA), Peak: Rgb(0x475569), Unplayed: Rgb(0xC7CCD6));
}
