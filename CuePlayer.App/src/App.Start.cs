using System.Diagnostics;
using System.Windows.Threading;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>
/// The program's start and the windows it keeps: one engine, its UI state, the remotes, the
/// tray, the main window, and the timer that ticks the engine.
/// </summary>
public partial class App : System.Windows.Application
{
    const string InstanceName = "CuePlayer";

    public static CueEngine Engine { get; private set; } = null!;
    public static UiState Ui { get; private set; } = null!;
    public static RemoteControl Remote { get; private set; } = null!;
    public static RemoteRelay? Relay { get; private set; }
    public static FaderStart? Fader { get; private set; }
    public static UpdateService? Updates { get; private set; }
    public static TrayIcon? Tray { get; private set; }
    /// <summary>Windows is ending the session: windows close instead of hiding to the tray.</summary>
    public static bool IsSessionEnding { get; private set; }

    /// <summary>Drawing windows off screen for --render: nothing opens, nothing is kept.</summary>
    static bool previewOnly;
    static MonitorWindow? monitor;
    static PadWindow? pads;
    static DispatcherTimer? ticker;
    static string[] startArgs = [];

    static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "dev";

    /// <summary>
    /// <c>--render outDir dataDir [only]</c> draws the preview screens and exits; otherwise a
    /// second start hands its files to the first and ends, and the first one runs.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        if (args is ["--render", var outDir, var dataDir, ..])
        {
            foreach (var png in RenderPreview(outDir, dataDir, args.Length > 3 ? args[3] : null)) Console.WriteLine(png);
            return;
        }
        if (!SingleInstance.Claim(InstanceName, SingleInstance.FilesIn(args))) return;
        startArgs = args;
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, x) => { Log.Write("처리 못 한 오류: " + x.Exception); x.Handled = true; };
        SessionEnding += (_, _) => { IsSessionEnding = true; Quit(); };
        TextQuality.Hook();
        HangWatch.Start(a => Dispatcher.BeginInvoke(a));

        Engine = new CueEngine();
        Engine.PlayLog.Enabled = true;
        Ui = new UiState(Engine);
        TextSize.Install(Ui.TextPercent);
        Palette.Apply(Ui.Theme);
        Engine.PlayLog.ShownList = Ui.ShownPlaylistID;
        Engine.Pads.IsLocked = () => Ui.Locked;
        HostMessage.Shared = new HostMessage(Engine.Settings);
        Engine.Announcer.BeginSession();

        Remote = new RemoteControl(Engine, new RemoteHost
        {
            Locked = () => Ui.Locked,
            HasSelection = () => Ui.Selection.Count > 0,
            PlaySelected = Ui.PlaySelected,
            GoPress = () => Ui.GoPress(remote: true),
            GoHold = Ui.GoHoldAction,
            ShownPlaylist = Ui.ShownPlaylistID,
            AppVersion = () => Version,
            Theme = () => Ui.Theme == AppTheme.Dark ? "dark" : "light",
        }, SynchronizationContext.Current, Engine.Settings);
        Remote.Restart();
        Relay = new RemoteRelay(Remote) { DeviceId = () => DevicePing.DeviceId, AppVersion = () => Version };
        Relay.Refresh();
        Fader = new FaderStart(Engine.Settings, Engine.Player, () => Ui.Selection.Count > 0, Ui.PlaySelected);
        Updates = new UpdateService(Version);
        Tray = new TrayIcon();

        // The last show comes back paused where it stopped.
        if (Engine.TryResume(out var list) && list != null) Ui.SelectedList = list;
        var main = new MainWindow();
        main.AttachRemote(Remote);
        main.AttachFader(Fader);
        MainWindow = main;
        main.Show();
        DevCommands.Start(main);
        DevicePing.Start(Version);
        FileAssoc.RegisterIfInstalled();
        Updates.Start();
        Open(SingleInstance.FilesIn(startArgs).Concat(SingleInstance.TakeInbox()).ToList());

        // The engine asks to be ticked while it keeps running; the remotes and fader start ride
        // on the same timer.
        ticker = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(25) };
        ticker.Tick += (_, _) =>
        {
            Engine.Tick();
            Relay?.Tick();
            Fader?.Tick();
        };
        ticker.Start();
    }

    static void Open(IReadOnlyList<string> files)
    {
        if (files.Count == 0) return;
        if (!Ui.OpenFromShell(files))
            System.Windows.MessageBox.Show(Current.MainWindow!, "잠금 중이라 파일을 목록에 넣지 않았어요 (Ctrl+L 로 풀기)", "CuePlayer");
    }

    /// <summary>A second start woke this one: its files come in and the window comes up.</summary>
    public static void Woken()
    {
        ShowMain();
        Open(SingleInstance.TakeInbox());
    }

    public static void ShowMain()
    {
        if (Current?.MainWindow is not { } w) return;
        w.Show();
        if (w.WindowState == System.Windows.WindowState.Minimized) w.WindowState = System.Windows.WindowState.Normal;
        w.Activate();
        if (Ui.PadWindow && Engine.Pads.Visible) ShowPads();
    }

    public static void ShowSettings(string? topic = null)
    {
        if (settings is { IsLoaded: true })
        {
            if (topic != null) settings.Select(topic);
            settings.Activate();
            return;
        }
        settings = new SettingsWindow(topic) { Owner = Current.MainWindow };
        settings.Closed += (_, _) => settings = null;
        settings.Show();
    }

    public static void ToggleAnnounce()
    {
        if (announce is { } open) { open.Close(); return; }
        announce = new AnnounceWindow { Owner = Current.MainWindow };
        announce.Closed += (_, _) => { announce = null; Ui.AnnounceOpen = false; };
        Ui.AnnounceOpen = true;
        announce.Show();
    }

    public static void ToggleMonitor()
    {
        if (monitor is { } open) { open.Close(); return; }
        monitor = new MonitorWindow(Engine) { Owner = Current.MainWindow };
        monitor.Closed += (_, _) => monitor = null;
        monitor.Show();
    }

    /// <summary>The pads in a window of their own, keypad-shaped.</summary>
    public static void ShowPads()
    {
        if (pads is not null || Current?.MainWindow is not MainWindow main) return;
        pads = new PadWindow(i => main.MakePad(i, true), main.BuildPageMenu) { Owner = main };
        pads.Closed += (_, _) => pads = null;
        pads.Show();
    }

    public static void ClosePads() => pads?.Close();

    public static void TogglePads()
    {
        if (pads is not null) ClosePads(); else ShowPads();
    }

    /// <summary>Linking the account starts from the settings' account page.</summary>
    public static void ShowLink(System.Windows.Window owner)
    {
        ShowSettings("account");
        Engine.Account.Link();
    }

    /// <summary>Asks Windows to make CuePlayer the player for music files.</summary>
    public static void AskDefaultApp()
    {
        FileAssoc.RegisterSelf();
        FileAssoc.OpenSettings();
    }

    /// <summary>Closes everything in order and ends the program.</summary>
    public static void Quit()
    {
        ticker?.Stop();
        Engine.Player.PlayLog?.FinishOnQuit();
        Relay?.Dispose();
        Remote?.Dispose();
        Tray?.Dispose();
        Tray = null;
        Engine.Dispose();
        Current.Shutdown();
    }
}
