/*
 * Builds a borderless, always-on-top mini panel from the shared engine's current state. It shows
 * the current or ending track, the next track, transport buttons, up to five favorite broadcasts,
 * an exclusive-output switch and a button that opens the main window. Everything is read once
 * while the panel is built. The panel closes itself when it loses focus and places itself after
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>시스템 트레이 클릭 시 뜨는 작은 패널 — CD 플레이어의 전면 패널.</summary>
public sealed class TrayPanel : Window
{
  readonly CueEngine engine = App.Engine;
  public TrayPanel()
  {
    Title = "CuePlayer 미니"; Width = 280; SizeToContent = SizeToContent.Height;
    WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
    Topmost = true; AllowsTransparency = true; Background = Brushes.Transparent;
    FontFamily = (FontFamily)Application.Current.FindResource("UiFont");

    var player = engine.Player;
    var stack = new StackPanel { Margin = new(14, 12, 14, 12) };

    // The title prefers the track that is ending over the current one, and falls back to a
    // placeholder when neither exists.
    stack.Children.Add(Ui.Text(player.EndingTrack?.Title ?? player.Current?.Title ?? "재생 중인 곡 없음",
      14, "TextBrush", bold: true));
    // The next-track line is empty unless both an upcoming and a current track exist. When
    // playback ends at the current track, the text gains a stop notice and the brush turns orange.
    stack.Children.Add(Ui.Text(player.Upcoming is { } next && player.Current is not null
      ? (player.EndsHere(player.Current) ? "끝나면 멈춤 · 다음  " + next.Title : "다음  " + next.Title)
      : "",
      12, player.EndsHere(player.Current!) ? "OrangeBrush" : "SecondaryBrush"));

    var transport = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 10, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
    transport.Children.Add(IconButton("BackwardIcon", player.Previous, 36));
    // The play or pause icon is picked from IsPlaying when the panel is built.
    transport.Children.Add(IconButton(player.IsPlaying ? "PauseIcon" : "PlayIcon", () => App.Ui.TogglePlay(), 40));
    transport.Children.Add(IconButton("ForwardIcon", player.Next, 36));
    stack.Children.Add(transport);

    // 즐겨찾기 방송 — 적은 개수까지만.
    var announcer = engine.Announcer;
    if (announcer.Favorites.Count > 0)
    {
      stack.Children.Add(Ui.Text("즐겨찾기 방송", 11.5, "SecondaryBrush"));
      foreach (var f in announcer.Favorites.Take(5))
      {
        // The button is enabled or disabled from the announcer's busy state at build time.
        var row = new Button { Style = Ui.Style("Plain"), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new(4), IsEnabled = !announcer.IsBusy };
        row.Content = Ui.Horizontal(6,
          Ui.Glyph("\uE789", 11, "SecondaryBrush"),
          Ui.Text(f.Text, 12.5, "TextBrush"));
        row.Click += (_, _) => announcer.Broadcast(f.Text, f.VoiceID, BroadcastKind.Favorite);
        stack.Children.Add(row);
      }
    }

    stack.Children.Add(new Border { Height = 1, Background = Palette.Brush("StrokeBrush"), Margin = new(0, 8, 0, 6) });
    // The switch writes straight to the engine's output setting. The note below it is chosen from
    // the value the panel opened with.
    var exclusive = Ui.Switch(engine.Output.Exclusive, on => engine.Output.Exclusive = on);
    var exclusiveNote = Ui.Text(engine.Output.Exclusive
      ? "재생하는 동안만 동영상 등 다른 앱 소리를 막아요"
      : "카톡 알림 등이 메인 출력으로 나갈 수 있어요", 11.5, "SecondaryBrush");
    var exclusiveRow = new StackPanel();
    exclusiveRow.Children.Add(Ui.Text("다른 앱 소리 막기", 13, "TextBrush"));
    exclusiveRow.Children.Add(exclusiveNote);
    var dock = new DockPanel();
    DockPanel.SetDock(exclusive, Dock.Right);
    dock.Children.Add(exclusive);
    dock.Children.Add(exclusiveRow);
    stack.Children.Add(dock);

    var openRow = Ui.Button("CuePlayer 열기", () => { Close(); App.ShowMain(); });
    openRow.Margin = new(0, 8, 0, 0);
    openRow.HorizontalAlignment = HorizontalAlignment.Stretch;
    stack.Children.Add(openRow);

    Content = new Border
    {
      Background = Palette.Brush("SurfaceBrush"), BorderBrush = Palette.Brush("StrokeBrush"),
      BorderThickness = new(1), CornerRadius = new(12), Child = stack, Margin = new(8),
      Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 2, Opacity = .3 },
    };

    // This flag stops Deactivated from calling Close again while the window is already closing,
    // for example after the open button has closed it.
    var closing = false;
    Closing += (_, _) => closing = true;
    Deactivated += (_, _) => { if (!closing) Close(); };
    Loaded += (_, _) =>
    {
      // 작업 표시줄 위, 오른쪽 모서리에.
      var wa = SystemParameters.WorkArea;
      // ActualWidth and ActualHeight are only known after layout, so positioning waits for Loaded.
      // For example, a work area with right edge 1920 and a 296-wide panel gives Left = 1616.
      Left = wa.Right - ActualWidth - 8; Top = wa.Bottom - ActualHeight - 8;
    };
  }

  /// <summary>
  /// The geometry argument is a resource key. The shape is scaled uniformly into a 16×14 box inside
  /// a square button of the given size.
  /// </summary>
  internal static Button IconButton(string geometry, Action click, double size = 36)
  {
    var b = new Button { Style = Ui.Style("Plain"), Width = size, Height = size };
    b.Content = new System.Windows.Shapes.Path
    {
      Data = (Geometry)Application.Current.FindResource(geometry),
      Fill = Palette.Brush("TextBrush"), Width = 16, Height = 14, Stretch = Stretch.Uniform,
    };
    b.Click += (_, _) => click();
    return b;
  }
}
