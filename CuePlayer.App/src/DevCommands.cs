/*
 * When the CUEPLAYER_DEVCMD environment variable is "1", a 150 ms dispatcher timer polls for a
 * command file and runs each of its lines against the main window and the shared App state. A tick
 * reads the file, deletes it and stops the timer. It then runs the lines in order and records one
 * "ok" or "err" result per line. Two state lines are added at the end, the results are written to
 * the output file, and polling resumes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CuePlayer.App.Controls;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>개발용 — 환경변수 CUEPLAYER_DEVCMD=1일 때 Roaming의 devcmd.txt 명령을 받는다.
/// 명령은 파일 두 개로 주고받는다:
///   devcmd.txt — 명령 줄 (key O, key T ctrl, tab 보류, arrange, padpage, padedit 3 …)
///   devcmd.out — 응답: ok/err + 끝나고 앱 상태 스냅샷 (곡·위치·재생 여부·출력 등)</summary>
public static class DevCommands
{
    /// <summary>
    /// The timer and both paths live only in the closure, so no other code can stop this loop.
    /// </summary>
    public static void Start(MainWindow window)
    {
        if (Environment.GetEnvironmentVariable("CUEPLAYER_DEVCMD") != "1") return;
        // Both files sit in the parent directory of AppPaths.Roaming, not inside it.
        var file = Path.Combine(Path.GetDirectoryName(AppPaths.Roaming)!, "devcmd.txt");
        var output = Path.Combine(Path.GetDirectoryName(AppPaths.Roaming)!, "devcmd.out");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += async (_, _) =>
        {
            if (!File.Exists(file)) return;
            string[] lines;
            // If the file is locked or still being written, the read or delete throws and the next
            // tick retries. Deleting it keeps the same commands from running twice.
            try { lines = File.ReadAllLines(file); File.Delete(file); }
            catch { return; }
            timer.Stop(); // 명령을 처리하는 동안은 다음 틱을 막는다
            var results = new System.Collections.Generic.List<string>();
            foreach (var line in lines)
            {
                // Extra spaces are harmless, and blank lines are skipped without producing any
                // result line.
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                // Any exception here, such as a missing argument or a bad number, becomes an "err"
                // line. The lines after it still run.
                try
                {
                    // A word that matches no case falls through and is still reported as "ok".
                    switch (parts[0])
                    {
                        case "key":
                            // Key and modifier names are case-insensitive, and "ctrl" is mapped to
                            // Control. For example, "key T ctrl shift" sends T with Control|Shift.
                            var key = Enum.Parse<Key>(parts[1], true);
                            var mods = ModifierKeys.None;
                            foreach (var part in parts.Skip(2))
                                mods |= Enum.Parse<ModifierKeys>(part == "ctrl" ? "Control" : part, true);
                            window.HandleKey(key, mods, null);
                            break;
                        case "wait":
                            // The await lets the dispatcher keep processing the UI between
                            // commands while polling is stopped.
                            await Task.Delay(int.Parse(parts[1]));
                            break;
                        case "theme":
                            App.Ui.Theme = parts[1] == "light" ? AppTheme.Light : AppTheme.Dark;
                            break;
                        case "artwork":
                            App.Ui.ShowArtwork = parts[1] == "on";
                            break;
                        case "design":
                            // Korean and English aliases are both accepted, and any other word
                            // selects the "한 판" style.
                            App.Ui.WindowStyle = parts[1] switch
                            {
                                "계기판" or "console" => "계기판",
                                "카드" or "cards" => "카드",
                                _ => "한 판"
                            };
                            break;
                        case "pads":
                            App.Ui.PadWindow = parts[1] == "window";
                            if (App.Ui.PadWindow) App.Engine.Pads.Visible = true; // 별도 창으로 옮기면 켜 둔다
                            break;
                        case "tray":
                            App.Tray?.TogglePanel(); // 트레이 패널 토글
                            break;
                        case "announce":
                            App.ToggleAnnounce();
                            break;
                        case "settings":
                            App.ShowSettings(parts.Length > 1 ? parts[1] : null);
                            break;
                        case "gain":
                            // gain, edit and note take 1-based track numbers. An out-of-range
                            // number yields null, so no popup opens, yet the line is still
                            // reported "ok".
                            var g = window.List.Tracks.ElementAtOrDefault(int.Parse(parts[1]) - 1);
                            if (g is not null) GainPopup.Show(window.List, g, false);
                            break;
                        case "edit":
                            var ed = window.List.Tracks.ElementAtOrDefault(int.Parse(parts[1]) - 1);
                            if (ed is not null) TrackEditPopup.Show(window.List, ed, false);
                            break;
                        case "note":
                            var nt = window.List.Tracks.ElementAtOrDefault(int.Parse(parts[1]) - 1);
                            if (nt is not null) NotePopup.Show(window.List, nt, App.Ui.ShownPlaylistID());
                            break;
                        case "pack":
                            Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault()?.DevPack(parts.Length > 1 ? parts[1] : null);
                            break;
                        case "tab":
                            App.Engine.Announcer.Tab = Enum.Parse<AnnounceTab>(parts[1], true);
                            break;
                        case "draft":
                            App.Engine.Announcer.Draft = string.Join(' ', parts.Skip(1));
                            break;
                        case "arrange":
                            // With two numbers the pads are moved. With fewer, arrange mode is
                            // toggled instead.
                            if (parts.Length >= 3) App.Engine.Pads.Move(int.Parse(parts[1]), int.Parse(parts[2]));
                            else App.Engine.Pads.Arranging = !App.Engine.Pads.Arranging;
                            break;
                        case "padpage":
                            if (parts.ElementAtOrDefault(1) == "add") App.Engine.Pads.AddPage();
                            else App.Engine.Pads.GoPage(int.Parse(parts[1]) - 1);
                            break;
                        case "padedit":
                            var padSlot = App.Engine.Pads.Slots.ElementAtOrDefault(int.Parse(parts[1]) - 1);
                            if (padSlot is not null && Application.Current.MainWindow is { } mainWindow) PadEditPopup.Show(mainWindow, padSlot.Id, false);
                            break;
                        case "drawer":
                            PadDrawerWindow.Toggle();
                            break;
                        case "movetab":
                            var lists = App.Engine.Library.Playlists;
                            // Unlike the other commands, movetab uses 0-based playlist indices, so
                            // "movetab 0 2" refers to the first and third playlists. An index out
                            // of range throws and is reported as "err".
                            App.Engine.Library.MovePlaylist(lists[int.Parse(parts[1])].Id, lists[int.Parse(parts[2])].Id);
                            break;
                        case "template":
                            // The dialog is owned by an open AnnounceWindow if one exists,
                            // otherwise by the main window. An unknown template id makes First
                            // throw.
                            var tplWindow = Application.Current.Windows.OfType<AnnounceWindow>().FirstOrDefault()
                                ?? (Window)window;
                            new TemplateDialog(AnnounceTemplate.All.First(t => t.Id == parts[1]), true, App.Engine.Settings)
                            {
                                Owner = tplWindow,
                                Modal = false
                            }.Show();
                            break;
                        case "seek":
                            // Parsing with the invariant culture means "12.5" is read the same
                            // whatever the system locale is.
                            App.Engine.Player.Seek(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
                            break;
                        case "close":
                            // ToList snapshots the window collection first, because closing
                            // windows while enumerating it directly would change it mid-loop.
                            foreach (var w in Application.Current.Windows.OfType<Window>().Where(w => w != window).ToList()) w.Close();
                            break;
                        case "fileassoc":
                            // "register" and any non-"ask" word both call Notify afterwards. "ask"
                            // only queues AskDefaultApp on the dispatcher, so the line is reported
                            // before that call runs.
                            if (parts[1] == "register") { FileAssoc.Register(Environment.ProcessPath); FileAssoc.Notify(); }
                            else if (parts[1] == "ask") window.Dispatcher.BeginInvoke(App.AskDefaultApp);
                            else { FileAssoc.Unregister(); FileAssoc.Notify(); }
                            break;
                    }
                    results.Add("ok " + line);
                }
                catch (Exception ex) { results.Add("err " + line + ": " + ex.Message); }
            }
            var player = App.Engine.Player;
            var routing = App.Engine.Output;
            var audio = App.Engine.Audio;
            // This snapshot reflects the state after every command in the file has run, with the
            // position formatted to one decimal.
            results.Add($"state current={player.Current?.Title} playing={player.IsPlaying} pos={player.Clock.Position:0.0} rate={player.OutputRate}");
            results.Add($"output open={audio.IsOpen} exclusive={audio.Exclusive} failed={audio.ExclusiveFailed} holding={routing.Holding} device={audio.DeviceId ?? "기본"} main={routing.MainName}");
            // The output file is overwritten on each batch, so it holds only the latest results.
            File.WriteAllLines(output, results);
            timer.Start();
        };
        // The first poll happens one interval after Start.
        timer.Start();
    }
}
