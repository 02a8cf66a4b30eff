/*
 * Builds the playlist sidebar cards and manages the tab strip, the search box, the missing-file
 * banner and the empty-state message. ApplyPlacement chooses between the side card and the tab
 * bar, moves the search host between the top bar and the side title slot, then restyles, resizes
 * and rebuilds the tabs. FitSide and the grip handlers share dragWidth and sideFolded: during a
 * drag, dragWidth overrides the saved width, and crossing the fold width re-enters ApplyPlacement.
 * Search edits write ui.Search and rebuild the tabs, and UpdateMissing and UpdateEmpty read that
 * same text to decide what to show.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CuePlayer.App.Controls;
using CuePlayer.Core;

namespace CuePlayer.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds one card for playlist p, styled by whether p is the shown list and whether the
    /// player's queue comes from it; Tag holds p.Id.
    /// </summary>
    Border MakeSideItem(Playlist p)
    {
        // Active needs both the queue source and a loaded track, so a paused queue still gets the
        // dot but not the playing label below.
        bool shown = IsShown(p), active = Player.QueueListID == p.Id && Player.Current != null;
        var card = new Border
        {
            CornerRadius = new CornerRadius(ui.Console ? 3 : 8),
            Padding = new Thickness(12, 6, 8, 7),
            Margin = new Thickness(0, 1, 0, 1),
            Background = shown ? Palette.Brush(ui.Unified ? "AccentFaintBrush" : "ChipBrush") : Brushes.Transparent,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.Transparent, Cursor = Cursors.Hand,
            AllowDrop = true, Tag = p.Id,
        };
        var content = new DockPanel();

        // The label is docked right and added before the text stack, so the DockPanel's last child
        // (the text) fills what remains and trims instead of pushing the label out.
        if (active && Player.IsPlaying)
        {
            var playing = TextSize.Fs(new TextBlock
            {
                Text = "재생 중", Foreground = Palette.Brush("GreenBrush"),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 2, 0, 0),
            }, 11);
            DockPanel.SetDock(playing, Dock.Right);
            content.Children.Add(playing);
        }

        var text = new StackPanel();
        var nameLine = new DockPanel();
        // The dot and warning are docked left before the name is added, so the name takes the
        // leftover width and ellipsizes within it.
        if (active)
        {
            var dot = new Ellipse
            {
                Width = 7, Height = 7, Fill = Palette.Brush("AccentBrush"),
                Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(dot, Dock.Left);
            nameLine.Children.Add(dot);
        }
        if (p.MissingCount > 0)
        {
            var warn = TextSize.Fs(new TextBlock
            {
                Style = (Style)FindResource("Glyph"), Text = "\uE7BA",
                Foreground = Palette.Brush("OrangeBrush"),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            }, 11);
            DockPanel.SetDock(warn, Dock.Left);
            nameLine.Children.Add(warn);
        }
        // While this playlist is being renamed, an edit box replaces the name text.
        if (ui.RenamingKey == p.Id)
            nameLine.Children.Add(RenameBox(p, 13.5));
        else
        {
            var name = TextSize.Fs(new TextBlock
            {
                Text = p.Name,
                FontWeight = shown ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Palette.Brush(shown ? "TextBrush" : "SecondaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }, 13.5);
            // Cancelling ToolTipOpening suppresses the tooltip unless the name is actually cut off
            // by the ellipsis.
            name.ToolTipOpening += (_, e) => { if (!IsTrimmed(name)) e.Handled = true; };
            name.ToolTip = p.Name;
            nameLine.Children.Add(name);
        }
        text.Children.Add(nameLine);

        var summary = TextSize.Fs(new TextBlock
        {
            Text = PlaylistSummary(p),
            Foreground = Palette.Brush("TertiaryBrush"), Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, 11);
        Typography.SetNumeralAlignment(summary, FontNumeralAlignment.Tabular);
        text.Children.Add(summary);
        content.Children.Add(text);

        // A Grid overlays the accent bar on the content, so the bar takes no layout width.
        var stack = new Grid();
        stack.Children.Add(content);
        if (shown)  // accent bar at the content's left edge
            stack.Children.Add(new Border
            {
                Width = 3, CornerRadius = new CornerRadius(1.5),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-10.5, -2, 0, -2),   // out into the 12px left padding
                Background = Palette.Brush("AccentBrush"),
            });
        card.Child = stack;

        // The hover handlers check IsShown at event time rather than the captured shown flag, so a
        // shown card keeps its tint.
        card.MouseEnter += (_, _) => { if (!IsShown(p)) card.Background = Palette.Brush("HoverBrush"); };
        card.MouseLeave += (_, _) => { if (!IsShown(p)) card.Background = Brushes.Transparent; };
        WirePlaylistItem(card, p, vertical: true);
        return card;
    }

    /// <summary>True when the text doesn't fit, so its tooltip should show.</summary>
    static bool IsTrimmed(TextBlock t)
    {
        // Measures the full text without a width limit, using the block's own typeface, size and
        // DPI, then compares it to the rendered width; e.g. text measuring 120.3 in a 120-wide
        // block gives 120.3 > 120.5, false, so it is not treated as trimmed.
        var ft = new FormattedText(t.Text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(t.FontFamily, t.FontStyle, t.FontWeight, t.FontStretch),
            t.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(t).PixelsPerDip);
        return ft.Width > t.ActualWidth + 0.5;   // +DIP so rounding can't hide an ellipsis
    }

    string PlaylistSummary(Playlist p)
    {
        // Lengths come only from tracks that aren't missing; a null length adds 0 to the sum and
        // appends "+", while the count still includes missing tracks, e.g. three tracks, one
        // missing, lengths 180 and null give "3곡 · LongTime(180)+".
        var lens = p.Tracks.Where(t => !t.Missing).Select(t => Player.PlayLength(t, Lib.Duration(t.Path))).ToList();
        return $"{p.Tracks.Count}곡 · {LongTime(lens.Sum(l => l ?? 0))}{(lens.Any(l => l == null) ? "+" : "")}";
    }

    /// <summary>
    /// Targets come from whichever panel is currently in use, side list or tab bar.
    /// </summary>
    IEnumerable<Border> PlaylistTargets() => (SideShown ? SidePanel.Children : TabPanel.Children).OfType<Border>();

    void ApplyPlacement()
    {
        bool side = SideShown;
        TabCard.Visibility = side ? Visibility.Collapsed : Visibility.Visible;
        SideCard.Visibility = side ? Visibility.Visible : Visibility.Collapsed;

        // Any placement other than "right", including "top", puts the card in column 0 with the
        // grip on its right edge.
        bool left = ui.PlaylistPlacement != "right";
        Grid.SetColumn(SideCard, left ? 0 : 2);
        SideGrip.HorizontalAlignment = left ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // The search box lives in the top bar, or beside the title when the list is pulled aside.
        searchHome ??= (Panel)SearchHost.Parent;
        Panel dest = side ? SideSearchSlot : searchHome!;
        if (SearchHost.Parent != dest)
        {
            ((Panel)SearchHost.Parent).Children.Remove(SearchHost);
            // Reinserted at index 1, or 0 when the home panel is empty, so Math.Min keeps the
            // index in range.
            if (dest == searchHome) searchHome.Children.Insert(
                Math.Min(1, searchHome.Children.Count), SearchHost);
            else dest.Children.Add(SearchHost);
        }
        SearchHost.Margin = side ? new Thickness(0) : new Thickness(6, 0, 0, 0);
        LayoutSearch();

        StyleSide();
        FitSide();
        sideScrolledTo = null;
        RebuildTabs();
    }

    void StyleSide()
    {
        bool left = ui.PlaylistPlacement != "right";
        // Unified mode makes the card flush and square, with a hairline only on the inner and
        // bottom edges; the console theme sets a fixed monitor colour instead of the window brush
        // resource.
        if (ui.Unified)
        {
            SideCard.Margin = new Thickness(0);
            SideCard.CornerRadius = new CornerRadius(0);
            SideCard.SetResourceReference(Border.BorderBrushProperty, "HairlineBrush");
            SideCard.BorderThickness = left ? new Thickness(0, 0, 1, 1) : new Thickness(1, 0, 0, 1);
            if (ui.Console) SideCard.Background = new SolidColorBrush(MonitorColors.For(Palette.Current).Bg);
            else SideCard.SetResourceReference(Border.BackgroundProperty, "WindowBrush");
            return;
        }
        // Clearing the local values lets the style's values return after leaving unified mode.
        SideCard.ClearValue(Border.BorderBrushProperty);
        SideCard.ClearValue(Border.BorderThicknessProperty);
        SideCard.ClearValue(Border.BackgroundProperty);
        SideCard.CornerRadius = new CornerRadius(16);
        SideCard.Margin = left ? new Thickness(10, 0, 0, 8) : new Thickness(0, 0, 10, 8);
    }

    void FitSide()
    {
        // "top" placement has no side card to size.
        if (ui.PlaylistPlacement == "top") return;
        double avail = ListArea.ActualWidth;
        // Before the first layout pass the width is 0, so nothing is fitted yet.
        if (avail <= 0) return;
        bool fold = avail < 570;         // below this the panel is at its floor
        // ApplyPlacement calls FitSide again, but sideFolded already matches by then, so that
        // nested call goes on to set the width.
        if (fold != sideFolded) { sideFolded = fold; ApplyPlacement(); return; }
        // Width is the drag width or the saved width, capped to leave ListMinWidth for the list,
        // and the SideWidthMin floor wins when the two conflict; e.g. saved 300 with enough room
        // stays 300.
        SideCard.Width = Math.Max(UiState.SideWidthMin, Math.Min(dragWidth ?? ui.SideListWidth, avail - ListMinWidth));
    }

    void SetupSideGrip()
    {
        double startX = 0, startW = 0;
        SideGrip.MouseLeftButtonDown += (_, e) =>
        {
            // A double-click drops any drag and resets the saved width to the default.
            if (e.ClickCount == 2)
            {
                dragWidth = null;  ui.SideListWidth = UiState.DefaultSideWidth;
                FitSide();  e.Handled = true;  return;
            }
            // Records the start point relative to ListArea and the current width; a non-null
            // dragWidth marks the drag as active, and capture keeps move events coming when the
            // pointer leaves the grip.
            startX = e.GetPosition(ListArea).X;
            startW = SideCard.ActualWidth;
            dragWidth = startW;  SideGrip.CaptureMouse();  e.Handled = true;
        };
        SideGrip.MouseMove += (_, e) =>
        {
            if (dragWidth == null || !SideGrip.IsMouseCaptured) return;
            double dx = e.GetPosition(ListArea).X - startX;
            // On the right placement the grip is on the card's left edge, so moving left widens
            // it; e.g. startW 280 and dx -40 give 320, then clamped.
            dragWidth = Math.Clamp(startW + (ui.PlaylistPlacement == "right" ? -dx : dx), UiState.SideWidthMin, UiState.SideWidthMax);
            FitSide();
        };
        SideGrip.MouseLeftButtonUp += (_, _) => SideGrip.ReleaseMouseCapture();
        // LostMouseCapture follows ReleaseMouseCapture and any other capture loss, so the width is
        // saved here in one place.
        SideGrip.LostMouseCapture += (_, _) =>
        {
            if (dragWidth is { } w) ui.SideListWidth = w;
            dragWidth = null;  FitSide();
        };
        // Every resize refits the card, which may fold or unfold the side list.
        ListArea.SizeChanged += (_, _) => FitSide();
    }

    void LayoutSearch()
    {
        // When search is open in the side slot, the box fills both columns and the title hides; in
        // the top bar it is a fixed 150 wide.
        bool inSide = SearchHost.Parent == SideSearchSlot, open = ui.SearchOpen;
        SearchBox.Width = inSide ? double.NaN : 150;
        SideTitle.Visibility = inSide && open ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(SideSearchSlot, inSide && open ? 0 : 1);
        Grid.SetColumnSpan(SideSearchSlot, inSide && open ? 2 : 1);
        SideSearchSlot.Margin = inSide && open ? new Thickness(-6, 0, 4, 0) : new Thickness(0);
    }

    /// <summary>
    /// Only OK deletes; if the deleted list was selected, selection moves to the first remaining
    /// playlist, or null when none remain.
    /// </summary>
    void DeletePlaylist(Playlist p)
    {
        if (MessageBox.Show(this, $"‘{p.Name}’ 플레이리스트를 지울까요?\n곡 파일은 그대로 남아요.",
            "플레이리스트 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        Lib.DeletePlaylist(p.Id);
        if (ui.SelectedList == p.Id) ui.SelectedList = Lib.Playlists.FirstOrDefault()?.Id;
    }

    // MARK: - Tabs

    void UpdateTabArrows()
    {
        // The 1px tolerance keeps sub-pixel extent differences from showing the arrows.
        bool overflow = TabScroll.ExtentWidth > TabScroll.ViewportWidth + 1;
        TabArrows.Visibility = overflow ? Visibility.Visible : Visibility.Collapsed;
        if (!overflow || TabScroll.ActualWidth <= 0) { TabScroll.OpacityMask = null; return; }

        // Fade as content rolls under the arrows; the bar only shows horizontal overflow.
        double w = TabScroll.ActualWidth;
        // Fade widths are fractions of the bar width and apply only when scrolled away from that
        // end; e.g. w 480 gives a left stop at 0.075 and a right stop at 0.9.
        double left = TabScroll.HorizontalOffset > 1 ? 36 / w : 0;
        double right = TabScroll.HorizontalOffset < TabScroll.ScrollableWidth - 1 ? 48 / w : 0;
        var mask = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // Ends with no fade stay opaque, so the mask is a no-op there.
        mask.GradientStops.Add(new GradientStop(left > 0 ? Colors.Transparent : Colors.Black, 0));
        mask.GradientStops.Add(new GradientStop(Colors.Black, left));
        mask.GradientStops.Add(new GradientStop(Colors.Black, 1 - right));
        mask.GradientStops.Add(new GradientStop(right > 0 ? Colors.Transparent : Colors.Black, 1));
        TabScroll.OpacityMask = mask;
    }

    void TabScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateTabArrows();

    /// <summary>
    /// Scrolling by 70% of the viewport keeps part of the previous view visible.
    /// </summary>
    void TabLeft_Click(object sender, RoutedEventArgs e)
        => TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - TabScroll.ViewportWidth * 0.7);

    void TabRight_Click(object sender, RoutedEventArgs e)
        => TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset + TabScroll.ViewportWidth * 0.7);

    /// <summary>No shift key needed.</summary>
    void TabScroll_Wheel(object sender, MouseWheelEventArgs e)
    {
        // A standard notch of 120 moves 60px; scrolling the wheel down moves the tabs right.
        TabScroll.ScrollToHorizontalOffset(TabScroll.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }

    // MARK: - Search

    void SearchButton_Click(object sender, RoutedEventArgs e) => OpenSearch();

    void OpenSearch()
    {
        // The flag is set before LayoutSearch, which reads ui.SearchOpen.
        ui.SearchOpen = true;
        SearchButton.Visibility = Visibility.Collapsed;
        SearchBox.Visibility = Visibility.Visible;
        LayoutSearch();
        SearchBox.Focus(); SearchBox.SelectAll();
    }

    void CloseSearch()
    {
        ui.SearchOpen = false;
        SearchBox.Visibility = Visibility.Collapsed;
        SearchButton.Visibility = Visibility.Visible;
        LayoutSearch();
    }

    /// <summary>
    /// Every keystroke updates the filter and rebuilds the tabs.
    /// </summary>
    void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    { ui.Search = SearchBox.Text; RebuildTabs(); }

    /// <summary>
    /// Closes only when the box is blank or whitespace, so an active query stays open.
    /// </summary>
    void SearchBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    { if (SearchBox.Text.Trim().Length == 0) CloseSearch(); }

    // MARK: - Banner & empty

    void UpdateMissing()
    {
        // Any non-blank search hides the banner, as does a shown playlist with no missing tracks.
        Playlist? p = ui.Search.Trim().Length == 0 ? Lib.Playlist(ui.ShownPlaylistID()) : null;
        if (p == null || p.MissingCount == 0) { MissingBanner.Visibility = Visibility.Collapsed; return; }
        MissingBanner.Visibility = Visibility.Visible;
        MissingText.Text = $"{p.MissingCount}곡 파일을 찾을 수 없어요 (옮겼거나 지웠어요)";
        // Both repair buttons are disabled while ui.Locked is set.
        RelocateButton.IsEnabled = RemoveMissingButton.IsEnabled = !ui.Locked;
    }

    /// <summary>
    /// A null title hides the empty state; the checks run in order: no playlists, then an empty
    /// list without search, then an empty result under search, and the first case keeps the default
    /// glyph.
    /// </summary>
    void UpdateEmpty()
    {
        string? title = null, note = null;
        string glyph = "\uE90B";

        if (Lib.Playlists.Count == 0) 
        { 
            title = "플레이리스트를 만들어 보세요"; 
            note = "위 + 를 누르거나, 곡·폴더를 창에 끌어다 놓으세요"; 
        }
        else if (List.Tracks.Count == 0 && ui.Search.Trim().Length == 0)
        { 
            title = "곡이나 폴더를 끌어다 놓으세요"; 
            note = "이 플레이리스트에 들어가요"; 
            glyph = "\uE710"; 
        }
        else if (List.Tracks.Count == 0) 
        { 
            title = $"‘{ui.Search.Trim()}’ 검색 결과 없음"; 
            note = "다른 말로 찾아 보세요"; 
            glyph = "\uE721"; 
        }

        EmptyState.Visibility = title == null ? Visibility.Collapsed : Visibility.Visible;
        EmptyTitle.Text = title ?? "";  EmptyNote.Text = note ?? "";  EmptyGlyph.Text = glyph;
    }

    /// <summary>
    /// Both handlers do nothing when no playlist is shown.
    /// </summary>
    void Relocate_Click(object sender, RoutedEventArgs e) { var k = ui.ShownPlaylistID(); if (k != null) Relocate(k); }
    void RemoveMissing_Click(object sender, RoutedEventArgs e) { var k = ui.ShownPlaylistID(); if (k != null) Lib.RemoveMissing(k); }

    void Relocate(string key)
    {
        // Returns when locked or when the dialog is cancelled; remaining is read after relocation,
        // e.g. found 2 and remaining 1 give the reconnect line plus a second line.
        if (ui.Locked) return;
        var d = new Microsoft.Win32.OpenFolderDialog
        { Title = "못 찾는 곡이 있는 폴더를 고르세요 (안쪽 폴더까지 같은 파일 이름으로 찾아요)" };
        if (d.ShowDialog(this) != true) return;
        int found = Lib.RelocateMissing(key, d.FolderName);
        int remaining = Lib.Playlist(key)?.MissingCount ?? 0;
        string msg = found > 0 ? $"{found}곡을 다시 연결했어요" : "같은 이름의 파일을 못 찾았어요";
        if (remaining > 0)  msg += $"\n아직 {remaining}곡은 못 찾았어요.";
        MessageBox.Show(this, msg, "위치 다시 찾기", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
