/*
 * Builds the sound-pad buttons and their right-click menus, drag-and-drop, the bank bar with its
 * menu, and the pad strip's scroll arrows, then drives the transport readouts: play glyph, elapsed
 * and remaining time, the end warning, list footer totals, the GO lamp's tap and hold, the preview
 * strip and the announcer indicator. Every pad and bank change goes through Pads (Assign, Move,
 * Rename, AddPage and so on), and most of those paths are blocked while ui.Locked is set.
 * UpdateTimes is the periodic refresh; it rebuilds the footer at most about once a second using
 * the footerAt stamp and hands the warning state to ShowEnding. FollowSelection remembers the last
 * current track in the followed field and compares it with the new one on each call.
 */
using CuePlayer.App.Controls;
using CuePlayer.Core;

namespace CuePlayer.App;

public partial class MainWindow
{
    /// <summary>
    /// Used only in UpdateFooter, so the "tt h:mm" stop time gets Korean day-period text.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Korean = new("ko-KR");

    /// <summary>
    /// Gives Rect.Empty for an element that isn't visible; otherwise maps the element's render-size
    /// rectangle into this window's coordinates.
    /// </summary>
    System.Windows.Rect BoundsInWindow(System.Windows.FrameworkElement el)
    {
        if (!el.IsVisible)
        {
            return System.Windows.Rect.Empty;
        }
        return el.TransformToAncestor(this).TransformBounds(new System.Windows.Rect(el.RenderSize));
    }

    /// <summary>
    /// Makes a small flat, non-focusable button, so clicking it does not move keyboard focus. The
    /// handler ignores sender and event args and just runs click.
    /// </summary>
    internal static System.Windows.Controls.Button PadIconButton(string glyph, string tip, System.Action click)
    {
        System.Windows.Controls.Button b = new System.Windows.Controls.Button();
        b.Style = Ui.Style("Plain");
        b.Width = 16;
        b.Height = 30;
        b.ToolTip = tip;
        b.Focusable = false;
        b.Content = Ui.Glyph(glyph, 9, "SecondaryBrush");
        b.Click += (object _, System.Windows.RoutedEventArgs _) =>
          {
              click();
          };
        return b;
    }

