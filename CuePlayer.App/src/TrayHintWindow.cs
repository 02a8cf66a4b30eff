/*
 * Shows a small borderless card near the bottom-right of the work area without taking focus. It
 * fades in, waits four seconds, fades out, then closes. Clicking it opens the main window and
 * closes it at once. A static field holds the one live instance: Show closes the previous toast
 * before creating the next, and each toast clears the field when it closes. Its text sizes go
 * through Fs, so they follow the text-size setting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CuePlayer.App;

/// <summary>백그라운드 진입 안내 토스트 — 창이나 트레이 풍선이 아닌 iOS 알림 느낌의 작은 떠 있는 카드.
/// 조용히 떠 있다가 4초 후 자연스럽게 사라진다/클릭하면 메인창이 뜬다.</summary>
public sealed class TrayHintWindow : Window
{
    private static TrayHintWindow? open;  // 한 번에 하나만 — 새 토스트가 뜨면 이전 것을 닫는다

    public static void Show(string title, string text)
    {
        open?.Close();
        open = new TrayHintWindow(title, text);
        // Runs on every close path (timer, click or replacement), so the field never points at a
        // closed toast.
        open.Closed += delegate { open = null; };
        open.Show();
    }

    private TrayHintWindow(string title, string text)
    {
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None for a transparent window, and both must be set before the
        // window is shown.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;  // 포커스를 뺏지 않는다 — 조용히 떠 있기만 할 뿐
        Topmost = true;
        // The window sizes itself to the card, so ActualWidth and ActualHeight are real by Loaded
        // and can be used for placement.
        SizeToContent = SizeToContent.WidthAndHeight;
        // Starts invisible; the Loaded animation raises it to 1.
        Opacity = 0;

        var stack = new StackPanel { MaxWidth = 300 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("TextBrush"),
            TextWrapping = TextWrapping.Wrap,
        }.Fs(13.5));
        stack.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Palette.Brush("SecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        }.Fs(12.5));

        // The 12px margin leaves transparent room around the card so the drop shadow is not
        // clipped at the window edge.
        var card = new Border
        {
            Background = Palette.Brush("SurfaceBrush"),
            BorderBrush = Palette.Brush("HairlineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 11, 14, 12),
            Margin = new Thickness(12),
            Child = stack,
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.35,
            },
        };
        Content = card;
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        Cursor = Cursors.Hand;
        // A click closes the toast immediately and skips the fade-out.
        MouseLeftButtonUp += delegate { App.ShowMain(); Close(); };

        Loaded += delegate
        {
            var wa = SystemParameters.WorkArea;
            // The card sits 4px inside the work area, which excludes the taskbar. For example, a
            // right edge of 1920 and a width of 324 give Left = 1592.
            Left = wa.Right - ActualWidth - 4;
            Top = wa.Bottom - ActualHeight - 4;
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += delegate
            {
                // Stopping the timer makes it tick only once.
                timer.Stop();
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
                // Close waits for the fade to finish, and closing then clears the static field.
                fade.Completed += delegate { Close(); };
                BeginAnimation(OpacityProperty, fade);
            };
            timer.Start();
        };
    }
}
