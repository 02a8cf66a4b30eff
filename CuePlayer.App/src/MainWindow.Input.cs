/*
 * Turns the main window's mouse, drag-and-drop, keyboard and close events into calls on the
 * player, pads, UI state and audio engine. Right-clicking the gear builds a fresh context menu
 * each time, so its check marks are read from current state and each click runs a captured action
 * through Item. Drag events feed a guard object and a timer so the drop overlay is torn down when
 * the drag ends, leaves or the window's activation changes. The real drop is handed to
 * ui.DropData. Keystrokes are normalized in OnPreviewKeyDown and routed through HandleKey, which
 * is public and can be called directly with explicit modifiers. Closing is always cancelled and
 * becomes either a hide to the tray or a full quit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using TextBox = System.Windows.Controls.TextBox;
using CuePlayer.App.Controls;
using CuePlayer.Core;
using CuePlayer.Core.Audio;

namespace CuePlayer.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handling the event stops it from bubbling further. Rebuilding the menu on every click means
    /// each IsChecked value reflects the state at that moment.
    /// </summary>
    private void Gear_RightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var menu = new ContextMenu { PlacementTarget = GearButton, Placement = PlacementMode.Top };

        var modes = new MenuItem { Header = "재생 방식" };
        // Each play mode gets its own item. The foreach variable is fresh per iteration, so every
        // lambda sets its own mode rather than the last one.
        foreach (var mode in Enum.GetValues<PlayMode>())
        {
            var m = Item(PlayModeNames.Raw(mode), () => Player.Mode = mode);
            m.IsChecked = Player.Mode == mode;
            modes.Items.Add(m);
        }
        menu.Items.Add(modes);

        var shuffle = Item("셔플", () => Player.Shuffle = !Player.Shuffle);
        shuffle.IsChecked = Player.Shuffle;
        menu.Items.Add(shuffle);

        var crossfade = new MenuItem { Header = "곡 넘어갈 때 겹치기" };
        // These are fixed crossfade presets in seconds, and 0 is labelled as off. The check uses a
        // 0.01 tolerance because Crossfade is a double: 2.004 checks "2초", while a value such as 4
        // checks no item.
        foreach (var seconds in new[] { 0d, 1d, 2d, 3d, 5d, 8d })
        {
            var m = Item(seconds == 0d ? "끔 (딱 이어서)" : $"{seconds:0}초", () => Player.Crossfade = seconds);
            m.IsChecked = Math.Abs(Player.Crossfade - seconds) < 0.01;
            crossfade.Items.Add(m);
        }
        menu.Items.Add(crossfade);

        var output = new MenuItem { Header = "메인 출력" };
        // A null MainId means following the system default output. Each device item is checked by
        // comparing its Id with MainId.
        var followDefault = Item("윈도우 기본 출력 따라가기", () => engine.Output.MainId = null);
        followDefault.IsChecked = engine.Output.MainId == null;
        output.Items.Add(followDefault);
        foreach (OutputDevice device in engine.Output.Devices)
        {
            var m = Item(device.Name, () => engine.Output.MainId = device.Id);
            m.IsChecked = engine.Output.MainId == device.Id;
            output.Items.Add(m);
        }
        menu.Items.Add(output);

        var exclusive = Item("다른 앱 소리 막기 (원음)", () => engine.Output.Exclusive = !engine.Output.Exclusive);
        exclusive.IsChecked = engine.Output.Exclusive;
        menu.Items.Add(exclusive);
        menu.Items.Add(new Separator());

        var padsVisible = Item("효과음 패드 보이기", () => Pads.Visible = !Pads.Visible);
        padsVisible.IsChecked = Pads.Visible;
        menu.Items.Add(padsVisible);

        // Clicking moves to Dark from any theme other than Dark, and to Light only from Dark. The
        // item is checked only while the theme is Light.
        var light = Item("라이트 화면", () => ui.Theme = ui.Theme != AppTheme.Dark ? AppTheme.Dark : AppTheme.Light);
        light.IsChecked = ui.Theme == AppTheme.Light;
        menu.Items.Add(light);

        var onTop = Item("항상 위에 띄우기", () => ui.FloatOnTop = !ui.FloatOnTop);
        onTop.IsChecked = ui.FloatOnTop;
        menu.Items.Add(onTop);

        // InputGestureText only displays the shortcut. The Ctrl+L key itself is handled in
        // HandleKey.
        var locked = Item("잠금", () => ui.Locked = !ui.Locked, true, "Ctrl+L");
        locked.IsChecked = ui.Locked;
        menu.Items.Add(locked);
        menu.Items.Add(new Separator());

        menu.Items.Add(Item("모니터 창", App.ToggleMonitor, true, "Ctrl+Shift+M"));
        // Each click does only one step. It first turns on ui.PadWindow, then makes hidden pads
        // visible, and only when both already hold does it toggle the pad window.
        menu.Items.Add(Item("효과음 창", () =>
        {
            if (!ui.PadWindow) { ui.PadWindow = true; return; }
            if (!Pads.Visible) { Pads.Visible = true; return; }
            App.TogglePads();
        }));
        menu.Items.Add(Item("효과음 서랍", PadDrawerWindow.Toggle));
        menu.Items.Add(Item("사회자 시계", PresenterClockWindow.Toggle, true, "Ctrl+Shift+T"));
        menu.Items.Add(Item("사회자에게 글…", HostMessageWindow.Open, true, "Ctrl+Shift+E"));
        menu.Items.Add(Item("믹서 미터", MixerMeterWindow.Toggle, true, "Ctrl+Shift+X"));
        menu.Items.Add(new Separator());

        // The import items are disabled while locked. PickFiles checks the lock again because
        // Ctrl+O reaches it without the menu.
        menu.Items.Add(Item("곡 파일 가져오기…", PickFiles, !ui.Locked, "Ctrl+O"));
        menu.Items.Add(Item("폴더 가져오기…", PickFolder, !ui.Locked));
        menu.Items.Add(Item("파일 변환 · CD 가져오기…", () => ConvertWindow.Open(null)));
        menu.Items.Add(new Separator());

        menu.Items.Add(Item("의견 보내기…", FeedbackWindow.Open));
        menu.IsOpen = true;
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, so GetValueOrDefault treats a cancelled or null result
    /// as false. The chosen files are added to whatever playlist ui.DropTarget() names.
    /// </summary>
    internal void PickFiles()
    {
        if (ui.Locked) return;
        var dialog = new OpenFileDialog
        {
            Title = "플레이리스트로 가져오기",
            Filter = AudioFilter,
            Multiselect = true,
        };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            ui.AddAndPlay(dialog.FileNames, ui.DropTarget(), true, null, false);
    }

    internal void PickFolder()
    {
        if (ui.Locked) return;
        var dialog = new OpenFolderDialog
        {
            Title = "플레이리스트로 가져오기 (하위 폴더마다 하나)",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            ui.AddAndPlay(dialog.FolderNames, ui.DropTarget(), true, null, false);
    }

    /// <summary>
    /// Returns null rather than an empty list when the data has no file-drop format.
    /// </summary>
    private static List<string>? DroppedPaths(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        return ((string[])e.Data.GetData(DataFormats.FileDrop)).ToList();
    }

    /// <summary>
    /// The Cleared handler removes every drop indicator: the timer, the overlay, the drop bar, pad
    /// highlights and the list's own marker. The timer calls Check, and activation changes and
    /// button-free mouse moves call Clear, so the overlay goes away even when no DragLeave or Drop
    /// arrives.
    /// </summary>
    private void SetupDropGuard()
    {
        dropGuard.Cleared += () =>
        {
            dropTimer.Stop();
            HideDrop();
            DropBar.Hide();
            PadButton.SetDropAt(null);
            PadButton.SetFileOver(null);
            List.ClearFileDrop();
        };
        dropTimer.Tick += (_, _) => dropGuard.Check();
        Activated += (_, _) => dropGuard.Clear();
        Deactivated += (_, _) => dropGuard.Clear();
        PreviewMouseMove += (_, e) =>
        {
            // A mouse move with both buttons up while the guard is active means the drag has
            // already ended.
            if (dropGuard.Active && e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
                dropGuard.Clear();
        };
    }

    protected override void OnDragEnter(DragEventArgs e) => ShowDrop(e);

    protected override void OnDragOver(DragEventArgs e) => ShowDrop(e);

    /// <summary>
    /// Leaving goes through the guard so that the same Cleared handler does all the cleanup.
    /// </summary>
    protected override void OnDragLeave(DragEventArgs e) => dropGuard.Clear();

    private void ShowDrop(DragEventArgs e)
    {
        // Seen marks the drag as still alive on every enter and over. The timer is started only
        // once per drag.
        dropGuard.Seen();
        if (!dropTimer.IsEnabled) dropTimer.Start();

        // Internal tab and pad drags are allowed to move unless locked, and they never show the
        // file overlay.
        if (e.Data.GetDataPresent(TabDragFormat) || e.Data.GetDataPresent("CuePlayerPad"))
        {
            e.Effects = ui.Locked ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
            return;
        }
        // A drag without file-drop data is refused, and so is any file drop while locked.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || ui.Locked)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;

        // When the list draws its own drop marker, the window overlay is hidden so that two
        // indicators don't show at once.
        if (List.FileDropShown)
        {
            if (DropBox.Visibility == Visibility.Visible) HideDrop();
            return;
        }

        var target = DropTargetAt(e.GetPosition(this), null);
        // DragOver fires repeatedly, so the overlay text is rebuilt only when the target under the
        // pointer changes.
        if (DropBox.Visibility == Visibility.Visible && target == dropShownFor) return;
        dropShownFor = target;

        var newList = target == "cueplayer-new-playlist";
        LightNewList(newList);
        var onPlaylist = !newList && target != null;

        string? name = null;
        if (!newList)
        {
            // When the pointer is not over a playlist, the name falls back to ui.DropTarget(). The
            // name is null if no playlist has that id.
            var id = target ?? ui.DropTarget();
            name = id != null ? Lib.Playlist(id)?.Name : null;
        }

        var paths = e.Data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
        // The folder-named title appears only when the pointer is not over a playlist, at least
        // one path is dropped and every path is an existing directory. For example, two folders
        // dropped on an empty area give "폴더 이름으로…", while a folder plus a file gives the add or
        // new-playlist wording.
        DropTitle.Text = onPlaylist || paths.Length == 0 || !paths.All(Directory.Exists)
            ? name != null ? "‘" + name + "’에 추가" : "새 플레이리스트로 만들기"
            : "폴더 이름으로 새 플레이리스트 만들기";
        // Checks whether something is playing first, and only then the PlayOnAdd setting.
        DropNote.Text = Player.IsPlaying ? "지금 나오는 곡은 계속 재생돼요"
                      : ui.PlayOnAdd ? "놓으면 넣은 곡부터 바로 재생"
                      : "놓으면 넣어 두기 (Space 로 시작)";
        DropBox.Visibility = Visibility.Visible;
    }

    private void HideDrop()
    {
        DropBox.Visibility = Visibility.Collapsed;
        LightNewList(false);
    }

    protected override void OnDrop(DragEventArgs e)
    {
        // The guard is cleared before the data is handled so that every indicator is gone. The
        // target is recomputed at the drop position.
        dropGuard.Clear();
        HideDrop();
        ui.DropData(e.Data, DropTargetAt(e.GetPosition(this), null));
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // With an IME active or Alt held, e.Key reports ImeProcessed or System. Taking the
        // underlying key lets shortcuts work in Korean input mode and with Alt.
        var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey
            : e.Key == Key.System ? e.SystemKey : e.Key;
        // Escape first cancels an active drag overlay, then closes open popups. Only if neither
        // applies does it reach HandleKey.
        if (key == Key.Escape)
        {
            var dropWasShown = dropGuard.Active;
            dropGuard.Clear();
            if (dropWasShown)
            {
                e.Handled = true;
                return;
            }
            if (RemotePopup.IsOpen || FaderPopup.IsOpen)
            {
                RemotePopup.IsOpen = false;
                FaderPopup.IsOpen = false;
                e.Handled = true;
                return;
            }
        }
        if (HandleKey(key, Keyboard.Modifiers, Keyboard.FocusedElement as TextBox)) e.Handled = true;
    }

    /// <summary>
    /// The pattern combinators bind inside the is, so this reads as: pads hidden AND the key is a
    /// pad key. The 0 keys, Subtract and Add are not included, so they still act while pads are
    /// hidden.
    /// </summary>
    public static bool PadKeyMuted(Key key, bool padsVisible) =>
        !padsVisible && key is >= Key.D1 and <= Key.D9 or >= Key.NumPad1 and <= Key.NumPad9 or
                               Key.Multiply or Key.Decimal or Key.Divide or Key.OemPeriod;

    /// <summary>
    /// Returns true when the key is consumed. The order matters: global shortcuts, then yielding to
    /// a focused text box, then selection and loop keys, then unmodified keys.
    /// </summary>
    public bool HandleKey(Key key, ModifierKeys mods, TextBox? focusedBox = null)
    {
        // Requires exactly Control, so Ctrl+Shift+L does not match Ctrl(Key.L).
        bool Ctrl(Key k) => key == k && mods == ModifierKeys.Control;

        // While a modal dialog runs on this thread, no shortcut is handled.
        if (ComponentDispatcher.IsThreadModal) return false;
        if (key == Key.T && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { PresenterClockWindow.Toggle(); return true; }
        if (key == Key.E && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { HostMessageWindow.Open(); return true; }
        if (key == Key.X && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { MixerMeterWindow.Toggle(); return true; }
        if (Ctrl(Key.L))
        {
            ui.Locked = !ui.Locked;
            return true;
        }
        if (Ctrl(Key.F)) { OpenSearch(); return true; }
        if (Ctrl(Key.N)) { ui.NewPlaylist(); return true; }
        if (Ctrl(Key.O)) { PickFiles(); return true; }
        if (Ctrl(Key.B)) { App.ToggleAnnounce(); return true; }
        if (Ctrl(Key.OemComma)) { App.ShowSettings(null); return true; }
        if (key == Key.M && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { App.ToggleMonitor(); return true; }

        // 포커스가 글상자에 있으면 단축키는 양보한다 — 검색창에서 Esc 는 글자를 지우고 숨긴 뒤 목록으로 돌아간다
        if (focusedBox != null)
        {
            if (key == Key.Escape && focusedBox == SearchBox)
            {
                SearchBox.Text = "";
                CloseSearch();
                List.Focus();
                return true;
            }
            return false;
        }

        // The arguments map P to (null, true), Up to (true, false) and Down to (false, false).
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && key is Key.Up or Key.Down or Key.P)
        {
            PresenterClockWindow.PrompterKey(
                key == Key.P ? null : key == Key.Up, key == Key.P);
            return true;
        }

        if (mods == ModifierKeys.Shift && key is Key.Up or Key.Down)
        {
            ui.ExtendSelection(key == Key.Down ? 1 : -1);
            return true;
        }
        if (Ctrl(Key.A)) { ui.SelectAll(); return true; }

        // Ctrl is allowed here, but Alt or Shift blocks removal. Nothing happens with an empty
        // selection.
        if ((key is Key.Back or Key.Delete) && (mods & (ModifierKeys.Alt | ModifierKeys.Shift)) == 0 && ui.Selection.Count > 0)
        {
            ui.RemoveSelected();
            return true;
        }

        // Ctrl+[ and Ctrl+] are consumed even while locked, so they never fall through to the
        // unmodified [ and ] cases.
        if (Ctrl(Key.OemOpenBrackets)) { if (!ui.Locked) Player.ClearLoopStart(); return true; }
        if (Ctrl(Key.OemCloseBrackets)) { if (!ui.Locked) Player.ClearLoopEnd(); return true; }
        if (Ctrl(Key.Left)) { Player.Previous(); return true; }
        if (Ctrl(Key.Right)) { Player.Next(); return true; }
        if (mods != ModifierKeys.None) return false;

        // Muted pad keys return true so they are swallowed rather than passed on.
        if (PadKeyMuted(key, Pads.Visible)) return true;

        switch (key)
        {
            case Key.Space:
                // While locked and playing, Space fades out instead of toggling playback.
                if (ui.Locked && Player.IsPlaying) Player.FadeOut();
                else ui.TogglePlay();
                break;
            case Key.Enter:
                ui.PlaySelected();
                PressFx.Flash("Enter");
                break;
            case Key.Escape:
                if (ui.AnnounceOpen) App.ToggleAnnounce();
                else { Player.StopAndEnd(); Pads.StopAllNow(); }
                break;
            case Key.Down: ui.MoveSelection(1); break;
            case Key.Up: ui.MoveSelection(-1); break;
            case Key.Left: Player.Skip(-5); break;
            case Key.Right: Player.Skip(5); break;
            case Key.F or Key.Subtract: Player.FadeOut(); PressFx.Flash("−"); break;
            // Digit keys are consecutive enum values, so D3 minus D0 gives pad 3. The decimal keys
            // trigger pad 10.
            case >= Key.D1 and <= Key.D9: Pads.TriggerAt(key - Key.D0); PressFx.Flash($"{key - Key.D0}"); break;
            case >= Key.NumPad1 and <= Key.NumPad9: Pads.TriggerAt(key - Key.NumPad0); PressFx.Flash($"{key - Key.NumPad0}"); break;
            case Key.D0 or Key.NumPad0: Pads.StopAll(); PressFx.Flash("0"); break;
            case Key.Decimal or Key.OemPeriod: Pads.TriggerAt(10); PressFx.Flash("."); break;
            case Key.Add or Key.D: Player.ToggleBackground(); PressFx.Flash("+"); break;
            case Key.Divide:
                // With a single page the key does nothing but is still reported as handled.
                if (Pads.Pages.Count <= 1) break;
                Pads.PreviousPage();
                PressFx.Flash("/");
                break;
            case Key.Multiply:
                if (Pads.Pages.Count <= 1) break;
                Pads.NextPage();
                PressFx.Flash("*");
                break;
            case Key.P:
                // Previews the first visible selected track, or the current track when nothing
                // visible is selected.
                var track = ui.VisibleTracks().FirstOrDefault(t => ui.Selection.Contains(t.Path)) ?? Player.Current;
                if (track != null) engine.Previewer.Toggle(track, Player.StartPoint(track));
                break;
            case Key.I: if (!ui.Locked) Player.SetInPoint(); break;
            case Key.O: if (!ui.Locked) Player.SetOutPoint(); break;
            case Key.S:
                if (ui.Locked) break;
                // If no visible track is selected, the current track is used. The list is redrawn
                // to show the changed marks.
                var paths = ui.VisibleTracks().Where(t => ui.Selection.Contains(t.Path)).Select(t => t.Path).ToList();
                if (paths.Count == 0 && Player.Current is { } cur) paths.Add(cur.Path);
                Player.ToggleStopAfter(paths);
                List.InvalidateVisual();
                break;
            case Key.OemOpenBrackets: if (!ui.Locked) Player.SetLoopStart(); break;
            case Key.OemCloseBrackets: if (!ui.Locked) Player.SetLoopEnd(); break;
            case Key.OemPipe or Key.OemBackslash: if (!ui.Locked) Player.ClearCurrentLoop(); break;
            // Unhandled keys return false so WPF processes them normally.
            default: return false;
        }
        return true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is always cancelled. The window then either shuts down for session end, hides to
        // the tray, or quits through App.Quit.
        e.Cancel = true;                                // 창을 실제로 닫지 않고 숨김
        if (App.IsSessionEnding) { Application.Current.Shutdown(); return; }
        if (App.Tray != null && engine.KeepsRunning)
        {
            App.ClosePads();
            Hide();
            // The hint picks the first reason that holds: playback, then a busy announcer, then
            // waiting for scheduled broadcasts.
            var still = Player.IsPlaying ? "음악이 계속 나가요"
                      : engine.Announcer.IsBusy ? "방송이 계속 나가요"
                      : "예약 방송을 기다려요";
            TrayHintWindow.Show("CuePlayer 가 알림 영역에서 계속 실행 중이에요",
                still + ". 오른쪽 아래 알림 영역 아이콘에서 다시 열거나 끝낼 수 있어요. 여기를 누르면 다시 열려요.");
        }
        else App.Quit();
    }

    private static MenuItem Item(string header, Action click, bool enabled = true, string? gesture = null)
    {
        // A null gesture becomes empty text. The gesture is only displayed and does not bind a
        // shortcut.
        var m = new MenuItem { Header = header, IsEnabled = enabled, InputGestureText = gesture ?? "" };
        m.Click += (_, _) => click();
        return m;
    }
}
