/*
 * Keeps the effect-pad status, the design mode and the playlist switcher in step with the ui state
 * and the library. While a pad sounds, an opacity pulse runs on a status indicator. Design mode
 * restyles the cards, then hands off to the console, title-bar and placement steps. Playlists show
 * either as tabs on top or as a side column, as SideShown picks, and each element gets select,
 * drag-reorder, rename and menu handlers. draggingTab links a tab drag to the drop bar, and
 * tabPlus, set by RebuildTabs, feeds drop targeting and the new-list hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using CuePlayer.App.Controls;
using CuePlayer.Core;
using WpfRect = System.Windows.Rect;

namespace CuePlayer.App;

public partial class MainWindow
{
    // ---------- Effect pad status ----------

    private void UpdatePadNow()
    {
        // NowPlayingName is null when no pad is sounding; any non-null name switches the indicator
        // on.
        var now = Pads.NowPlayingName;
        bool on = now != null;

        // At most one indicator shows: the console strip in console mode, the small glyph
        // otherwise, and both collapse when nothing plays.
        ConsolePadNow.Visibility = on && ui.Console ? Visibility.Visible : Visibility.Collapsed;
        PadNowGlyph.Visibility = on && !ui.Console ? Visibility.Visible : Visibility.Collapsed;

        if (on)
        {
            ConsolePadName.Text = now;
            var tip = $"효과음 나가는 중 · {now} (0 = 전부 멈춤)";
            ConsolePadNow.ToolTip = PadNowGlyph.ToolTip = tip;   // one line everywhere
            // A visible remote badge in its home spot pushes the glyph to the right of it.
            PadNowGlyph.Margin = new Thickness(RemoteBadge.Visibility == Visibility.Visible && RemoteBadge.Parent == badgeHome ? 18 : -6, -7, 0, 0);
            // padNowPulsing stops repeat updates from starting a fresh animation each time, which
            // would jump opacity back to 1.0 mid-pulse.
            if (!padNowPulsing)
            {
                padNowPulsing = true;
                // Opacity falls from 1.0 to 0.35 in 600 ms and rises back, so one full pulse takes
                // 1.2 s, repeating until removed.
                var pulse = new DoubleAnimation(1.0, 0.35, TimeSpan.FromMilliseconds(600))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                ConsolePadDot.BeginAnimation(OpacityProperty, pulse);
                PadNowGlyph.BeginAnimation(OpacityProperty, pulse);
            }
        }
        else if (padNowPulsing)
        {
            padNowPulsing = false;
            // Passing null removes the animation, so opacity returns to its base value instead of
            // freezing mid-fade.
            ConsolePadDot.BeginAnimation(OpacityProperty, null);
            PadNowGlyph.BeginAnimation(OpacityProperty, null);
        }
    }

    // ---------- Placements ----------

    private void UpdatePadPlacement()
    {
        PadCard.Visibility = Pads.Visible && !ui.PadWindow ? Visibility.Visible : Visibility.Collapsed;  // "window" placement shows no pad in the main window
        // Before load only the in-window card is updated; the separate pad window is opened or
        // closed once the main window has loaded.
        if (!IsLoaded) return;
        if (ui.PadWindow && Pads.Visible) App.ShowPads(); else App.ClosePads();
    }

    // ---------- Design mode (슬림 controls · 한 덩어리 sheet) ----------

    private void ApplyDesign()
    {
        var unified = ui.Unified;
        // In unified mode the cards merge into one sheet, lined by hairlines; the pad tray keeps its own background.
        foreach (var card in new[] { NowCard, TabCard, ListCard, PadCard, TransportCard })
        {
            // Unified cards lose margin and rounding and get a one-unit hairline below, except
            // TransportCard, the last card, which gets none.
            if (unified)
            {
                card.Margin = new Thickness(0);
                card.CornerRadius = new CornerRadius(0);
                card.SetResourceReference(Border.BorderBrushProperty, "HairlineBrush");
                card.BorderThickness = new Thickness(0, 0, 0, card != TransportCard ? 1 : 0);
                // Every card takes WindowBrush here; NowCard and PadCard are given their own
                // brushes again after the loop.
                card.SetResourceReference(Border.BackgroundProperty, "WindowBrush");
            }
            else
            {
                // Clearing rather than assigning lets each card's own style or markup values apply
                // again; CornerRadius is not cleared, so it is set explicitly below.
                card.ClearValue(MarginProperty);
                card.ClearValue(Border.BorderBrushProperty);
                card.ClearValue(Border.BorderThicknessProperty);
                card.ClearValue(Border.BackgroundProperty);   // back to each card's own resource
            }
        }

        if (unified)
        {
            NowCard.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");   // the sheet's one lightly lifted strip
            PadCard.SetResourceReference(Border.BackgroundProperty, "TrayBrush");
            TabCard.Padding = new Thickness(10, 0, 10, 0);   // 슬림: no vertical padding above the playlist tabs
            NowCard.Padding = new Thickness(18);
            Root.Margin = new Thickness(0);
            SetResourceReference(BackgroundProperty, "WindowBrush");
        }
        else
        {
            // The loop never restores rounding, so each card's radius is set here; TransportCard's
            // margin is also set explicitly after the loop cleared it.
            NowCard.CornerRadius = new CornerRadius(20);
            TabCard.CornerRadius = new CornerRadius(22);
            ListCard.CornerRadius = new CornerRadius(16);
            PadCard.CornerRadius = new CornerRadius(16);
            TransportCard.CornerRadius = new CornerRadius(20);
            TransportCard.Margin = new Thickness(10, 0, 10, 8);
            TabCard.Padding = new Thickness(10, 7, 10, 7);
            NowCard.Padding = new Thickness(18, 16, 18, 16);
            Root.Margin = new Thickness(0, 8, 0, 2);
            SetResourceReference(BackgroundProperty, "BaseBrush");
        }

        // Unified mode drops the cue circle: the play glyph stands bare, larger and in the text colour.
        PlayCircle.Visibility = unified ? Visibility.Collapsed : Visibility.Visible;
        PlayGlyph.SetResourceReference(System.Windows.Shapes.Path.FillProperty, unified ? "TextBrush" : "ButtonGlyphBrush");
        // Unified mode enlarges the bare glyph to 24×27 from 17×19, since it no longer sits inside
        // the circle.
        PlayGlyph.Width = unified ? 24 : 17; PlayGlyph.Height = unified ? 27 : 19;

        // These steps run only after the cards are restyled, so console and placement changes
        // start from the new card state.
        ApplyConsole();
        Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
        ApplyPlacement();
        List.InvalidateVisual();     // re-skin already-measured row text, so 슬림 ↔ roomy is a visible change right away
        Wave.InvalidateVisual();
        // existing pad buttons hold frozen DynamicResource-bound brushes — re-skin them now
        foreach (PadButton b in PadPanel.Children) b.InvalidateVisual();
    }

    // ---------- Playlist tabs ----------

    /// <summary>True when the playlists show as a side column rather than as tabs on top.</summary>
    private bool SideShown => ui.PlaylistPlacement != "top" && !sideFolded;

    private void RebuildTabs()
    {
        LockGlyph.Visibility = SideLockGlyph.Visibility = ui.Locked ? Visibility.Visible : Visibility.Collapsed;
        // Side placement empties the tab strip and builds the column instead of tabs.
        if (SideShown) { TabPanel.Children.Clear(); RebuildSide(); return; }
        // Both containers are cleared so switching from side to top leaves no stale column items
        // behind.
        SidePanel.Children.Clear();
        TabPanel.Children.Clear();
        foreach (var p in Lib.Playlists) TabPanel.Children.Add(MakeTab(p));
        // tabPlus goes back to null and is only set when unlocked; LightNewList and DropTargetAt
        // both check it for null.
        tabPlus = null;
        if (!ui.Locked)
        {
            var plus = new Button { Style = (Style)FindResource("Plain"), Width = 34, Height = 30,
                                    ToolTip = "새 플레이리스트 (Ctrl+N) · 곡·폴더를 여기나 탭 줄 빈 곳에 끌어다 놓아도 돼요",
                                    AllowDrop = true };
            plus.Content = new TextBlock { Style = (Style)FindResource("Glyph"), Text = "\uE710", FontSize = 14, Foreground = Palette.Brush("SecondaryBrush") };
            plus.Click += (_, _) => ui.NewPlaylist();
            plus.Drop += SidePlus_Drop;
            TabPanel.Children.Add(plus);
            tabPlus = plus;   // the drop hint lights THIS button
        }
        // Queued at Loaded priority so UpdateTabArrows runs after the new tabs are measured.
        Dispatcher.BeginInvoke(UpdateTabArrows, System.Windows.Threading.DispatcherPriority.Loaded);   // after layout, so the viewport width is real
    }

    /// <summary>
    /// Builds one tab: a Border tagged with the playlist id, holding an optional playing dot, an
    /// optional missing-track warning, then the name or a rename box.
    /// </summary>
    private FrameworkElement MakeTab(Playlist p)
    {
        bool shown = IsShown(p);
        var border = new Border
        {
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(12.5, 4.5, 12.5, 4.5),
            Margin = new Thickness(0, 0, 4, 0),
            // slim: no fill (the line under the active tab is the active mark)
            Background = shown && !ui.Unified ? Palette.Brush("ChipBrush") : Brushes.Transparent,
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brushes.Transparent,
            Cursor = Cursors.Hand,
            AllowDrop = true,
            Tag = p.Id
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The dot needs both conditions: this list feeds the queue and a track is loaded.
        if (Player.QueueListID == p.Id && Player.Current != null)
        {
            // The little dot marks the list that is playing.
            row.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7, Fill = Palette.Brush("AccentBrush"),
                Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = VerticalAlignment.Center
            });
        }
        if (p.MissingCount > 0)   // an orange warning for tracks that can't be found
        {
            row.Children.Add(TextSize.Fs(new TextBlock
            {
                Style = (Style)FindResource("Glyph"), Text = "\uE7BA",
                Foreground = Palette.Brush("OrangeBrush"), Margin = new Thickness(0, 0, 6, 0)
            }, 11));
        }
        if (ui.RenamingKey == p.Id)
        {
            // F2 / double-click rename — inline, one field, no dialog.
            row.Children.Add(RenameBox(p, 13.5));
        }
        else
        {
            row.Children.Add(TextSize.Fs(new TextBlock
            {
                Text = p.Name, FontWeight = shown ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Palette.Brush(shown ? "TextBrush" : "SecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center
            }, 13.5));
        }

        // Unified tabs move their vertical spacing from border padding to a 10-unit row margin,
        // and the active mark becomes a 2-unit accent line that overlaps the row's bottom in a
        // Grid and overhangs each side by 4.
        if (ui.Unified)
        {
            // slim: the line sits UNDER the tab text, and the tab background is transparent
            border.Padding = new Thickness(12.5, 0, 12.5, 0);   // vertical spacing is the wrapper margin below
            border.CornerRadius = new CornerRadius(8);          // a gentle chip, not the green pill
            row.Margin = new Thickness(0, 10, 0, 10);
            var cell = new Grid();
            cell.Children.Add(row);
            if (shown)
            {
                cell.Children.Add(new Border
                {
                    Height = 2, CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(-4, 0, -4, 0), Background = Palette.Brush("AccentBrush")
                });
            }
            border.Child = cell;
        }
        else border.Child = row;

        WirePlaylistItem(border, p);
        return border;
    }

    /// <summary>True for the playlist on screen: the selected one, else the first — and only while no search is running.</summary>
    private bool IsShown(Playlist p)
    {
        // With no selection the first playlist counts as shown; e.g. SelectedList null and lists
        // A, B marks A, unless the search text holds anything besides whitespace.
        var key = ui.SelectedList ?? Lib.Playlists.FirstOrDefault()?.Id;
        return p.Id == key && ui.Search.Trim().Length == 0;
    }

    /// <summary>
    /// Builds the inline rename field; it commits on Return or focus loss and cancels on Escape,
    /// always clearing RenamingKey at the end.
    /// </summary>
    private TextBox RenameBox(Playlist p, double size)
    {
        var box = new TextBox
        {
            Text = p.Name,
            MinWidth = 80, Padding = new Thickness(2, 0, 2, 0),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Foreground = Palette.Brush("TextBrush"), CaretBrush = Palette.Brush("TextBrush")
        };
        TextSize.Fs(box, size);
        // finished makes the outcome happen once: Return commits, and a focus loss that follows
        // finds the flag set and does nothing.
        var finished = false;
        void Commit()
        {
            if (finished) return;
            finished = true;
            var name = box.Text.Trim();
            // Input is trimmed, so "  Mix " saves as "Mix"; an empty or unchanged name is not
            // saved, yet rename mode still ends.
            if (name.Length > 0 && name != p.Name) Lib.RenamePlaylist(p.Id, name);
            ui.RenamingKey = null;
        }
        // Escape sets finished before clearing RenamingKey, so the focus loss that follows cannot
        // commit the edited text.
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) { Commit(); e.Handled = true; }
            else if (e.Key == Key.Escape) { finished = true; ui.RenamingKey = null; e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) => Commit();
        // Focus and select-all are deferred to Input priority because the box is not yet in the
        // visual tree when returned.
        Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
        return box;
    }

    /// <summary>Click = switch, drag = reorder, double-click = rename, right-click = menu.</summary>
    private void WirePlaylistItem(Border border, Playlist p, bool vertical = false)
    {
        // down holds the press point; it is left null while this list is being renamed or the
        // library is locked, which blocks any drag.
        System.Windows.Point? down = null;
        border.PreviewMouseLeftButtonDown += (_, e) => down = ui.RenamingKey == p.Id || ui.Locked ? null : e.GetPosition(border);
        border.MouseMove += (_, e) =>
        {
            if (down is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
            var pos = e.GetPosition(border);
            // A drag starts only once the pointer leaves the system minimum distance on either
            // axis, so ordinary clicks stay clicks.
            if (Math.Abs(pos.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(pos.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Clearing down makes one press start at most one drag.
            down = null;
            draggingTab = p.Id;
            DragGhost.Show(p.Name);                                       // the drag pill with the playlist name
            border.GiveFeedback += PadButton.Feedback;
            // DoDragDrop blocks until the drop ends, so the finally block tidies the ghost, bar
            // and draggingTab whatever the outcome.
            try { DragDrop.DoDragDrop(border, new DataObject(TabDragFormat, p.Id), DragDropEffects.Move); }
            finally
            {
                border.GiveFeedback -= PadButton.Feedback;
                DragGhost.Hide(); DropBar.Hide(); draggingTab = null;
            }
        };
        border.DragOver += (_, e) =>
        {
            // draggingTab is set only while a playlist is dragged from here, so file drags and
            // hovering the source itself show no bar.
            if (draggingTab is not { } srcId || srcId == p.Id || !e.Data.GetDataPresent(TabDragFormat)) return;
            var order = Lib.Playlists.Select(x => x.Id).ToList();
            int from = order.IndexOf(srcId), to = order.IndexOf(p.Id);
            // The bool gives DropBar the move direction; e.g. in order A, B, C, dragging A over C
            // gives from 0, to 2, so true.
            if (from >= 0 && to >= 0) DropBar.Show(border, from < to, vertical);
        };
        border.DragLeave += (_, _) => DropBar.Hide();
        // Search is cleared before selecting so the clicked list counts as shown by IsShown.
        border.MouseLeftButtonUp += (_, e) =>
        {
            down = null;
            if (ui.RenamingKey == p.Id) return;
            ui.Search = ""; SearchBox.Text = ""; CloseSearch();
            ui.SelectedList = p.Id;
            List.Focus();
        };
        border.MouseLeftButtonDown += (_, e) =>
        {
            // Rename is entered through RenamingKey and only when unlocked; the rebuild that
            // follows puts the box in place of the name.
            if (e.ClickCount == 2 && !ui.Locked) ui.RenamingKey = p.Id;
        };
        border.MouseRightButtonUp += (_, e) =>
        {
            // The menu opens at the pointer; edit items are disabled rather than hidden while
            // locked.
            var menu = new ContextMenu { PlacementTarget = border, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            menu.Items.Add(Item("이름 바꾸기", () => ui.RenamingKey = p.Id, enabled: !ui.Locked));
            if (p.MissingCount > 0) menu.Items.Add(Item("못 찾는 곡 위치 다시 찾기…", () => Relocate(p.Id), enabled: !ui.Locked));
            // Show-in-explorer uses the first track that is not missing; e.g. an empty playlist
            // leaves it disabled.
            var target = p.Tracks.FirstOrDefault(t => !t.Missing);
            menu.Items.Add(Item("탐색기에서 보기", () => { if (target != null) TrackListView.ShowInExplorer(target.Path); }, enabled: target != null));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("플레이리스트 삭제", () => DeletePlaylist(p), enabled: !ui.Locked));
            menu.IsOpen = true;
            e.Handled = true;
        };
        border.Drop += (_, e) =>
        {
            DropBar.Hide();
            if (!ui.Locked)
            {
                // A playlist drag wins over file data; dropped files go to this list through
                // AddAndPlay.
                if (e.Data.GetData(TabDragFormat) is string srcId) Lib.MovePlaylist(srcId, p.Id);
                else if (DroppedPaths(e) is { Count: > 0 } paths) ui.AddAndPlay(paths, p.Id);
            }
            e.Handled = true;
            dropGuard.Clear(); HideDrop();   // don't leave the drop hint up after the drop
        };
    }

    private void SidePlus_Click(object sender, RoutedEventArgs e) => ui.NewPlaylist();

    /// <summary>
    /// Collects visible playlist elements tagged with an id and their window bounds, the active
    /// viewport and the plus area, which is Empty in top placement when locked.
    /// </summary>
    private string? DropTargetAt(System.Windows.Point inWindow, string? current)
    {
        var playlistHits = PlaylistTargets().Where(b => b.IsVisible && b.Tag is string)
            .Select(b => ((string)b.Tag!, BoundsInWindow(b))).ToList();
        var viewport = BoundsInWindow(SideShown ? SideScroll : TabScroll);
        var plus = SideShown
            ? PlaylistDrop.PlusArea(BoundsInWindow(SidePlus))
            : tabPlus != null ? PlaylistDrop.PlusArea(BoundsInWindow(tabPlus), viewport) : WpfRect.Empty;
        // The last argument differs by placement: 2 for the column, 10 for the tab strip.
        return PlaylistDrop.Target(inWindow, playlistHits, viewport, [plus],
                                   current, 2, SideShown ? 2 : 10);
    }

    /// <summary>Lights (or clears) the new-list drop hint for both placements: the plus buttons and the shown playlist strip.</summary>
    private void LightNewList(bool on)
    {
        // Both plus buttons are updated, and a null tabPlus, as after a locked rebuild, is
        // skipped.
        foreach (var plus in new[] { SidePlus, tabPlus }) // both presentations light — the tab-line plus shows the same drop hint as the column's
        {
            if (plus is null) continue;
            if (on) plus.SetResourceReference(BackgroundProperty, "AccentFaintBrush");
            else plus.ClearValue(BackgroundProperty);
            if (plus.Content is TextBlock glyph)
                glyph.SetResourceReference(TextBlock.ForegroundProperty, on ? "AccentBrush" : "SecondaryBrush");
        }
        foreach (var scroll in new[] { (Control)TabScroll, SideScroll })   // the shown playlist strip lights like the plus
        {
            // Only the strip in use gets tinted, with a new brush of the accent colour at 6%
            // opacity; the other strip's background is cleared.
            if (on && scroll == (SideShown ? (Control)SideScroll : TabScroll)
                   && Palette.Brush("AccentBrush") is SolidColorBrush accent)
                scroll.Background = new SolidColorBrush(accent.Color) { Opacity = 0.06 };
            else scroll.ClearValue(Control.BackgroundProperty);
        }
    }

    /// <summary>
    /// Reuses the new-list drop box text and lighting to show that count tracks will be copied into
    /// a new playlist.
    /// </summary>
    internal void ShowTrackNewListHint(int count)
    {
        LightNewList(true);
        DropTitle.Text = "새 플레이리스트로 만들기";
        DropNote.Text = $"끌고 있는 {count}곡을 담아요 · 원래 플레이리스트는 그대로예요";
        DropBox.Visibility = Visibility.Visible;
    }

    private void SidePlus_Drop(object sender, DragEventArgs e)
    {
        // UiState.NewListKey sends the files to a new playlist even when they land on the button
        // itself.
        if (!ui.Locked && DroppedPaths(e) is { Count: > 0 } paths)
            ui.DropFiles(paths, UiState.NewListKey);   // "새 플레이리스트로" means it: works for files dropped ON the button too
        e.Handled = true;
        dropGuard.Clear(); HideDrop();
    }

    /// <summary>
    /// Many calls in a row collapse into one rebuild, because the flag stays set until the queued
    /// Background-priority work runs.
    /// </summary>
    private void RebuildSideSoon()
    {
        if (sideRebuildQueued) return;
        sideRebuildQueued = true;
        // The rebuild is skipped while a rename is open, so the panel is not cleared under the
        // rename box, and also if the placement has since moved to tabs.
        Dispatcher.BeginInvoke(() => { sideRebuildQueued = false; if (SideShown && ui.RenamingKey == null) RebuildSide(); },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RebuildSide()
    {
        SidePanel.Children.Clear();
        SidePlus.Visibility = ui.Locked ? Visibility.Collapsed : Visibility.Visible;
        Border? focus = null;
        foreach (var p in Lib.Playlists)
        {
            var item = MakeSideItem(p);
            SidePanel.Children.Add(item);
            // The renaming item wins; with no rename open, the shown list is the one to scroll to.
            if (ui.RenamingKey == p.Id || (ui.RenamingKey == null && IsShown(p))) focus = item;
        }
        // The item being renamed wins, else the selected one; scroll to it only when that changes.
        var scrollKey = ui.RenamingKey ?? ui.SelectedList;
        // sideScrolledTo makes scrolling happen once per selection, so rebuilds from other changes
        // don't yank the column back.
        if (focus != null && scrollKey != sideScrolledTo)
        {
            sideScrolledTo = scrollKey;   // once per selection
            // Scrolling waits for layout at Loaded priority; the IsLoaded check skips an item a
            // newer rebuild has already removed.
            Dispatcher.BeginInvoke(() => { if (focus.IsLoaded) focus.BringIntoView(); }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
