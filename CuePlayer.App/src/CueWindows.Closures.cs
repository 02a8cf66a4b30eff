/*
 * Helper objects that hold the state shared by the settings window's remote, relay-pairing and
 * update pages, each with the handlers those pages run. ib redraws the receiver status and the log
 * of received commands from r, and rebuilds the page when Enabled or PhoneAllowed changes. ih
 * keeps the relay link line, the pairing code, its QR image and its countdown in step with relay
 * and a DispatcherTimer. ij rebuilds the update card from u, which it reaches through ii. bmp, bnk
 * and bns remove `watch` from the PropertyChanged event they read, and bnk also stops the timer,
 * so nothing redraws a closed page.
 */
using CuePlayer.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CuePlayer.App;

public sealed partial class SettingsWindow : Window
{
    private sealed partial class ib
    {
        /// <summary>
        /// Rebuilds the status lines and the whole log card on each call, so it can run any number
        /// of times for any change.
        /// </summary>
        internal void bml()
        {
            // Enabled is checked first, so a Problem left from before is not shown while the
            // receiver is off.
            if (!r.Enabled)
            {
                stateTitle.Text = "꺼져 있어요";
                stateTitle.Foreground = Palette.Brush("SecondaryBrush");
                stateNote.Text = "켜기 전에는 아무것도 받지 않아요";
            }
            else if (r.Problem is string problem)
            {
                stateTitle.Text = "받지 못하고 있어요";
                stateTitle.Foreground = Palette.Brush("OrangeBrush");
                stateNote.Text = problem;
            }
            else
            {
                stateTitle.Text = r.Listening ? "받는 중" : "여는 중…";
                stateTitle.Foreground = Palette.Brush(r.Listening ? "GreenBrush" : "SecondaryBrush");
                // The 'tt' pattern puts the culture's AM/PM marker before the hour.
                stateNote.Text = r.LastCommandAt is DateTime at ? $"마지막 명령 {at:tt h:mm:ss}" : "아직 받은 명령이 없어요";
            }
            // i == r.Log.Count - 1 flags the last entry, so that row is built differently from the
            // rows above it.
            var rows = r.Log.Select((l, i) => (UIElement)Ui.Row(l.Text, $"{l.Time:HH:mm:ss} · {l.Peer}", null, i == r.Log.Count - 1, true)).ToList();
            // The rows are built from r.Log in the same order, so Zip pairs each row with its own
            // entry.
            foreach (var (row, line) in rows.Zip(r.Log))
            {
                if (line.Ok) continue;
                // A row comes back either as a Grid or as a StackPanel whose first child is that
                // Grid, and both shapes are handled.
                var grid = row as Grid ?? (Grid)((StackPanel)row).Children[0];
                // 거절한 요청은 제목을 주황으로 칠한다.
                if (grid.Children[0] is StackPanel texts && texts.Children[0] is TextBlock title)
                    title.Foreground = Palette.Brush("OrangeBrush");
            }
            // With an empty log the card still gets one placeholder row.
            if (rows.Count == 0)
                rows.Add(Ui.Row("아직 기록이 없어요", "받은 명령 · 거절한 요청이 시간 · 보낸 곳과 함께 20줄까지 보여요 (토큰은 기록하지 않아요)", null, true, false));
            logBox.Children.Clear();
            logBox.Children.Add(Ui.Card(rows.ToArray()));
        }

        /// <summary>
        /// Status and log changes redraw in place. Enabled and PhoneAllowed rebuild the page later
        /// through the dispatcher, and are skipped while IsTyping reports true.
        /// </summary>
        internal void bmn(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is "Listening" or "Problem" or "Log" or "LastCommandAt")
            {
                bml();
                return;
            }
            if ((e.PropertyName is "Enabled" or "PhoneAllowed") && !blz.IsTyping())
                blz.Dispatcher.BeginInvoke(new Action(bmo));
        }

        internal void bmo()
        {
            // The page is rebuilt only if the remote page is still the one showing, so a page the
            // user has left is not brought back.
            if (blz.current == "remote") blz.Show(blz.current);
        }

