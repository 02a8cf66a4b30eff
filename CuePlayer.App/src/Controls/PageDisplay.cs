/*
 * Shows the current effect-pad bank as a rounded card: a "current / total" count, the bank name,
 * one dot per bank, an add button and a menu button. The card's text and dots come from
 * App.Engine.Pads, and the caller's menu factory builds the bank menu. The card listens to pads
 * and App.Ui only while it is loaded. Any change to the bank list, the current bank or the lock
 * state runs Sync, which rebuilds the text, the buttons and the dots. A theme change runs Paint,
 * which recolours the card and then calls Sync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

/// <summary>
/// 이펙트 패드 뱅크 표시 — 현재 뱅크 번호·이름, 뱅크 점, 추가 버튼과 뱅크 메뉴.
/// </summary>
public sealed class PageDisplay : Border
{
    readonly EffectPads pads;
    readonly TextBlock label, count;
    readonly StackPanel dots;
    readonly Button add, more;
    readonly TextBlock name;
    readonly Border shade;

    /// <summary>
    /// The menu factory is called again each time a menu opens, from either the more button or a
    /// right-click, so each menu reflects the current state.
    /// </summary>
    public PageDisplay(Func<ContextMenu> menu)
    {
        pads = App.Engine.Pads;
        label = TextSize.Fs(new TextBlock { Text = "뱅크", FontWeight = FontWeights.Medium }, 10);
        count = TextSize.Fs(new TextBlock { FontWeight = FontWeights.SemiBold }, 10);
        dots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        name = TextSize.Fs(new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis }, 16);
        shade = new Border { Height = 6, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };

        CornerRadius = new CornerRadius(5);
        BorderThickness = new Thickness(1);
        ClipToBounds = true;
        // 커서가 칸 어디로 가든 I빔이 되지는 않는다.
        Cursor = Cursors.Arrow;

        add = new Button { Style = Ui.Style("Plain"), Padding = new Thickness(0), ToolTip = "새 뱅크 추가" };
        var addLabel = new StackPanel { Orientation = Orientation.Horizontal };
        addLabel.Children.Add(TextSize.Fs(new TextBlock
        {
            Text = "+ 뱅크 추가",
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("AccentBrush"),
        }, 10));
        add.Content = addLabel;
        // The add button goes through the main window. If the main window is not a MainWindow, the
        // click does nothing.
        add.Click += (_, _) => (Application.Current.MainWindow as MainWindow)?.AddPageAndName();

        more = new Button
        {
            Style = Ui.Style("Plain"),
            Padding = new Thickness(0),
            Width = 18,
            Height = 14,
            Focusable = false,
            Margin = new Thickness(6, 0, 0, 0),
            Content = Ui.Glyph("\uE712", 11, "SecondaryBrush"),
            ToolTip = "뱅크 추가 · 복사 · 이름 바꾸기 · 순서 · 지우기",
        };
        // Opens the freshly built menu just below the more button rather than at the mouse point.
        more.Click += (_, _) => { var m = menu(); m.PlacementTarget = more; m.Placement = PlacementMode.Bottom; m.IsOpen = true; };

        // All three buttons dock right in the order they are added, so more sits at the far right,
        // add to its left and the dots left of that. With LastChildFill off, the dots keep their
        // natural width instead of stretching.
        var head = new DockPanel { LastChildFill = false };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(label);
        count.Margin = new Thickness(4, 0, 0, 0);
        left.Children.Add(count);
        head.Children.Add(left);
        DockPanel.SetDock(more, Dock.Right);
        DockPanel.SetDock(dots, Dock.Right);
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(more);
        head.Children.Add(add);
        head.Children.Add(dots);

        var body = new Grid { Margin = new Thickness(10, 9, 10, 9) };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The name sits in the star row and its grid is bottom-aligned, so it stays pinned to the
        // bottom edge however tall the card grows.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(head);
        var tail = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        tail.Children.Add(name);
        Grid.SetRow(tail, 1);
        body.Children.Add(tail);

        var stack = new Grid();
        // Shade is added first, so the body draws over it. Because it is not hit-testable, clicks
        // on the top strip still reach the card.
        stack.Children.Add(shade);
        stack.Children.Add(body);
        Child = stack;

        ToolTip = "뱅크: 두 번 눌러 이름 바꾸기 · 우클릭 = 뱅크 추가 · 복사 · 순서 · 지우기 · 숫자 패드 / * 로 넘기기";

        MouseLeftButtonDown += (_, e) =>
        {
            // Renaming by double-click is blocked while the UI is locked. The right-click menu has
            // no such check.
            if (e.ClickCount == 2 && !App.Ui.Locked)
            {
                (Application.Current.MainWindow as MainWindow)?.AskPageName();
                e.Handled = true;
            }
        };
        MouseRightButtonUp += (_, e) =>
        {
            var m = menu();
            m.PlacementTarget = this;
            m.Placement = PlacementMode.MousePoint;
            m.IsOpen = true;
            e.Handled = true;
        };

        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared engine and UI
        // objects from holding the card after it leaves the tree. A card loaded again subscribes
        // again and repaints.
        Loaded += (_, _) =>
        {
            pads.PropertyChanged += onPads;
            App.Ui.PropertyChanged += onUi;
            Paint();
            Sync();
        };
        Unloaded += (_, _) =>
        {
            pads.PropertyChanged -= onPads;
            App.Ui.PropertyChanged -= onUi;
        };

        void onPads(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // An empty property name means all properties changed, so it also triggers a full
            // Sync.
            if (e.PropertyName is nameof(pads.Pages) or nameof(pads.PageIndex)
                or nameof(pads.Page) or "") Sync();
        }

        void onUi(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(App.Ui.Theme)) Paint();
            if (e.PropertyName == nameof(App.Ui.Locked)) Sync();
        }

        Paint();
        Sync();
    }

    public void Paint()
    {
        // The background, border and shade alphas are picked per theme. A new brush is built on
        // every call, so a theme switch needs only one Paint.
        var dark = Palette.Current == AppTheme.Dark;
        Background = new SolidColorBrush(MonitorColors.Rgb(dark ? 0x10141B : 0xE6E9EE));
        BorderBrush = new SolidColorBrush(Color.FromArgb((byte)(dark ? 153 : 31), 0, 0, 0));
        // The 90-degree gradient runs from the semi-opaque black top edge to transparent, making a
        // 6-pixel inner shadow under the top border.
        shade.Background = new LinearGradientBrush(
            Color.FromArgb((byte)(dark ? 128 : 31), 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90);
        label.Foreground = count.Foreground = Palette.Brush("SecondaryBrush");
        name.Foreground = Palette.Brush("TextBrush");
        Sync();
    }

    void Sync()
    {
        var list = pads.Pages;
        // PageIndex is zero-based. With index 0 of three banks, the count reads "1 / 3".
        count.Text = $"{pads.PageIndex + 1} / {list.Count}";
        name.Text = pads.Page.Name;
        // The add shortcut shows only while a single bank exists. Once there are more, adding goes
        // through the menu.
        add.Visibility = list.Count > 1 ? Visibility.Collapsed : Visibility.Visible;
        add.IsEnabled = !App.Ui.Locked;
        dots.Children.Clear();
        // Old dots are cleared before this check, so shrinking to a single bank leaves no dots
        // behind.
        if (list.Count <= 1) return;
        for (var p = 0; p < list.Count; p++)
            dots.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 4,
                Height = 4,
                Margin = new Thickness(3, 0, 0, 0),
                Fill = p == pads.PageIndex
                    ? Palette.Brush("AccentBrush")
                    : new SolidColorBrush(Color.FromArgb(90, 128, 128, 136)),
            });
    }
}
