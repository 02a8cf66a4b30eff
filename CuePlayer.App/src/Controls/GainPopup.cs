using CuePlayer.Core;

namespace CuePlayer.App.Controls;

/// <summary>
/// 게인 · EQ: a song's level (−12 … +6 dB) and its tone (<see cref="ToneEditor"/>), in a panel
/// beside the window. Other editors (곡 편집, 칸 편집) open in the same side panel.
/// </summary>
public static class GainPopup
{
    /// <summary>What a render-only call built, for the preview renders.</summary>
    internal static FrameworkElement? RenderedContent;
    static Window? side;

    /// <param name="render">Build only, into <see cref="RenderedContent"/>.</param>
    /// <param name="tab">0 EQ, 1 dynamics.</param>
    /// <param name="expand">The band to open hovered, if any (0 none).</param>
    public static void Show(FrameworkElement target, Track t, bool render = false, int tab = 0, int expand = 0)
    {
        var engine = App.Engine;
        var player = engine.Player;
        var editor = new ToneEditor(() => player.Tone(t.Path), tone => player.SetTone(t.Path, tone),
            () => player.ToneTelemetry(t.Path) ?? engine.Previewer.ToneTelemetry(t), tab, expand > 0 ? expand : null);
        var gain = Ui.Text("", 13.5, bold: true);
        var slider = new Slider { Minimum = Player.GainMin, Maximum = Player.GainMax, Value = player.GainDb(t.Path),
            SmallChange = 0.5, LargeChange = 1, TickFrequency = 0.5, IsSnapToTickEnabled = true, Width = 260 };
        void Show() => gain.Text = $"{player.GainDb(t.Path):+0.0;-0.0;0} dB";
        slider.ValueChanged += (_, e) => { player.SetGain(t.Path, e.NewValue); Show(); };
        Show();
        var body = new StackPanel();
        body.Children.Add(Ui.Card(Ui.Row("게인", "이 곡만 크게 · 작게 (−12 ~ +6 dB)", Ui.Horizontal(10, slider, gain), true)));
        editor.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(editor);
        if (render) { RenderedContent = new Border { Child = body, Padding = new Thickness(18), Background = Palette.Brush("BaseBrush") }; return; }
        ShowSide(target, t, "게인 · EQ", body, null, editor.Stop);
    }

    /// <summary>Opens a body in the side panel beside the window of the target; <paramref name="detach"/>
    /// runs when it closes (another side panel replaces it).</summary>
    public static void ShowSide(FrameworkElement target, Track track, string title, FrameworkElement body,
        FrameworkElement? footer, Action detach)
    {
        side?.Close();
        var owner = Window.GetWindow(target) ?? Application.Current.MainWindow;
        var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 18) };
        stack.Children.Add(Ui.Text(track.Title, 15, bold: true));
        body.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(body);
        if (footer != null) stack.Children.Add(footer);
        var w = new Window
        {
            Title = title, Owner = owner, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Background = Palette.Brush("BaseBrush"), Foreground = Palette.Brush("TextBrush"),
            FontFamily = Ui.Font, Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 900 },
        };
        if (owner != null)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = owner.Left + owner.ActualWidth + 8;
            w.Top = owner.Top;
        }
        w.SourceInitialized += (_, _) => Palette.DarkTitleBar(w, Palette.Current == AppTheme.Dark);
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        w.Closed += (_, _) => { detach(); if (side == w) side = null; };
        side = w;
        w.Show();
    }
}
