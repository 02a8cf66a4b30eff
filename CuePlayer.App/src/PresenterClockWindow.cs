using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>The program clock as its own window.
/// Chromeless, always movable; double-click or F11 toggles full screen. A
/// composite face (<see cref="ClockFaceMaker"/>): a tiny <b>status pill</b>, the
/// current item, the big clock, the next item under that — 밝게 inverts it to
/// black on white (the check persists in Settings). Right-click → 밝게,
/// Full Screen, Close.</summary>
public sealed class PresenterClockWindow : Window
{
    private static PresenterClockWindow? open; // the single window
    private readonly DispatcherTimer timer;
    readonly Border pill;      // status chip
    readonly TextBlock status; // the text in the chip
    readonly TextBlock title;  // the item that is on now
    readonly TextBlock time;   // the clock
    readonly TextBlock next;   // what's up next
    readonly TextBlock note;   // the 사회자에게 message ("" = no band)
    readonly Border band;      // its plate: red, flashing three times when it lands
    readonly DispatcherTimer blink;
    int blinks;
    HostMessage message;
    static readonly System.Windows.Media.Color Orange = System.Windows.Media.Color.FromRgb(255, 159, 10);
    static readonly System.Windows.Media.Color Red = System.Windows.Media.Color.FromRgb(255, 69, 58);
    double lastW, lastH;
    readonly System.Windows.Controls.Grid root;   // the five-row clock layout
    readonly System.Windows.Controls.Grid prompt; // the teleprompter layout, next to it
    readonly System.Windows.Controls.Grid host;   // holds both, one visible at a time
    // The script's own small strip — status · title · clock step back so the
    // words own the screen. Built by BuildPrompt; styled by Paint.
    readonly Border pPill;
    readonly TextBlock pStatus, pTitle, pTime;
    readonly TextBlock script, pNextScript, pNext;
    readonly ScrollViewer scroller;
    HostScriptSize scriptSize;

    // The script flow. Its arithmetic and speed live in PrompterState.
    readonly PrompterState state = new(Rate)
    {
        AutoFlow = PresenterClockWindow.AutoFlow,
    };
    readonly Stopwatch flowClock = Stopwatch.StartNew();
    Func<double>? nowOverride;           // previews only
    PrompterFlow flow => state.Flow;
    bool framing;                        // the per-frame handler is hooked
    ClockFace? face;
    bool bright;
    bool autoFlow { get => state.AutoFlow; set => state.AutoFlow = value; }
    double Now() => nowOverride?.Invoke() ?? flowClock.Elapsed.TotalSeconds;

    /// <summary>Open ⇄ close.</summary>
    public static void Toggle()
    {
        // A window that is still referenced but hidden counts as closed, so a fresh one is made.
        if (open is { IsVisible: true }) { open.Close(); return; }
        open = new PresenterClockWindow();
        open.Show();
        open.Activate();
    }

    /// <summary>Open it — or, when it is already open, bring it to the foreground
    /// instead of closing it (<see cref="Toggle"/>).</summary>
    public static void Open()
    {
        if (open is { IsVisible: true } w)
        {
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
            return;
        }
        Toggle();
    }

    /// <summary>Fires when 밝게 is flipped here, so the companion's own 밝게 toggle
    /// can follow.</summary>
    public static event Action? BrightChanged;

    /// <summary>Set it from outside — the companion's 밝게 toggle calls this. Always
    /// writes the stored value; the open window repaints when there is one.</summary>
    public static void SetBright(bool on)
    {
        App.Engine.Settings.Set("hostClockBright", on);
        if (open is null) return;
        open.bright = on;
        open.ApplyTheme();
    }

    /// <summary>Whether the window is open and visible.</summary>
    public static bool IsOpen => open is { IsVisible: true };

    /// <summary>Set it from the companion's A+/A−. Always writes the stored value;
    /// the open window restyles when there is one.</summary>
    public static void SetScriptSize(HostScriptSize s)
    {
        App.Engine.Settings.Set("hostScriptSize", HostScriptSizes.Raw(s));
        if (open is null) return;
        open.scriptSize = s;
        open.Layout(open.lastW, open.lastH);
    }

    /// <summary>Fires when the script's settings are changed here — the companion follows.</summary>
    public static event Action? ScriptSizeChanged;

    /// <summary>How fast the script runs — out of range is clamped.</summary>
    public static int Rate => Math.Clamp(App.Engine.Settings.Get<int>("hostScriptRate", 300), 150, 450);

    /// <summary>Whether the script runs by itself.</summary>
    public static bool AutoFlow => App.Engine.Settings.Get<bool>("hostScriptAuto", true);