        internal void bmp()
        {
            r.PropertyChanged -= watch;
        }
    }

    private sealed class ic
    {
        public List<string>? urls;
        public ib? bmq;

        /// <summary>
        /// Copies the first address only. urls must hold at least one entry.
        /// </summary>
        internal void bmr()
        {
            bmq!.blz.Copy(urls![0]);
        }
    }

    private sealed class ie
    {
        public string? url;
        public ib? bms;

        internal void bmt()
        {
            bms!.blz.Copy(url!);
        }
    }

    private sealed class ih
    {
        public CuePlayer.Core.RemoteControl? r;
        public SettingsWindow? bnd;
        public RemoteRelay? relay;
        public Border? qr;
        public TextBlock? codeText;
        public TextBlock? countdown;
        public TextBlock? linkText;
        public bool linked;
        public StackPanel? pairBox;
        public string? qrFor;
        public Grid? pairRow;
        public PropertyChangedEventHandler? watch;
        public DispatcherTimer? timer;

        internal void bne(bool on)
        {
            // The setting is changed before the page is refreshed, so ShowAfterToggle sees the new
            // value.
            r!.PhoneAllowed = on;
            bnd!.ShowAfterToggle();
        }

        internal void bnf(object sender, RoutedEventArgs e)
        {
            relay!.ClearPairCode();
        }

        /// <summary>
        /// Runs on each timer tick and after each rebuild. It does nothing when there is no pairing
        /// code.
        /// </summary>
        internal void bng()
        {
            if (relay!.PairCode is not { } pair) return;
            // Rounding up shows a code with 0.3 s left as 1 s. 89.2 s left becomes 90 and shows as
            // 1:30. At 0 or less the QR is hidden and the code text is replaced.
            var left = (int)Math.Ceiling((pair.Item2 - DateTime.Now).TotalSeconds);
            qr!.Visibility = left > 0 ? Visibility.Visible : Visibility.Collapsed;
            codeText!.Text = left > 0 ? pair.Item1 : "만료됐어요";
            countdown!.Text = left > 0
                ? $"Cue Remote 앱에서 'QR로 연결'을 누르고 비춰 주세요. 코드를 직접 넣어도 돼요 · {left / 60}:{left % 60:00} 남음"
                : "다시 만들어 주세요";
        }

        internal void bnh()
        {
            string brush;
            if (!linked)
            {
                linkText!.Text = "valritia 계정 연결 필요 (설정 → valritia 계정)";
                brush = "SecondaryBrush";
            }
            else
            {
                // The link states not listed here fall to the orange reconnecting line.
                var (text, color) = relay!.Link switch
                {
                    RemoteRelay.LinkState.Off => ("꺼짐", "SecondaryBrush"),
                    RemoteRelay.LinkState.NoAccount => ("valritia 계정 연결 필요", "SecondaryBrush"),
                    RemoteRelay.LinkState.Connecting => ("연결 중…", "SecondaryBrush"),
                    RemoteRelay.LinkState.Connected => (relay.LastPhone is string phone ? "연결됨 · 최근 " + phone : "연결됨", "GreenBrush"),
                    _ => ("인터넷 다시 연결 중…", "OrangeBrush"),
                };
                linkText!.Text = text;
                brush = color;
            }
            linkText.Foreground = Palette.Brush(brush);
            // The error tooltip appears only while reconnecting. Every other state sets it back to
            // null.
            linkText.ToolTip = relay!.Link == RemoteRelay.LinkState.Reconnecting ? relay.LinkError : null;

            // The header is rebuilt on each call, while pairRow and the qr border are kept and
            // added again, so the QR image survives rebuilds.
            pairBox!.Children.Clear();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(Ui.Text("휴대폰을 이 계정에 연결", 14, "TextBrush", false, false));
            // Once a code exists, the button offers a new one, and pressing it calls MakePairCode
            // either way.
            var make = Ui.Button(relay.PairCode == null ? "QR 만들기" : "새로 만들기", relay.MakePairCode, true, "Outline");
            Grid.SetColumn(make, 1);
            head.Children.Add(make);
            pairBox.Children.Add(head);
            if (relay.PairError is string error)
            {
                var note = Ui.Text(error, 12, "OrangeBrush", false, true);
                note.Margin = new Thickness(0, 6, 0, 0);
                pairBox.Children.Add(note);
            }
            if (relay.PairCode is { } pair)
            {
                // 코드가 바뀌었을 때만 QR을 다시 그린다.
                if (qrFor != pair.Item1)
                {
                    qrFor = pair.Item1;
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream at EndInit, and Freeze makes the bitmap
                    // unchangeable after that.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = new MemoryStream(RemoteRelay.QrPng(RemoteRelay.PairLink(pair.Item1), 8));
                    bitmap.EndInit();
                    bitmap.Freeze();
                    var image = new Image { Source = bitmap, Width = 132, Height = 132 };
                    // Nearest-neighbour scaling keeps the QR modules square-edged at 132 px.
                    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
                    qr!.Child = image;
                }
                pairBox.Children.Add(pairRow);
                // Fills in the code and countdown right away instead of waiting for the next tick.
                bng();
            }
        }

        internal void bni(object? sender, EventArgs e)
        {
            bng();
        }

        internal void bnj(object? sender, PropertyChangedEventArgs e)
        {
            // Every relay property except Watchers triggers a full rebuild.
            if (e.PropertyName != "Watchers") bnh();
        }

        internal void bnk()
        {
            relay!.PropertyChanged -= watch;
            timer!.Stop();
        }
    }

    private sealed class ii
    {
        public UpdateService? u;
        public SettingsWindow? bnl;
        public (string Name, string Desc)[]? keys;

        internal void bnm()
        {
            // engine.IsBusy is read at the moment of the click and passed to Install.
            u!.Install(bnl!.engine.IsBusy);
        }

        internal void bnn(bool on)
        {
            u!.AutoCheck = on;
        }

        internal FrameworkElement bno((string Name, string Desc) k, int i)
        {
            // Only the last key row is flagged as last.
            return Ui.Row(k.Desc, null, Ui.Text(k.Name, 13, "SecondaryBrush", false, false), i == keys!.Length - 1, false);
        }
    }

    private sealed class ij
    {
        public StackPanel? card;
        public PropertyChangedEventHandler? watch;
        public ii? bnp;

        internal void bnq()
        {
            card!.Children.Clear();
            // Checked in priority order. With Progress 0.4 and a version available, the title is
            // still the downloading one. A negative Progress means no download is running.
            string title = bnp!.u!.Progress >= 0 ? "받는 중…"
                : bnp.u.Checking ? "확인하는 중…"
                : bnp.u.Available is string version ? "새 버전 " + version + "이 나왔어요"
                : bnp.u.CheckedAt == null ? "업데이트 확인" : "최신 버전이에요";
            // An error replaces any other note. Otherwise the note is either the install hint (an
            // update exists and no download is running) or the last check time, with the date
            // shown only when it is not today.
            string? note = bnp.u.Error;
            if (note == null)
            {
                if (bnp.u.Available != null && bnp.u.Progress < 0)
                    note = "재생과 방송을 멈춘 다음 누르세요. 끝나면 앱이 다시 켜져요";
                else if (bnp.u.CheckedAt is DateTime at)
                    note = "마지막 확인 " + (at.Date == DateTime.Today ? at.ToString("tt h:mm") : at.ToString("M월 d일 tt h:mm"));
            }
            FrameworkElement action;
            // Same order as the title: a progress bar from 0 to 1, a check button that is disabled
            // while checking, or the install button.
            if (bnp.u.Progress >= 0)
                action = new ProgressBar { Width = 90, Height = 6, Maximum = 1, Value = bnp.u.Progress };
            else if (bnp.u.Available == null)
                action = Ui.Button("확인", bnp.u.Check, !bnp.u.Checking, "Outline");
            else
                action = Ui.Button("지금 업데이트", () => bnp.u.Install(bnp.bnl!.engine.IsBusy), true, "Outline");
            card.Children.Add(Ui.Row(title, note, action, false, true));
            // Release notes and the divider after them appear only when a newer version is
            // available and it has notes.
            if (bnp.u.Available != null && bnp.u.Notes.Length != 0)
            {
                var notes = new StackPanel { Margin = new Thickness(0, -4, 0, 10) };
                foreach (var line in bnp.u.Notes)
                    notes.Children.Add(Ui.Text("· " + line, 12, "SecondaryBrush", false, true));
                card.Children.Add(notes);
                card.Children.Add(new Border { Height = 1, Background = Palette.Brush("StrokeBrush"), Margin = new Thickness(0, 0, -16, 0) });
            }
            card.Children.Add(Ui.Row("자동으로 확인", "켜 두면 새 버전이 나왔을 때 여기와 메인 창에 알려 줘요. 설치는 누를 때만",
                Ui.Switch(bnp.u.AutoCheck, on => bnp.u.AutoCheck = on, true), true, false));
        }

        internal void bnr(object? sender, PropertyChangedEventArgs e)
        {
            // An AutoCheck change alone leaves the card as it is. Every other property change
            // rebuilds it.
            if (e.PropertyName != "AutoCheck") bnq();
        }

        internal void bns()
        {
            bnp!.u!.PropertyChanged -= watch;
        }
    }
}
