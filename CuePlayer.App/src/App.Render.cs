using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>The pieces of the off-screen render (--render) that the capture steps share.</summary>
public partial class App
{
    /// <summary>Runs the work queued on this thread's dispatcher: layout, bindings, posted calls.</summary>
    static void Pump() =>
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);

    /// <summary>Lays the element out at the width (and height, or its own height), paints it on
    /// the window background and writes it as a PNG. <paramref name="onDark"/> runs on the
    /// element before drawing when the dark theme is on.</summary>
    static string Save(FrameworkElement e, double width, double? height = null, string path = "render.png",
        double zoom = 1, Action<Visual>? onDark = null)
    {
        if (Palette.Current == AppTheme.Dark) onDark?.Invoke(e);
        e.Measure(new Size(width, height ?? double.PositiveInfinity));
        var h = height ?? Math.Ceiling(e.DesiredSize.Height);
        e.Arrange(new Rect(0, 0, width, h));
        e.UpdateLayout();
        Pump();
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * zoom), (int)Math.Ceiling(h * zoom),
            96 * zoom, 96 * zoom, PixelFormats.Pbgra32);
        var back = new DrawingVisual();
        using (var dc = back.RenderOpen()) dc.DrawRectangle(Palette.Brush("BaseBrush"), null, new Rect(0, 0, width, h));
        bitmap.Render(back);
        bitmap.Render(e);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(path)) png.Save(file);
        return path;
    }

    /// <summary>The signal monitor window's surface in both themes.</summary>
    static void RenderMonitor(string outDir, List<string> saved)
    {
        foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(theme);
            var w = new MonitorWindow(Engine);
            Core.Audio.MonitorFrame Frame() => Engine.Monitor.Compute(1.0 / 30, Engine.Audio.Mixer.Rate, Engine.Output.IsBroadcastSplit, Engine.Announcer.LobbyRouter);
            Frame();   // the window's first tick: from here on the frames read what the output played
            for (int i = 0; i < 5; i++) { Engine.Tick(); Pump(); }
            var view = (MonitorSurface)w.Content;
            w.Content = null;
            // One frame applied as the window's timer applies it, on the surface laid out at its size.
            view.Measure(new Size(960, 600));
            view.Arrange(new Rect(0, 0, 960, 600));
            view.Apply(Frame(), Engine.Player.Clock.Position, Engine.Player.VoiceoverDb);
            saved.Add(Save(view, 960, 600, Path.Combine(outDir, $"monitor-{(theme == AppTheme.Dark ? "dark" : "light")}.png")));
            w.Close();
        }
    }

    /// <summary>The main window drawn at the common display scales.</summary>
    static void RenderDpi(string outDir, string music, List<string> saved)
    {
        var song = Directory.GetFiles(music, "*.wav").First();
        Ui.SelectedList = Engine.Library.CreatePlaylist("배율", [song]);
        foreach (var zoom in new[] { 1.0, 1.25, 1.5, 2.0 })
        {
            var w = new MainWindow();
            Pump();
            var view = (FrameworkElement)w.Content;
            w.Content = null;
            saved.Add(Save(view, 900, 640, Path.Combine(outDir, $"dpi-{zoom * 100:0}.png"), zoom));
        }
    }

    /// <summary>The sound-effect drawer at full height, every category and each one alone.</summary>
    static void RenderDrawerBig(string outDir, List<string> saved)
    {
        foreach (var category in new string?[] { null }.Concat(Engine.Pads.Library.Select(s => s.Category).Distinct()))
        {
            var w = PadDrawerWindow.ForPreview(category);
            Pump();
            var view = (FrameworkElement)w.Content;
            w.Content = null;
            saved.Add(Save(view, 470, 900, Path.Combine(outDir, $"drawer-{category ?? "all"}.png".Replace('·', '-'))));
            w.Close();
        }
    }

    /// <summary>The drawer's login gate: bundled sounds are free to use, sounds from the cloud
    /// library need a signed-in account.</summary>
    static void DrawerGateNotes(Action<string, bool, string> note)
    {
        var pads = Engine.Pads;
        var bundled = pads.Library.FirstOrDefault(s => s.Remote == null);
        note("서랍: 기본 효과음은 로그인 없이", bundled != null && !pads.IsBlocked(bundled), bundled?.Name ?? "기본 효과음 없음");
        var cloud = pads.Library.FirstOrDefault(s => s.Remote != null);
        note("서랍: 받는 효과음은 로그인해야", cloud == null || pads.Sfx.CanDownload || pads.IsBlocked(cloud),
            cloud?.Name ?? "목록 없음(건너뜀)");
    }

    /// <summary>The text blocks inside a chip, in reading order.</summary>
    static IEnumerable<TextBlock> TextsOf(Border chip)
    {
        var found = new List<TextBlock>();
        void Walk(DependencyObject d)
        {
            if (d is TextBlock t) found.Add(t);
            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) Walk(child);
        }
        Walk(chip);
        return found;
    }
}