    public static void SetRate(int r)
    {
        App.Engine.Settings.Set("hostScriptRate", Math.Clamp(r, 150, 450));
        open?.ApplyPrefs();
        ScriptSizeChanged?.Invoke();
    }

    public static void SetAutoFlow(bool on)
    {
        App.Engine.Settings.Set("hostScriptAuto", on);
        open?.ApplyPrefs();
    }

    /// <summary>The remote's keys: faster or slower steps the rate; togglePause
    /// pauses or resumes the open window's script.</summary>
    public static void PrompterKey(bool? faster = null, bool togglePause = false)
    {
        // Each step is 20. SetRate clamps the result to 150–450.
        if (faster is { } up) SetRate(Rate + (up ? 20 : -20));
        if (togglePause && open is { } w) w.SetFlowPaused(!w.flow.Paused);
    }

    static TextBlock Big(FontWeight weight)
    {
        var t = new TextBlock { FontWeight = weight, TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Center };
        t.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        return t;
    }

    static Viewbox Fit(UIElement child) =>
        new Viewbox { Child = child, StretchDirection = StretchDirection.DownOnly, Stretch = Stretch.Uniform };

    /// <summary>Chromeless yet movable: a press on the face drags the window and a
    /// double-click toggles full screen. One ContextMenu serves the right-click.
    /// A preview builds the face only — no menu, bounds or live handlers.</summary>
    public PresenterClockWindow(bool preview = false)
    {
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        bright = App.Engine.Settings.Get<bool>("hostClockBright", false);
        Title = "사회자 시계"; Width = 760; Height = 430; MinWidth = 320; MinHeight = 200;
        // Layout rounding snaps sizes to whole pixels.
        UseLayoutRounding = true; // stacked text must not shimmer a pixel as it changes

        pill = new Border { CornerRadius = new CornerRadius(999), HorizontalAlignment = HorizontalAlignment.Center };
        pill.Child = status = Big(FontWeights.SemiBold);
        title = Big(FontWeights.SemiBold);
        time = Big(FontWeights.Bold);
        next = Big(FontWeights.Medium);

        // The clock numerals sit on a fixed advance so a changing reading never
        // nudges the layout; tabular figures keep them tidy in any face.
        Typography.SetNumeralAlignment(time, FontNumeralAlignment.Tabular);

        // The host message: black words on a red plate.
        note = Big(FontWeights.Bold);
        band = new Border { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center };

        root = new Grid(); prompt = new Grid(); host = new Grid(); // filled below
        blink = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(250) };
        message = HostMessage.Shared;
        pPill = new Border { CornerRadius = new CornerRadius(999), VerticalAlignment = VerticalAlignment.Center };
        pStatus = Big(FontWeights.SemiBold);
        pTitle = Big(FontWeights.SemiBold); pTime = Big(FontWeights.Bold);
        script = Big(FontWeights.SemiBold); pNextScript = Big(FontWeights.Medium); pNext = Big(FontWeights.Medium);
        scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                                      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        scriptSize = HostScriptSizes.Parse(App.Engine.Settings.Get<string>("hostScriptSize"));

        // The clock layout: status, title, clock, next, message band. The
        // teleprompter layout sits beside it in `host`, one visible at a time.
        for (int i = 0; i < 5; i++)
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
        root.VerticalAlignment = VerticalAlignment.Stretch;
        Viewbox headViewbox = Fit(title), clockViewbox = Fit(time), nextViewbox = Fit(next);
        clockViewbox.VerticalAlignment = VerticalAlignment.Center; // the clock centres
        Grid.SetRow(pill, 0); Grid.SetRow(headViewbox, 1); Grid.SetRow(clockViewbox, 2); Grid.SetRow(nextViewbox, 3);
        root.Children.Add(pill); root.Children.Add(headViewbox);
        root.Children.Add(clockViewbox); root.Children.Add(nextViewbox);
        note.Foreground = Brushes.Black; // reads as a sign on red — even when the look is 밝게
        band.Background = new SolidColorBrush(HostMessageWindow.Band);
        band.Child = Fit(note);
        Grid.SetRow(band, 4); // the message band sits under everything
        root.Children.Add(band);

        BuildPrompt();
        host.Children.Add(root);
        host.Children.Add(prompt);

        blink.Tick += (_, _) =>
        {
            // Opacity alternates between 0.25 and 1 on each tick.
            band.Opacity = band.Opacity < 1 ? 1 : 0.25;
            // Six 250 ms ticks make three flashes in 1.5 s. The band always ends at full opacity.
            if (++blinks >= 6) { blink.Stop(); band.Opacity = 1; }
        };
        Content = host;
        SizeChanged += (_, _) => Layout(ActualWidth, ActualHeight);
        ApplyTheme();
        Refresh();