    /// <summary>
    /// Each pad accepts three drag payloads: "CuePlayerPad" carries an int slot id for reordering,
    /// "CuePlayerPadSound" carries a library sound id string, and anything else is treated as
    /// dropped file paths.
    /// </summary>
    internal PadButton MakePad(int position, bool keypad = false)
    {
        var pad = new PadButton(position, keypad) { AllowDrop = true };
        pad.MouseRightButtonUp += (_, e) =>
        {
            // A pad with no slot gets no menu. The slot and its id are captured when the menu
            // opens, so every action targets that slot.
            if (pad.Slot is not { } slot) return;
            var id = slot.Id;
            var menu = new ContextMenu { PlacementTarget = pad, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            // Editing is enabled only for a non-empty slot, and unlike the other items it ignores
            // ui.Locked.
            menu.Items.Add(Item("칸 편집…", () => PadEditPopup.Show(this, id), !slot.IsEmpty));
            menu.Items.Add(Item("서랍에서 고르기…",
                () => { Pads.DrawerTarget = id; PadDrawerWindow.Open(); }, !ui.Locked));
            menu.Items.Add(Item("내 음원으로 바꾸기…", () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = $"{Pads.Page.Name} {(position <= 9 ? position.ToString() : ".")}번 칸에 넣을 소리",
                    Filter = AudioFilter
                };
                // The slot changes only when the dialog returns true; cancelling leaves it
                // unchanged.
                if (dialog.ShowDialog(this) == true) Pads.Assign(id, dialog.FileName);
            }, !ui.Locked));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("이름 바꾸기…", () =>
            {
                var input = Prompt.Ask(this, "칸 이름", "효과음 칸 이름", slot.Name);
                // A null answer from the prompt leaves the name unchanged.
                if (input != null) Pads.Rename(id, input);
            }, !ui.Locked && !slot.IsEmpty));
            // Shown only for a custom name. The label falls back from the sound name to the
            // default name.
            if (slot.CustomName != null)
                menu.Items.Add(Item($"이름 원래대로 ({slot.SoundName ?? slot.DefaultName})",
                    () => Pads.ResetName(id), !ui.Locked));
            menu.Items.Add(Item(Pads.Arranging ? "칸 순서 바꾸기 끝내기" : "칸 순서 바꾸기",
                () => Pads.Arranging = !Pads.Arranging,
                !ui.Locked));
            menu.Items.Add(new Separator());
            // Resetting to the default sound needs both a customised slot and a known default
            // path.
            if (slot.IsCustom && slot.DefaultPath != null)
                menu.Items.Add(Item($"기본 소리로 되돌리기 ({slot.DefaultName})",
                    () => Pads.Reset(id), !ui.Locked));
            if (!slot.IsEmpty)
                menu.Items.Add(Item("칸 비우기", () => Pads.Clear(id), !ui.Locked));
            // Only non-library slots that have a file path offer the file-browser item.
            if (slot.Path is { } path && !slot.IsLibrary)
                menu.Items.Add(Item("탐색기에서 보기", () => TrackListView.ShowInExplorer(path), enabled: true));
            menu.IsOpen = true;
            // Marked handled so the right-click goes no further once this menu is open.
            e.Handled = true;
        };
        pad.DragOver += (_, e) =>
        {
            // A pad-reorder drag only moves the drop marker and returns early, before the
            // file-over marker is set.
            if (e.Data.GetDataPresent("CuePlayerPad"))
            {
                PadButton.SetDropAt(pad.Position);
                return;
            }
            // && binds tighter than ||, so both alternatives require the board to be unlocked. A
            // library sound is accepted outright; file drops need at least one audio path. When
            // locked, the result is false, the highlight clears and Effects becomes None.
            var fileDrop = !ui.Locked && e.Data.GetDataPresent("CuePlayerPadSound")
                || (!ui.Locked && DroppedPaths(e) is { } fileDropPaths
                    && fileDropPaths.Any(Formats.IsAudio));
            PadButton.SetFileOver(fileDrop ? pad.Position : null);
            e.Effects = fileDrop ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        pad.DragLeave += (_, _) =>
        {
            PadButton.SetDropAt(null);
            PadButton.SetFileOver(null);
        };
        // Both markers are cleared first so they disappear whatever the drop does. The drop is
        // still marked handled and HideDrop still runs when locked or when nothing matched.
        pad.Drop += (_, e) =>
        {
            PadButton.SetDropAt(null);
            PadButton.SetFileOver(null);
            if (!ui.Locked && pad.Slot is { } target)
            {
                // The checks run in order: pad move, then library sound, then the first audio
                // file.
                if (e.Data.GetData("CuePlayerPad") is int from)
                    Pads.Move(from, target.Id);
                else if (e.Data.GetData("CuePlayerPadSound") is string soundId
                    && Pads.Library.FirstOrDefault(x => x.Id == soundId) is { } sound)
                    Pads.Assign(target.Id, sound);
                else if (DroppedPaths(e) is { } paths
                    && paths.FirstOrDefault(Formats.IsAudio) is { } path)
                    Pads.Assign(target.Id, path);
            }
            e.Handled = true;
            HideDrop();
        };
        return pad;
    }

    /// <summary>
    /// Built fresh on every open, so it reflects the current lock state, page count and page index.
    /// Reordering, page picking and deletion appear only when there is more than one bank; "move
    /// earlier" is disabled on the first bank and "move later" on the last.
    /// </summary>
    internal ContextMenu BuildPageMenu()
    {
        var menu = new ContextMenu();
        var locked = ui.Locked;
        menu.Items.Add(Item("새 뱅크 추가", AddPageAndName, enabled: !locked));
        menu.Items.Add(Item("이 뱅크 복사", Pads.DuplicatePage, enabled: !locked));
        menu.Items.Add(Item("뱅크 이름 바꾸기…", AskPageName, enabled: !locked));
        if (Pads.Pages.Count > 1)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("앞으로 옮기기", () => Pads.MovePage(-1),
                enabled: !locked && Pads.PageIndex > 0));
            menu.Items.Add(Item("뒤로 옮기기", () => Pads.MovePage(1),
                enabled: !locked && Pads.PageIndex < Pads.Pages.Count - 1));
            menu.Items.Add(new Separator());
            var goMenu = new MenuItem { Header = "뱅크 고르기" };
            for (var i = 0; i < Pads.Pages.Count; i++)
            {
                // A per-iteration copy is needed because the C# for-loop variable is shared by
                // every lambda; without it, every item would jump to index Pages.Count.
                var index = i;
                var item = Item($"{i + 1} · {Pads.Pages[i].Name}",
                    () => Pads.GoPage(index), enabled: true);
                item.IsChecked = i == Pads.PageIndex;
                goMenu.Items.Add(item);
            }
            menu.Items.Add(goMenu);
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("이 뱅크 지우기…", () =>
            {
                // Only OK deletes the bank; Cancel or closing the box leaves it.
                var confirm = MessageBox.Show(this,
                    $"'{Pads.Page.Name}' 뱅크를 지울까요? 이 뱅크의 칸 지정 · 칸 편집이 지워져요 (소리 파일은 그대로)",
                    "뱅크 지우기", MessageBoxButton.OKCancel);
                if (confirm == MessageBoxResult.OK) Pads.RemovePage();
            }, enabled: !locked));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("효과음 서랍", PadDrawerWindow.Open));
        return menu;
    }

    /// <summary>
    /// Does nothing when locked; a null prompt result cancels the rename.
    /// </summary>
    internal void AskPageName()
    {
        if (ui.Locked) return;
        var input = Prompt.Ask(this, "뱅크 이름", "행사 순서에 맞게 지어 주세요 (예: 1부 시상식)", Pads.Page.Name);
        if (input != null)
            Pads.RenamePage(input);
    }

    internal void AddPageAndName()
    {
        if (ui.Locked) return;
        // Comparing counts before and after tells whether AddPage actually added a bank; only then
        // is a name requested.
        var before = Pads.Pages.Count;
        Pads.AddPage();
        if (Pads.Pages.Count > before)
            Dispatcher.BeginInvoke(new Action(AskPageName));
    }

    /// <summary>
    /// Rebuilds the bar from scratch on each call. The arrow buttons appear only with two or more
    /// banks. The counter is 1-based, so PageIndex 1 of 3 reads "뱅크 2/3".
    /// </summary>
    void BuildPadPageBar()
    {
        PadPageBar.Children.Clear();
        if (Pads.Pages.Count > 1)
            PadPageBar.Children.Add(PadIconButton("\uE76B", "앞 뱅크 (숫자 패드 /)", Pads.PreviousPage));
        PadPageBar.Children.Add(new TextBlock
        {
            Text = $"뱅크 {Pads.PageIndex + 1}/{Pads.Pages.Count}",
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("SecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 4, 0)
        }.Fs(10.5));
        var pageName = new TextBlock
        {
            Text = Pads.Page.Name,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MinWidth = 60, MaxWidth = 120,
            VerticalAlignment = VerticalAlignment.Center
        }.Fs(12.5);
        var pick = new Button
        {
            Style = Ui.Style("Plain"),
            Content = pageName,
            Padding = new Thickness(2, 0, 2, 0),
            Focusable = false,
            ToolTip = $"효과음 뱅크 {Pads.PageIndex + 1} / {Pads.Pages.Count}: 누르면 뱅크 고르기 · 뱅크 추가 · 이름 바꾸기 · 순서 · 지우기"
        };
        // The bank-name button opens the same menu as BuildPageMenu, dropped below the button.
        pick.Click += (_, _) =>
        {
            var menu = BuildPageMenu();
            menu.PlacementTarget = pick;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        PadPageBar.Children.Add(pick);
        if (Pads.Pages.Count > 1)
            PadPageBar.Children.Add(PadIconButton("\uE76C", "다음 뱅크 (숫자 패드 *)", Pads.NextPage));
    }

    void PadScroll_Wheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel scrolls sideways at half the delta. One notch of 120 moves 60 px, and a
        // positive delta moves left.
        PadScroll.ScrollToHorizontalOffset(PadScroll.HorizontalOffset - e.Delta / 2.0);
        e.Handled = true;
    }

    void PadScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The 1 px slack avoids showing arrows for rounding-level overflow. Hidden, not Collapsed,
        // keeps their layout space.
        var overflow = PadScroll.ExtentWidth > PadScroll.ViewportWidth + 1;
        PadLeft.Visibility = PadRight.Visibility = overflow ? Visibility.Visible : Visibility.Hidden;
        // An arrow dims to 0.35 once the strip is within 1 px of that edge.
        PadLeft.Opacity = PadScroll.HorizontalOffset > 1 ? 1 : 0.35;
        PadRight.Opacity = PadScroll.HorizontalOffset < PadScroll.ScrollableWidth - 1 ? 1 : 0.35;
    }

    void PadDone_Click(object sender, RoutedEventArgs e) => Pads.Arranging = false;
    /// <summary>
    /// Each arrow click pages by 70% of the viewport; a 500 px viewport moves 350 px.
    /// </summary>
    void PadLeft_Click(object sender, RoutedEventArgs e)
        => PadScroll.ScrollToHorizontalOffset(
            PadScroll.HorizontalOffset - PadScroll.ViewportWidth * 0.7);
    void PadRight_Click(object sender, RoutedEventArgs e)
        => PadScroll.ScrollToHorizontalOffset(
            PadScroll.HorizontalOffset + PadScroll.ViewportWidth * 0.7);

    void UpdateTransport()
    {
        PlayGlyph.Data = (System.Windows.Media.Geometry)FindResource(
            Player.IsPlaying ? "PauseIcon" : "PlayIcon");
        // The left margin is 3 px only while the play icon is showing.
        PlayGlyph.Margin = new Thickness(Player.IsPlaying ? 0 : 3, 0, 0, 0);
        // Shuffle wins over the play mode; Continuous with shuffle off shows an empty label.
        var mode = Player.Shuffle ? "셔플"
            : Player.Mode != PlayMode.Continuous ? PlayModeNames.Short(Player.Mode) : "";
        ModeText.Text = mode;
        UpdateTimes();
    }

    void ShowEnding(bool ending, bool last, bool dim)
    {
        // Ending colours the pill orange, or red when last is set; dim drops it to 0.4 opacity.
        // The console pill copies the main pill's background, opacity and text colour but uses its
        // own padding.
        RemainingPill.Background = ending
            ? Palette.Brush(last ? "RedBrush" : "OrangeBrush")
            : System.Windows.Media.Brushes.Transparent;
        RemainingPill.Opacity = dim ? 0.4 : 1;
        RemainingPill.Padding = ending ? new Thickness(8, 1, 8, 2) : new Thickness(0);
        Remaining.Foreground = ending ? System.Windows.Media.Brushes.White
            : Palette.Brush("TextBrush");
        Remaining.FontWeight = ending ? FontWeights.Bold : FontWeights.Normal;
        ConsoleRemainingPill.Background = RemainingPill.Background;
        ConsoleRemainingPill.Opacity = RemainingPill.Opacity;
        ConsoleRemainingPill.Padding = ending ? new Thickness(8, 0, 8, 1) : new Thickness(0);
        ConsoleRemaining.Foreground = Remaining.Foreground;
    }

    // While a track of ours is playing and exactly one is selected, keep the
    // selection on whatever we're actually playing — until the player
    // multi-selects (re-arm then, however they got back to one).
    void FollowSelection()
    {
        var wasPlaying = followed;
        var now = Player.Current;
        followed = now;
        // Nothing moves on the first call, when playback stops, or when the track has not changed;
        // followed is still updated first in every case.
        if (wasPlaying == null || now == null || wasPlaying.Equals(now)) return;
        if (ui.Selection.Count != 1 || !ui.Selection.Contains(wasPlaying.Path)) return;
        if (!ui.VisibleTracks().Any(t => t.Equals(now))) return;
        // The anchor and cursor move with the selection, so a later Shift range starts from the
        // new track.
        ui.Select([now.Path]);
        ui.SelectionAnchor = ui.SelectionCursor = now.Path;
    }

    bool Hidden() => !IsVisible || WindowState == WindowState.Minimized;

    void UpdateFooter()
    {
        // Stamping footerAt here lets UpdateTimes throttle rebuilds to about once per second.
        footerAt = Environment.TickCount64;
        var shown = List.Tracks;
        ListFooter.Visibility = shown.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (shown.Count == 0) return;
        // Ctrl+A / drag-select reads as a work set, not one track, so the footer
        // totals it — the accidental-ctrl+click single stays off this path.
        var picked = shown.Where(t => ui.Selection.Contains(t.Path)).ToList();
        var set = picked.Count >= 2 ? picked : shown;
        // Missing tracks are skipped. An unknown length counts as 0 and adds "+": lengths 200, 150
        // and unknown give "3곡 · 5:50+".
        var lengths = set.Where(t => !t.Missing)
            .Select(t => Player.PlayLength(t, engine.Library.Duration(t.Path)))
            .ToList();
        var secs = lengths.Sum(l => l ?? 0);
        var scope = picked.Count >= 2 ? $"고른 {picked.Count}곡"
            : ui.Search.Trim().Length > 0 ? $"찾은 {shown.Count}곡" : $"{shown.Count}곡";
        ListTotalText.Text = scope + " · " + LongTime(secs) + (lengths.Any(l => l == null) ? "+" : "");
        // The stop line is filled only when SecondsUntilStop returns a value; it shows the
        // wall-clock time that far ahead and the seconds left.
        ListStopText.Text = Player.SecondsUntilStop(engine.Library.Duration) is { } until
            ? DateTime.Now.AddSeconds(until).ToString("tt h:mm", Korean) + " 멈춤 · " + LongTime(until) + " 남음"
            : "";
    }

    static string LongTime(double s)
    {
        // Floors first, then adds an hours field only from 3600 s: 3725 gives "1:02:05" and 125.9
        // gives "2:05".
        var secs = (int)Math.Floor(s);
        return secs >= 3600
            ? $"{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}"
            : $"{secs / 60}:{secs % 60:00}";
    }

    void UpdateTimes()
    {
        if (Environment.TickCount64 - footerAt >= 1000) UpdateFooter();
        var outgoing = Player.Outgoing;
        if (Player.Current == null && outgoing == null)
        {
            Elapsed.Text = Remaining.Text = ConsoleElapsed.Text = ConsoleRemaining.Text = "--:--";
            ShowEnding(false, false, false);
            return;
        }
        var position = Player.Clock.Position;
        // A track that is still fading out supplies the remaining seconds; otherwise it is PlayEnd
        // minus position, clamped at 0.
        var left = outgoing?.Seconds ?? Math.Max(0, Player.PlayEnd - position);
        Elapsed.Text = Formats.Time(position);
        // Without an outgoing track and with zero duration, remaining shows "--:--" instead of a
        // countdown.
        Remaining.Text = outgoing != null || Player.Duration > 0 ? "-" + Formats.Time(left) : "--:--";
        ConsoleElapsed.Text = Elapsed.Text;
        ConsoleRemaining.Text = Remaining.Text;
        var warn = App.Ui.EndWarn;
        // With an outgoing track, any positive warning setting counts as ending. Otherwise the
        // track must be playing, not fading or looping, have a known duration and be within warn
        // seconds of its end.
        var ending = outgoing != null ? warn > 0
            : warn > 0 && Player.IsPlaying && !Player.IsFadingOut && !Player.IsLooping
              && Player.Duration > 0 && left <= warn;
        // The pill turns red within min(5, warn) seconds. Dim is true on odd half-seconds: left
        // 3.7 gives 7, so dimmed; left 3.4 gives 6, so full. The pill therefore blinks every
        // half-second.
        var last = ending && left <= Math.Min(5, warn);
        ShowEnding(ending, last, last && (int)(left * 2) % 2 == 1);
        // While a resume offer stands, the header is refreshed on every tick.
        if (Player.ResumeOffered) UpdateHeader();
    }

    void Play_Click(object sender, RoutedEventArgs e) => ui.TogglePlay();

    // Press and hold vs click: a quick tap fires on mouse-up, a 0.6 s hold fires the
    // hold action, so the two never both trigger.
    void GoLamp_Down(object sender, MouseButtonEventArgs e)
    {
        // Reset first so a stale hold flag or timer from an earlier press cannot leak in. With
        // hold set to "없음", no timer starts and release always counts as a tap.
        goHeld = false;
        goHoldTimer?.Stop();
        if (ui.GoHold == "없음") return;
        goHoldTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(0.6) };
        // The timer stops itself before setting goHeld, so the hold action fires once per press.
        goHoldTimer.Tick += (_, _) => { goHoldTimer?.Stop(); goHeld = true; ui.GoHoldAction(); };
        goHoldTimer.Start();
    }
    void GoLamp_Up(object sender, MouseButtonEventArgs e)
    {
        goHoldTimer?.Stop();
        if (goHeld) { goHeld = false; return; }   // already fired the hold
        ui.GoPress(false);
    }

    string GoTip(int state)
    {
        // State 2 reads as playing, 1 as standby, and any other value as stopped.
        var word = state == 2 ? "재생 중" : state == 1 ? "대기" : "멈춤";
        // The display-only GO with no hold action gets a short tip; only standby adds the Space
        // hint.
        if (ui.GoAction == "보이기만" && ui.GoHold == "없음")
            return state == 1 ? "대기 · Space 누르면 시작" : word;
        var pressHint = ui.GoAction switch
        {
            "재생 / 일시정지"    => state == 2 ? "누르면 일시정지" : "누르면 재생",
            "재생 / 페이드아웃"  => state == 2 ? "누르면 페이드아웃" : "누르면 재생",
            "다음 곡 GO" => state == 2 ? "누르면 다음 곡" : "누르면 재생",
            _ => ""
        };
        var holdHint = ui.GoHold == "없음" ? "" : $"길게 누르면 {ui.GoHold}";
        // Empty parts are dropped before joining, so an unknown GO action or no hold action leaves
        // no stray " · ".
        return string.Join(" · ", new[] { word, pressHint, holdHint }
            .Where(s => s.Length > 0));
    }

    void Previous_Click(object sender, RoutedEventArgs e) => Player.Previous();
    void Next_Click(object sender, RoutedEventArgs e) => Player.Next();
    void Megaphone_Click(object sender, RoutedEventArgs e) => App.ToggleAnnounce();

    void Gear_Click(object sender, RoutedEventArgs e) => App.ShowSettings();

    void PreviewStop_Click(object sender, RoutedEventArgs e)
    {
        // A shown error is dismissed first; only when there is no error does the click stop the
        // preview.
        if (engine.Previewer.Error != null) engine.Previewer.Error = null;
        else engine.Previewer.Stop();
    }

    void UpdatePreview()
    {
        var p = engine.Previewer;
        // The error state forces the strip visible with the message in orange, clears the time and
        // swaps the stop glyph.
        if (p.Error is { } error)
        {
            PreviewStrip.Visibility = Visibility.Visible;
            PreviewTitle.Text = error;
            PreviewTitle.Foreground = Palette.Brush("OrangeBrush");
            PreviewTime.Text = "";
            PreviewStopGlyph.Text = "\uE711";
            return;
        }
        // Without an error, the strip is visible only while a preview kind is set.
        PreviewStrip.Visibility = p.Kind == null ? Visibility.Collapsed : Visibility.Visible;
        PreviewTitle.Text = p.Title;
        PreviewTitle.Foreground = Palette.Brush("TextBrush");
        PreviewTime.Text = Formats.Time(p.Position) + " / " + Formats.Time(p.Duration);
        PreviewStopGlyph.Text = "\uE71A";
    }

    void UpdateMegaphone()
    {
        var announcer = engine.Announcer;
        var busy = announcer.IsBusy;
        OnAirDot.Visibility = announcer.Status == AnnounceStatus.OnAir
            ? Visibility.Visible : Visibility.Collapsed;
        MegaphoneGlyph.Foreground = announcer.Status == AnnounceStatus.OnAir
            ? System.Windows.Media.Brushes.White : Palette.Brush("TextBrush");
        // Stopping the blink resets opacity to 1, so the button cannot stay faded mid-blink.
        if (busy) airBlink.Start(); else { airBlink.Stop(); MegaphoneButton.Opacity = 1; }
        // The next scheduled announcement appears as HH:mm; with none scheduled, the label is
        // empty.
        NextSchedule.Text = announcer.NextSchedule is { } next ? $"{next.Date:HH:mm}" : "";
    }
}
