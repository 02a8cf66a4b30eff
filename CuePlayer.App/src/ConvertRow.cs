/*
 * Draws one conversion queue item as a WPF list row: its name and detail, a state area on the
 * right, and a round remove button. The row follows its data context. Attach moves the
 * PropertyChanged subscription from the old item to the new one, so only one item is watched at a
 * time. Progress changes only resize the bar and rewrite the percent text through DrawProgress.
 * Any other change rebuilds the right-hand area through Draw.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.App.Controls;

namespace CuePlayer.App;

/// <summary>변환 목록의 한 줄. 변환 상태와 진행 표시줄을 그린다.</summary>
internal sealed class ConvertRow : Border
{
    private readonly TextBlock name, detail, percent;
    private readonly ContentControl state;
    private readonly Border x, bar;
    private readonly FrameworkElement working;
    /// <summary>
    /// The item currently watched. It is null after unloading or when the data context is not a
    /// queue item, and every handler checks for that.
    /// </summary>
    private ConvertQueue.Item item;

    private static ConvertQueue Q => ConvertQueue.Shared;

    public ConvertRow()
    {
        name = Ui.Text(string.Empty, 13.5, "TextBrush");
        detail = Ui.Text(string.Empty, 12, "SecondaryBrush");
        state = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Focusable = false, Margin = new Thickness(0, 0, 8, 0) };

        percent = Ui.Text(string.Empty, 12, "SecondaryBrush");
        percent.Width = 36;
        percent.TextAlignment = TextAlignment.Right;
        // Sits over the 90-wide track in the same grid cell. DrawProgress keeps its width between
        // 4 and 90.
        bar = new Border { Height = 4, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Background = Palette.Brush("AccentBrush") };
        working = Ui.Horizontal(6,
            new Grid
            {
                Width = 90, Height = 4, VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(2), Background = Palette.Brush("ChipBrush") },
                    bar,
                },
            },
            percent);

        x = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Palette.Brush("ChipBrush"),
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "목록에서 빼기", Cursor = Cursors.Hand,
            Child = new TextBlock { Text = "\uE711", Style = Ui.Style("Glyph"), FontSize = 8, Foreground = Palette.Brush("SecondaryBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        // Marks the click handled so it goes no further up the tree. Draw hides this button while
        // the item is working.
        x.MouseLeftButtonUp += delegate (object _, MouseButtonEventArgs e) { if (item is not null) Q.Remove(item); e.Handled = true; };

        Grid.SetColumn(state, 1);
        Grid.SetColumn(x, 2);
        Child = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children =
            {
                new StackPanel { Margin = new Thickness(16, 7, 10, 7), VerticalAlignment = VerticalAlignment.Center, Children = { name, detail } },
                state,
                x,
            },
        };

        // 짝수·홀수 줄 무늬는 ListBoxItem의 AlternationIndex로 정한다.
        SetBinding(BackgroundProperty, new Binding("(ItemsControl.AlternationIndex)")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1),
            Converter = Zebra.Instance,
        });

        // 더블클릭은 끝난 항목에서 파일 위치를 연다.
        MouseLeftButtonDown += delegate (object _, MouseButtonEventArgs e)
        {
            // Opens the output whenever Output is set, whatever the state, so the double-click
            // does nothing until the item has an output path.
            if (e.ClickCount == 2 && item?.Output is { } p) Controls.TrackListView.ShowInExplorer(p);
        };
        DataContextChanged += delegate (object _, DependencyPropertyChangedEventArgs e) { Attach(e.NewValue as ConvertQueue.Item); };
        // Unsubscribing here stops the item's event from keeping a reference to a row that has
        // left the tree.
        Unloaded += delegate { Attach(null); };
        // Resubscribes when the row is loaded again. If DataContextChanged already attached the
        // same item, Attach returns early and nothing is redrawn twice.
        Loaded += delegate { Attach(DataContext as ConvertQueue.Item); };
    }

    /// <summary>진행 갱신은 표시줄 너비·숫자만 바꾸고, 그 밖의 변경에서만 다시 그린다.</summary>
    private void Attach(ConvertQueue.Item next)
    {
        // The same item means no resubscribe and no redraw.
        if (item == next) return;
        if (item is not null) item.PropertyChanged -= Changed;
        item = next;
        if (item is not null) item.PropertyChanged += Changed;
        Draw();
    }

    private void Changed(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ConvertQueue.Item.Progress)) { DrawProgress(); return; }
        Draw();
    }

    private void DrawProgress()
    {
        if (item is null) return;
        // The bar uses the clamped value, for example 0.5 gives 45 px, 0 gives 4 px and 1.2 gives
        // 90 px. The text uses the raw value truncated, so 0.999 shows 99%.
        bar.Width = Math.Max(4, 90 * Math.Clamp(item.Progress, 0, 1));
        percent.Text = $"{(int)(item.Progress * 100)}%";
    }

    private sealed class Zebra : IValueConverter
    {
        public static readonly Zebra Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is int i && i % 2 == 1 ? Palette.Brush("ZebraBrush") : Brushes.Transparent;
        /// <summary>
        /// The binding is one-way, so this is never needed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    private void Draw()
    {
        if (item is null) return;
        name.Text = item.Name;
        detail.Text = item.Detail;
        x.Visibility = item.State == ConvertQueue.Kind.Working ? Visibility.Collapsed : Visibility.Visible;

        switch (item.State)
        {
            case ConvertQueue.Kind.Working:
                // Updates the bar before showing the shared progress panel, so it never appears
                // with stale values.
                DrawProgress();
                state.Content = working;
                break;

            case ConvertQueue.Kind.Done:
                // A new link is built on each Draw, so the old handler goes away with the replaced
                // element.
                var open = Ui.Text("탐색기에서 보기", 12, "AccentBrush");
                open.Cursor = Cursors.Hand;
                // Captured at draw time. A later Output change raises PropertyChanged, and the
                // link is then rebuilt.
                string output = item.Output;
                open.MouseLeftButtonUp += delegate (object _, MouseButtonEventArgs e) { if (output is not null) Controls.TrackListView.ShowInExplorer(output); e.Handled = true; };
                state.Content = open;
                break;

            case ConvertQueue.Kind.Failed:
                var failed = Ui.Text(item.Error ?? "못 했어요", 12, "RedBrush", false, true);
                // Caps long error messages so they don't squeeze the name column.
                failed.MaxWidth = 240;
                failed.TextAlignment = TextAlignment.Right;
                state.Content = failed;
                break;

            default:
                // Queue.Running is read only when Draw runs, so the waiting label changes only on
                // this item's next non-progress change.
                state.Content = Ui.Text(Q.Running ? "대기" : "", 12, "SecondaryBrush");
                break;
        }
    }
}