        if (preview) return; // a preview is drawn, never shown
        ContextMenu = BuildMenu();
        LoadBounds();
        // Any message already shown to the host flashes once when the window opens.
        ShowMessage(flash: true); // this visit's note, flashing
        message.Changed += OnMessage;

        timer.Tick += (_, _) => { Refresh(); };
        IsVisibleChanged += (_, _) => SyncTimer();
        StateChanged += (_, _) => SyncTimer();

        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, !bright);
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2) { ToggleFullScreen(); return; }
            // DragMove is skipped in full screen because the window is maximised there.
            if (!fullScreen && e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch { } // DragMove throws when the button is already up
        };
        PreviewKeyDown += (_, e) =>
        {
            // With an IME active or Alt held, the real key arrives as ImeProcessedKey or
            // SystemKey. Without this, F11 and the shortcuts would be missed.
            var key = e.Key switch { Key.ImeProcessed => e.ImeProcessedKey, Key.System => e.SystemKey, _ => e.Key };
            if (key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
            // A clicker's PageUp / PageDown turns the script page.
            if (key is Key.PageUp or Key.PageDown)
            {
                TurnPage(key == Key.PageUp ? -1 : 1);
                e.Handled = true; return;
            }
            // The `is` pattern binds as key is (Up or Down or P), so the modifier test covers all
            // three. P passes null for the rate and only toggles the pause.
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key is Key.Up or Key.Down or Key.P)
            {
                PrompterKey(key == Key.P ? null : key == Key.Up, key == Key.P);
                e.Handled = true; return;
            }
            if (key == Key.Escape) { if (fullScreen) ToggleFullScreen(); e.Handled = true; return; }
            if (key == Key.T && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { Close(); e.Handled = true; return; }
            if (key == Key.E && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { HostMessageWindow.Open(); e.Handled = true; return; }
            // Everything else goes to the main window's keys.
            if (Application.Current.MainWindow is MainWindow m && m.HandleKey(key, Keyboard.Modifiers)) e.Handled = true;
        };
        Closing += (_, _) => SaveBounds();
        // The static Rendering event and the shared message would keep this window alive if they
        // were left subscribed. open is cleared only if it still points here, so a newer window is
        // not unregistered.
        Closed += (_, _) => { if (framing) CompositionTarget.Rendering -= OnFrame; framing = false; message.Changed -= OnMessage; blink.Stop(); timer.Stop(); if (open == this) open = null; };
    }

    /// <summary>Another surface has changed the note; repaint it on this window's
    /// dispatcher, flashing.</summary>
    private void OnMessage() => Dispatcher.BeginInvoke(() => ShowMessage(flash: true));

    /// <summary>The teleprompter layout: status · title · clock in a compact bar,
    /// the script page below it, then the next script and the next item. The page
    /// is scrolled by the flow; the wheel and the clicker nudge it.</summary>
    void BuildPrompt()
    {
        prompt.Visibility = Visibility.Collapsed;
        for (int i = 0; i < 5; i++) prompt.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        prompt.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);

        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pPill.Child = pStatus;
        pTitle.HorizontalAlignment = HorizontalAlignment.Left;
        pTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        pTitle.VerticalAlignment = pTime.VerticalAlignment = VerticalAlignment.Center;
        Typography.SetNumeralAlignment(pTime, FontNumeralAlignment.Tabular);
        Grid.SetColumn(pTitle, 1); Grid.SetColumn(pTime, 2);
        bar.Children.Add(pPill); bar.Children.Add(pTitle); bar.Children.Add(pTime);

        // The page: one block of wrapped lines, scrolled by the flow.
        // Left-aligned — a ragged right margin is the point of spoken text.
        script.TextWrapping = TextWrapping.Wrap;
        script.HorizontalAlignment = HorizontalAlignment.Stretch;
        script.TextAlignment = TextAlignment.Left;
        scroller.Content = script;
        // Only a change in extent or viewport size resets the flow's geometry, because plain
        // scrolling changes neither. The fade is redrawn on every scroll, since the ends it marks
        // move as the offset moves.
        scroller.ScrollChanged += (_, e) => { if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0) { flow.SetGeometry(scroller.ExtentHeight, scroller.ViewportHeight, Now()); SyncFlow(); } FadeMore(); };
        // One wheel notch reports a Delta of 120, so each notch moves the page about one line (1.4
        // × the font size). Wheel-up has a positive Delta, which becomes a negative nudge, so the
        // page moves back.
        scroller.PreviewMouseWheel += (_, e) => { if (Prompting) { flow.Nudge(-e.Delta / 120.0 * script.FontSize * 1.4, Now()); SyncFlow(); e.Handled = true; } };

        foreach (var strip in new[] { pNextScript, pNext }) { strip.HorizontalAlignment = HorizontalAlignment.Left; strip.TextTrimming = TextTrimming.CharacterEllipsis; }
        Grid.SetRow(bar, 0); Grid.SetRow(scroller, 1); Grid.SetRow(pNextScript, 2); Grid.SetRow(pNext, 3);
        prompt.Children.Add(bar); prompt.Children.Add(scroller); prompt.Children.Add(pNextScript); prompt.Children.Add(pNext);
    }

    /// <summary>Whether the script page is what's showing.</summary>
    private bool Prompting => face?.Script is { Length: > 0 };

    /// <summary>Word-wrap the script to the page's width by hand: each line is split
    /// at spaces and broken where the measured text would overflow. A hard
    /// <c>\n</c> in the script stays a hard break.</summary>
    private void RewrapScript()
    {
        var s = face?.Script ?? "";
        // This width matches the 90% row limit, less a 4 px margin. For example, at lastW = 1000
        // the lines wrap at 896 px. Before the first Layout, lastW is 0, so the script is shown
        // unwrapped.
        double width = lastW * 0.9 - 4d;
        if (s.Length == 0 || width <= 0) { script.Text = s; return; }
        var typeface = new Typeface(script.FontFamily, script.FontStyle, script.FontWeight, script.FontStretch);
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double Measure(string t) => new FormattedText(t, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, script.FontSize, Brushes.Black, ppd).WidthIncludingTrailingWhitespace;
        var outLines = new List<string>();
        foreach (var line in s.Split('\n'))
        {
            var cur = "";
            // Runs of spaces collapse to a single space. Leading and trailing spaces are dropped.
            foreach (var w in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var t = cur.Length == 0 ? w : cur + " " + w;
                // A first word always goes onto the line, even when it is wider than the page on
                // its own, so a long word is never dropped or looped on.
                if (cur.Length > 0 && Measure(t) > width) { outLines.Add(cur); cur = w; }
                else cur = t;
            }
            // Even an empty line (a blank line in the script) is added, so blank lines survive the
            // wrap.
            outLines.Add(cur);
        }
        script.Text = string.Join("\n", outLines);
    }

    /// <summary>A clicker's key: turn the page by 85% of the viewport, back (step -1)
    /// or on (step +1). Only while the script page is showing.</summary>
    private void TurnPage(int step)
    {
        if (!Prompting) return;
        flow.Nudge(step * flow.Viewport * 0.85, Now());
        SyncFlow();
    }

    /// <summary>Pause or resume the script's flow — from the remote and the menu.</summary>
    private void SetFlowPaused(bool on) { flow.SetPaused(on, Now()); SyncFlow(); ShowFlowStatus(); }

    /// <summary>The script page's status pill adds 멘트 멈춤 while the flow is paused.</summary>
    void ShowFlowStatus()
    {
        if (face is not { } f) return;
        bool pausedNow = flow.Paused && f.Flowing && autoFlow;
        pStatus.Text = pausedNow ? (f.Status.Length > 0 ? f.Status + " · 멘트 멈춤" : "멘트 멈춤") : f.Status;
        pPill.Visibility = pStatus.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Take the stored rate and auto-flow setting into the running flow.</summary>
    void ApplyPrefs()
    {
        autoFlow = AutoFlow;
        int want = Rate;
        if (flow.Rate != want) flow.SetRate(want, Now());
        SyncFlow();
    }

    /// <summary>Run the flow only while the face is flowing with a script and
    /// auto-flow is on; hook the per-frame scroll only while it is needed, the
    /// window is drawn, and no preview clock is set.</summary>
    private void SyncFlow()
    {
        flow.SetRunning((face?.Flowing ?? false) && Prompting && autoFlow, Now());
        // The frame handler is hooked only when the flow needs frames and the window is drawn. A
        // preview clock is a fixed time, so per-frame redraws would never move anything.
        bool frame = state.Framing(Now()) && IsVisible && WindowState != WindowState.Minimized && nowOverride == null;
        // This compares against the hooked flag, so Rendering is never subscribed twice. Each add
        // is matched by exactly one remove.
        if (frame != framing)
        {
            framing = frame;
            if (frame) CompositionTarget.Rendering += OnFrame; else CompositionTarget.Rendering -= OnFrame;
        }
        ScrollToFlow();
    }

    /// <summary>One frame tick: place the scroll, and stop framing once the flow
    /// no longer needs it.</summary>
    private void OnFrame(object? sender, EventArgs e)
    {
        ScrollToFlow();
        // SyncFlow sees Framing false and unhooks this handler. It stays hooked while the flow
        // still needs frames.
        if (!state.Framing(Now())) SyncFlow(); // unhooks the frame handler
    }

    /// <summary>Move the page to the flow's offset, skipping sub-pixel changes.</summary>
    private void ScrollToFlow()
    {
        if (!Prompting) return;
        double o = flow.Offset(Now());
        // Differences of 0.2 px or less are ignored. Otherwise every frame would re-issue the same
        // scroll and raise ScrollChanged for no visible change.
        if (Math.Abs(scroller.VerticalOffset - o) > 0.2) scroller.ScrollToVerticalOffset(o);
    }

    /// <summary>The page's own edges: a fade at each end while there is more of the
    /// script beyond it. At the ends, or with the whole page in view, the script
    /// runs clean to the margin.</summary>
    private void FadeMore()
    {
        // The name is read against the code here. "above" is true while there is still script
        // beyond the bottom of the view, and it fades the bottom stop (offset 1). "below" fades
        // the top stop.
        bool above = scroller.ScrollableHeight - scroller.VerticalOffset > 4;
        bool below = scroller.VerticalOffset > 0.5;
        if (!above && !below) { scroller.OpacityMask = null; return; }
        double h = Math.Max(scroller.ActualHeight, 1);
        // The fade is as tall as about 1.6 lines, but never more than 30% of the page, and it is
        // given as a fraction of the height. For example, a 30 px font in a 400 px page gives
        // min(48, 120) / 400 = 0.12.
        double run = Math.Min(script.FontSize * 1.6, h * 0.3) / h;
        // Alpha 38 of 255 leaves the faded edge at about 15% opacity instead of hiding it fully.
        var clear = Color.FromArgb(38, 0, 0, 0);
        scroller.OpacityMask = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(below ? clear : Colors.Black, 0),
            new GradientStop(Colors.Black, run),
            new GradientStop(Colors.Black, 1 - run),
            new GradientStop(above ? clear : Colors.Black, 1),
        }, new Point(0, 0), new Point(0, 1));
    }

    /// <summary>The script page when there is a script, the clock layout otherwise;
    /// the 사회자에게 band moves to whichever is showing.</summary>
    void ShowMode()
    {
        bool prompting = Prompting;
        root.Visibility = prompting ? Visibility.Collapsed : Visibility.Visible;
        prompt.Visibility = prompting ? Visibility.Visible : Visibility.Collapsed;
        var y = prompting ? prompt : root;
        // The band is moved only when its parent changes. Adding it to a second Grid while it
        // still has a parent would throw.
        if (!ReferenceEquals(band.Parent, y))
        {
            (band.Parent as Grid)?.Children.Remove(band);
            Grid.SetRow(band, 4);
            y.Children.Add(band);
        }
    }

    /// <summary>Show the shared host message in the band, re-laying out when the
    /// window has a size, and flash it when asked.</summary>
    void ShowMessage(bool flash)
    {
        bool has = message.Text.Length > 0;
        note.Text = message.Text;
        band.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // Before the first SizeChanged, lastW is 0, so no layout is made from zero sizes.
        if (lastW > 0) Layout(lastW, lastH);
        if (!has || !flash) return;
        blinks = 0;
        band.Opacity = 0.25;
        blink.Start();
    }

    void Layout(double w, double h)
    {
        lastW = w; lastH = h;
        // 32 px is set aside for the title bar outside full screen. The height never falls below
        // 100, so no size can collapse to zero.
        h = Math.Max(h - (fullScreen ? 0 : 32), 100);
        status.FontSize = Math.Max(Math.Min(h * 0.05, w * 0.035), 11);
        title.FontSize = Math.Max(Math.Min(h * 0.10, w * 0.065), 12);
        // The clock shrinks from 42% to 32% of the height while a message band is shown, to make
        // room for it.
        time.FontSize = Math.Max(Math.Min(h * (message.Text.Length > 0 ? 0.32 : 0.42), w * 0.25), 24);
        note.FontSize = Math.Max(Math.Min(h * 0.085, w * 0.055), 12);
        band.Padding = new Thickness(h * 0.045, h * 0.018, h * 0.045, h * 0.018);
        band.CornerRadius = new CornerRadius(h * 0.03);
        band.Margin = new Thickness(0, h * 0.04, 0, 0); // owns its own air above it
        next.FontSize = Math.Max(Math.Min(h * 0.075, w * 0.05), 11);
        pill.Padding = new Thickness(h * 0.025, h * 0.006, h * 0.025, h * 0.006);
        root.Margin = new Thickness(w * 0.05, h * 0.08, w * 0.05, h * 0.07); // the face's own air
        // Each row may take up to 90% of the window width.
        foreach (var band in root.Children.OfType<Viewbox>()) band.MaxWidth = w * 0.9;
        // The script page's own strip — the clock's proportions one step smaller,
        // so the words below own the screen instead of the readout above them.
        pStatus.FontSize = Math.Max(Math.Min(h * 0.04, w * 0.03), 11);
        pPill.Padding = new Thickness(h * 0.02, h * 0.005, h * 0.02, h * 0.005);
        pPill.Margin = new Thickness(0, 0, h * 0.025, 0);
        pTitle.FontSize = Math.Max(Math.Min(h * 0.06, w * 0.04), 12);
        // The strip's clock keeps a floor of 20 pt, so it stays readable above the script.
        pTime.FontSize = Math.Max(Math.Min(h * 0.11, w * 0.08), 20);
        pTime.Margin = new Thickness(h * 0.02, 0, 0, 0);
        // Width counts for 70% of the size scale, so a narrow window sets the limit before a tall
        // one does. The floor is 14 pt.
        script.FontSize = Math.Max(Math.Min(h * HostScriptSizes.Scale(scriptSize), w * HostScriptSizes.Scale(scriptSize) * 0.7), 14);
        script.LineHeight = script.FontSize * 1.38;
        // A little air above the first line and below the last.
        script.Padding = new Thickness(0, h * 0.01, 0, script.FontSize * 0.6);
        // The page is rewrapped after the font size is set, because the wrap measures at that
        // size.
        RewrapScript();
        pNextScript.FontSize = pNext.FontSize = Math.Max(Math.Min(h * 0.045, w * 0.032), 11);
        pNextScript.Margin = new Thickness(0, h * 0.02, 0, 0);
        pNext.Margin = new Thickness(0, h * 0.01, 0, 0);
        prompt.Margin = new Thickness(w * 0.05, h * 0.06, w * 0.05, h * 0.04);
        // On the script page the band sits closer (2% instead of 4%). This runs after the earlier
        // margin so it overrides it.
        if (ReferenceEquals(band.Parent, prompt)) band.Margin = new Thickness(0, h * 0.02, 0, 0);
        FadeMore();
    }

    /// <summary>Draw a given face without the live engine: a fixed theme, an optional
    /// <paramref name="note"/> for the band, a script <paramref name="size"/> and,
    /// optionally, a flow position in seconds.</summary>
    internal void Preview(ClockFace f, bool light, double w, double h, HostMessage? note = null, HostScriptSize size = HostScriptSize.Normal, double? flowSeconds = null)
    {
        scriptSize = size;
        // A fixed flow clock, set once the layout is done.
        double injected = 0; nowOverride = () => injected;
        // Without flowSeconds the flow stays off, so the page shows from the top.
        if (flowSeconds is double flow) autoFlow = true; else autoFlow = false;
        if (note != null) { message = note; }
        ShowMessage(flash: false);
        bright = light; ApplyTheme();
        // Setting face to null first means Apply can never return early on an equal face, so the
        // script and flow are always set up.
        face = null; // force the first Apply through the script/flow pass
        Apply(f);
        // The 32 is added back because Layout subtracts it for the title bar.
        Layout(w, h + 32);
        // Lay out once so the scroll has a viewport, then place the flow.
        if (flowSeconds is double s)
        {
            // Measure and Arrange give the scroller a real viewport in a window that is never
            // shown. Only then can the flow offset be set.
            host.Measure(new Size(w, h)); host.Arrange(new Rect(0, 0, w, h)); host.UpdateLayout();
            // The injected time is set only after layout, so the flow state is worked out against
            // the final geometry.
            injected = s; ScrollToFlow(); host.UpdateLayout(); FadeMore();
        }
    }

    /// <summary>Moves the window's content out for embedding elsewhere: the host,
    /// on the window's background.</summary>
    internal FrameworkElement TakeContent() { Content = null; return new Border { Background = Background, Child = host }; }

    /// <summary>A hidden or minimised window has nothing to draw, so the timer runs
    /// only while it is drawn; the flow is asked the same.</summary>
    void SyncTimer()
    {
        bool drawn = IsVisible && WindowState != WindowState.Minimized;
        SyncFlow();
        if (drawn == timer.IsEnabled) return;
        if (drawn) { Refresh(); timer.Start(); } else timer.Stop();
    }

    void Refresh()
    {
        // This picks up settings changed elsewhere, such as by the companion, on the next tick.
        if (flow.Rate != Rate || autoFlow != AutoFlow) ApplyPrefs();
        Apply(ClockFaceMaker.Make(App.Engine.Player, App.Engine.Library, App.Engine.Announcer));
    }

    void Apply(ClockFace f)
    {
        // This is equality, not identity. A face equal to the last one repaints nothing, so the
        // 250 ms tick stays cheap.
        if (f == face) return; // nothing changed, nothing to repaint
        // This is compared before face is overwritten. It needs the old script.
        bool newScript = f.Script != face?.Script;
        face = f;
        // state.Apply reports when a new item needs the page back at the top.
        bool seekTop = state.Apply(f, Now());
        // The clock pill is Hidden, not Collapsed, so it keeps its row height and the clock below
        // does not jump. The script pill collapses instead.
        status.Text = f.Status; pill.Visibility = f.Status.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        title.Text = f.Title; time.Text = f.Time;
        // A single space keeps the next row at one line of height, so the clock does not move when
        // there is no next item.
        next.Text = f.Next.Length > 0 ? f.Next : " "; // keep a line of height
        pStatus.Text = f.Status; pPill.Visibility = f.Status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        pTitle.Text = f.Title; pTime.Text = f.Time;
        pNextScript.Text = f.NextScript.Length > 0 ? "다음 멘트: " + f.NextScript : "";
        pNextScript.Visibility = f.NextScript.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        pNext.Text = f.Next.Length > 0 ? f.Next : " ";
        if (newScript) RewrapScript(); // a new script needs wrapping
        if (seekTop) scroller.ScrollToTop();
        ShowFlowStatus();
        ShowMode();
        Paint();
        // SyncFlow runs last, after ShowMode, so Prompting and the face are both current.
        SyncFlow();
    }

    /// <summary>Restyle from the flag: background first, then the text.</summary>
    void ApplyTheme() { Background = new SolidColorBrush(bright ? Colors.White : Colors.Black); Paint(); if (IsLoaded) Palette.DarkTitleBar(this, !bright); }

    /// <summary>Explicit colours on every face: dark ink for 밝게 (on the white
    /// background), light ink otherwise (on black).</summary>
    void Paint()
    {
        System.Windows.Media.Color Alpha(System.Windows.Media.Color c, double a) => System.Windows.Media.Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);
        var ink = bright ? Colors.Black : Colors.White;
        title.Foreground = new SolidColorBrush(ink);
        next.Foreground = new SolidColorBrush(Alpha(ink, 0.6));
        status.Foreground = new SolidColorBrush(Alpha(ink, bright ? 0.75 : 0.85));
        pill.Background = new SolidColorBrush(Alpha(ink, 0.12));
        script.Foreground = new SolidColorBrush(ink);
        pTitle.Foreground = new SolidColorBrush(Alpha(ink, 0.85));
        pStatus.Foreground = status.Foreground;
        pPill.Background = pill.Background;
        pNextScript.Foreground = new SolidColorBrush(Alpha(ink, 0.55));
        pNext.Foreground = new SolidColorBrush(Alpha(ink, 0.45));
        time.Foreground = pTime.Foreground = (face?.Tone ?? ClockTone.Dim) switch { ClockTone.Warn => new SolidColorBrush(Orange), ClockTone.Alert => new SolidColorBrush(Red), ClockTone.Dim => new SolidColorBrush(Alpha(ink, 0.45)), _ => new SolidColorBrush(ink) };
    }

    // The clock window's context menu.
    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        var light = new MenuItem { Header = "밝게", IsCheckable = true, IsChecked = bright };
        // The check is read again on every open, because SetBright can change bright from outside.
        menu.Opened += (_, _) => light.IsChecked = bright; // set again every visit
        light.Click += (_, _) =>
        {
            bright = light.IsChecked;
            App.Engine.Settings.Set("hostClockBright", bright);
            ApplyTheme();
            BrightChanged?.Invoke(); // the companion's toggle, if it's open, follows
        };
        var note = new MenuItem { Header = "사회자에게 글…", InputGestureText = "Ctrl+Shift+E" };
        note.Click += (_, _) => HostMessageWindow.Open();
        var erase = new MenuItem { Header = "글 지우기" };
        erase.Click += (_, _) => message.Clear();
        menu.Opened += (_, _) => erase.Visibility = message.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        menu.Items.Add(note);
        menu.Items.Add(erase);
        menu.Items.Add(new Separator());
        // The script's size; the companion's A+/A− sets it too.
        var sizeMenu = new MenuItem { Header = "멘트 글자" };
        foreach (var s in HostScriptSizes.All)
        {
            var itemSize = new MenuItem { Header = HostScriptSizes.Label(s), IsCheckable = true };
            itemSize.Click += (_, _) =>
            {
                scriptSize = s;
                App.Engine.Settings.Set("hostScriptSize", HostScriptSizes.Raw(s));
                Layout(lastW, lastH);
                ScriptSizeChanged?.Invoke();
            };
            sizeMenu.Items.Add(itemSize);
        }
        menu.Opened += (_, _) =>
        {
            // The size is read again from Settings on each open, so the checks match a change made
            // by the companion.
            scriptSize = HostScriptSizes.Parse(App.Engine.Settings.Get<string>("hostScriptSize")); // the companion may have moved it
            foreach (var (mi, s) in sizeMenu.Items.OfType<MenuItem>().Zip(HostScriptSizes.All)) mi.IsChecked = s == scriptSize;
        };
        menu.Items.Add(sizeMenu);
        // The script flow: auto-flow, its speed, and pause.
        var auto = new MenuItem { Header = "멘트 자동으로 흐르기", IsCheckable = true };
        auto.Click += (_, _) => { SetAutoFlow(auto.IsChecked); ScriptSizeChanged?.Invoke(); }; // the companion's box follows
        var rateMenu = new MenuItem { Header = "멘트 빠르기" };
        foreach (var preset in PrompterFlow.Presets)
        {
            var item = new MenuItem { Header = PrompterFlow.Label(preset), IsCheckable = true, Tag = preset };
            item.Click += (_, _) => SetRate(preset);
            rateMenu.Items.Add(item);
        }
        var pause = new MenuItem { InputGestureText = "Ctrl+Shift+P" };
        pause.Click += (_, _) => SetFlowPaused(!flow.Paused);
        menu.Opened += (_, _) =>
        {
            auto.IsChecked = autoFlow;
            // Each rate item's Tag holds its preset as an int. The one equal to the running rate
            // is checked.
            foreach (var m in rateMenu.Items.OfType<MenuItem>()) m.IsChecked = (int)m.Tag! == flow.Rate;
            pause.Header = flow.Paused ? "멘트 다시 흐르기" : "멘트 흐름 멈춤";
            // Speed and pause only apply to auto-flow, so they are disabled when it is off.
            rateMenu.IsEnabled = pause.IsEnabled = autoFlow;
        };
        menu.Items.Add(auto);
        menu.Items.Add(rateMenu);
        menu.Items.Add(pause);
        var full = new MenuItem { Header = "전체 화면 켜기 / 끄기", InputGestureText = "F11" };
        full.Click += (_, _) => ToggleFullScreen();
        var close = new MenuItem { Header = "닫기", InputGestureText = "Ctrl+Shift+T" };
        close.Click += (_, _) => Close();
        menu.Items.Add(light); menu.Items.Add(full); menu.Items.Add(new Separator()); menu.Items.Add(close);
        return menu;
    }

    bool fullScreen;
    /// <summary>Cover the screen by dropping the chrome and letting the window
    /// maximize on top; the second call brings back the normal window.</summary>
    void ToggleFullScreen()
    {
        fullScreen = !fullScreen;
        if (fullScreen)
        {
            // The window is set to Normal before the chrome is dropped, then maximised again.
            // Maximising with no border covers the whole screen, taskbar included.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow; ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
        }
        Layout(ActualWidth, ActualHeight);
    }

    /// <summary>Restore the clock window's remembered rectangle, provided enough
    /// of it lies on a monitor that is still there. Negative corners are
    /// normal — a window left on the left or upper monitor comes back there.</summary>
    void LoadBounds()
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var b = App.Engine.Settings.Get<double[]>("hostClockBounds");
        if (b is null || b.Length != 4) return;
        var work = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // The stored size is raised to the minimum, so a too-small saved rectangle still opens
        // usable.
        var want = new Rect(b[0], b[1], Math.Max(b[2], MinWidth), Math.Max(b[3], MinHeight));
        var on = Rect.Intersect(work, want);
        // Enough must be on a live screen to grab and drag — else default placement.
        if (on.IsEmpty || on.Width < 120 || on.Height < 80) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = want.Left; Top = want.Top; Width = want.Width; Height = want.Height;
    }

    /// <summary>Remember the window's rectangle for next time:
    /// the RESTORE bounds while maximised or covering the screen, so the
    /// window reopens where the presenter last saw it.</summary>
    void SaveBounds()
    {
        // While maximised or in full screen, Left and Top describe the covering window, so the
        // restore rectangle is saved instead.
        var b = fullScreen || WindowState != WindowState.Normal ? RestoreBounds : new Rect(Left, Top, Width, Height);
        // A NaN or empty rectangle is not stored. The previously saved bounds are kept.
        if (b.IsEmpty || double.IsNaN(b.Left)) return;
        App.Engine.Settings.Set("hostClockBounds", new[] { b.Left, b.Top, b.Width, b.Height });
    }
}
