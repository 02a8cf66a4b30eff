using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.App;

/// <summary>The 화면 and 원격 조작 pages, and the small parts the other pages share.</summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Every control on this page writes its setting as soon as it changes. Text size is also
    /// applied at once through TextSize.Apply, so the new size shows before the window is closed.
    /// </summary>
    void Display(StackPanel p)
    {
        p.Children.Add(Ui.Header("화면"));
        p.Children.Add(Ui.Card(
            Ui.Row("테마", null,
                Ui.Picker<AppTheme>([(AppTheme.Dark, "다크"), (AppTheme.Light, "라이트")], ui.Theme, t => ui.Theme = t, 140, true)),
            Ui.Row("디자인", "한 판은 지금 곡 카드를 곡 목록에 합쳐요. 계기판은 한 판에 플레이리스트를 위에 고정해요",
                Ui.Picker<string>([("카드", "카드"), ("한 판", "한 판"), ("계기판", "계기판")], ui.WindowStyle, s => ui.WindowStyle = s, 140, true)),
            Ui.Row("플레이리스트 자리", null,
                Ui.Picker<string>([("top", "위"), ("left", "왼쪽"), ("right", "오른쪽")], ui.PlaylistPlacement, s => ui.PlaylistPlacement = s, 140, true)),
            Ui.Row("진행바", "파형은 곡마다 처음 한 번 읽어 둬요",
                Ui.Picker<bool>([(false, "파형"), (true, "막대")], ui.PlainBar, v => ui.PlainBar = v, 140, true)),
            Ui.Row("글자 크기", null,
                Ui.Picker<int>(TextScale.Steps.Select(s => (s, TextScale.Label(s))).ToList(), ui.TextPercent,
                    v => { ui.TextPercent = v; TextSize.Apply(v); }, 140, true)),
            Ui.Row("앨범 그림", null, Ui.Switch(ui.ShowArtwork, on => ui.ShowArtwork = on, true)),
            Ui.Row("효과음 칸", null, PadPlaceToggle()),
            Ui.Row("항상 위", "다른 창에 가려지지 않게", Ui.Switch(ui.FloatOnTop, on => ui.FloatOnTop = on, true)),
            Ui.Row("잠금 (Ctrl+L)", "곡 목록과 설정을 바꾸지 못하게 해요", Ui.Switch(ui.Locked, on => ui.Locked = on, true)),
            Ui.Row("재생 중 Space", null,
                Ui.Picker<string>(UiState.GoActions.Select(a => (a, a)).ToList(), ui.GoAction, a => ui.GoAction = a, 170, true)),
            Ui.Row("홀드 단추", null,
                Ui.Picker<string>(UiState.GoHolds.Select(a => (a, a)).ToList(), ui.GoHold, a => ui.GoHold = a, 170, true), true)));

        p.Children.Add(Ui.Header("사회자 시계"));
        // These two settings live in engine.Settings rather than ui. The bright switch starts off
        // when "hostClockBright" has never been saved. Both values go through
        // PresenterClockWindow's setters.
        p.Children.Add(Ui.Card(
            Ui.Row("밝게", "밝은 곳에서는 흰 바탕으로",
                Ui.Switch(engine.Settings.Get<bool>("hostClockBright", false), PresenterClockWindow.SetBright, true)),
            Ui.Row("대본 글자", null,
                Ui.Picker<HostScriptSize>(HostScriptSizes.All.Select(s => (s, s.Label())).ToList(),
                    HostScriptSizes.Parse(engine.Settings.Get<string>("hostScriptSize")), PresenterClockWindow.SetScriptSize, 140, true), true)));
    }

    void RemoteSection(StackPanel p)
    {
        var r = App.Remote;
        p.Children.Add(Ui.Header("원격 조작 (HTTP)"));
        var stateTitle = Ui.Text("", 13.5);
        var stateNote = Ui.Text("", 12, "SecondaryBrush", false, true);
        var logBox = new StackPanel();
        // The on switch is the card's last row only while remote is off, because nothing else
        // follows it then.
        var rows = new List<UIElement>
        {
            Ui.Row("원격 조작 켜기", "Companion · Stream Deck 같은 프로그램이 HTTP 로 조작해요",
                Ui.Switch(r.Enabled, on => { r.Enabled = on; ShowAfterToggle(); }, true), !r.Enabled),
        };
        if (r.Enabled)
        {
            // Only 1 to 65535 is accepted. Text like "0", "70000" or "abc" is replaced with the
            // current port.
            var port = Ui.Field(r.Port.ToString(), "", 90);
            // A new port redraws the page, so the address and 복사 follow it.
            void setPort() { int was = r.Port; if (int.TryParse(port.Text, out var n) && n is > 0 and < 65536) r.Port = n; port.Text = r.Port.ToString(); if (r.Port != was) Show(current); }
            // Enter and losing focus both apply the port. The second call finds no change and does
            // not redraw.
            port.KeyDown += (_, e) => { if (e.Key == Key.Enter) setPort(); };
            port.LostKeyboardFocus += (_, _) => setPort();
            // With Lan, every local address is listed. Otherwise only loopback is listed, so the
            // shown addresses match where requests are taken from.
            var hosts = r.ReceiveFrom == RemoteControl.Scope.Lan ? RemoteControl.LocalAddresses() : ["127.0.0.1"];
            var urls = hosts.Select(h => $"http://{h}:{r.Port}/").ToList();
            // The masked token is always 12 dots, whatever the token's real length.
            var token = Ui.Text(showToken ? r.Token : new string('•', 12), 13, "TextBrush");
            token.FontFamily = new FontFamily("Consolas");
            rows.Add(Ui.Row("상태", null, new StackPanel { Children = { stateTitle, stateNote } }));
            rows.Add(Ui.Row("받는 곳", null,
                Ui.Picker(Enum.GetValues<RemoteControl.Scope>().Select(s => (s, RemoteControl.Label(s))).ToList(), r.ReceiveFrom,
                    s => { r.ReceiveFrom = s; Show(current); }, 160, true)));
            rows.Add(Ui.Row("포트", null, port));
            // 복사 takes the first address. The button is disabled when the list is empty, so
            // urls[0] is never read then.
            rows.Add(Ui.Row("주소", string.Join("\n", urls), Ui.Button("복사", () => Copy(urls[0]), urls.Count > 0, "Outline")));
            rows.Add(Ui.Row("토큰", "HTTP 요청의 Authorization: Bearer 에 넣어요", Ui.Horizontal(8, token,
                Ui.Button(showToken ? "숨기기" : "보기", () => { showToken = !showToken; Show(current); }, true, "Outline"),
                Ui.Button("복사", () => Copy(r.Token), true, "Outline"),
                Ui.Button("새로 만들기", () => { r.RegenerateToken(); Show(current); }, true, "Outline"))));
            rows.Add(Ui.Row("방송도 받기", "원격으로 안내 방송을 내보낼 수 있게 해요",
                Ui.Switch(r.AnnounceAllowed, on => r.AnnounceAllowed = on, true), true));
        }
        p.Children.Add(Ui.Card(rows.ToArray()));
        if (r.Enabled)
        {
            p.Children.Add(Ui.Header("받은 명령"));
            p.Children.Add(logBox);
        }

        // Updates the status and the log in place, without rebuilding the page. A Problem takes
        // precedence over the listening state.
        void State()
        {
            if (r.Problem is string problem)
            {
                stateTitle.Text = "받지 못하고 있어요";
                stateTitle.Foreground = Palette.Brush("OrangeBrush");
                stateNote.Text = problem;
            }
            else
            {
                stateTitle.Text = r.Listening ? "받는 중" : "여는 중…";
                stateTitle.Foreground = Palette.Brush(r.Listening ? "GreenBrush" : "SecondaryBrush");
                // "tt" uses the current culture's AM/PM designator.
                stateNote.Text = r.LastCommandAt is DateTime at ? $"마지막 명령 {at:tt h:mm:ss}" : "아직 받은 명령이 없어요";
            }
            var lines = r.Log.Select((l, i) => (UIElement)Ui.Row(l.Text, $"{l.Time:HH:mm:ss} · {l.Peer}", null, i == r.Log.Count - 1, true)).ToList();
            if (lines.Count == 0)
                lines.Add(Ui.Row("아직 기록이 없어요", "받은 명령 · 거절한 요청이 시간 · 보낸 곳과 함께 보여요 (토큰은 기록하지 않아요)", null, true));
            logBox.Children.Clear();
            logBox.Children.Add(Ui.Card(lines.ToArray()));
        }
        State();
        PropertyChangedEventHandler watch = (_, e) =>
        {
            // Status and log changes only refresh in place. Enabled and PhoneAllowed changes
            // rebuild the page, but never while the user is typing and only if this page is still
            // shown. BeginInvoke runs either update on the window's thread, whatever thread raised
            // the event.
            if (e.PropertyName is "Listening" or "Problem" or "Log" or "LastCommandAt") Dispatcher.BeginInvoke(State);
            else if (e.PropertyName is "Enabled" or "PhoneAllowed" && !IsTyping())
                Dispatcher.BeginInvoke(() => { if (current == "remote") Show(current); });
        };
        r.PropertyChanged += watch;
        // The remote object outlives this page, so the handler is queued for removal. Without
        // that, it would keep updating controls that are gone.
        detach.Add(() => r.PropertyChanged -= watch);

        // These sections follow on the same page whether or not HTTP remote is on.
        PhoneRemote(p);
        FaderStartSection(p);
    }

    /// <summary>The shown page, taken out of the window so it can be drawn on its own.</summary>
    public FrameworkElement? TakePanel()
    {
        // Clearing Content detaches the element from the window so it can be given another parent.
        // The window then shows nothing until the next Show.
        var panel = content.Content as FrameworkElement;
        content.Content = null;
        return panel;
    }

    /// <summary>Shows the remote token in the clear on the remote page.</summary>
    public void PreviewShowToken()
    {
        showToken = true;
        // On any other page the flag simply takes effect the next time the remote page is drawn.
        if (current == "remote") Show(current);
    }

    /// <summary>Fills the box with a pack's cover once it has come down.</summary>
    async void LoadCover(string? url, Border box)
    {
        // A missing or relative address, a failed download or an empty download leaves the box as
        // it is.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (await DrariRiaHttp.GetBytes(uri) is not { Length: > 0 } data) return;
        // The continuation after the await resumes on the caller's context, where Background is
        // set.
        try { box.Background = new ImageBrush(Artwork.Decode(data)) { Stretch = Stretch.UniformToFill }; }
        catch (NotSupportedException) { }   // not a picture: the box keeps its plain colour
    }

    /// <summary>One saved event set: its name (rename in place), what it holds, and its actions.</summary>
    FrameworkElement SetCard(EventSets sets, EventSet s, int index)
    {
        var name = Ui.Field(s.Name, "", 220);
        name.Tag = "name";
        // The automatic backup keeps its fixed name, so its field cannot be edited.
        name.IsReadOnly = s.Name == EventSets.BackupName;
        void rename()
        {
            var to = name.Text.Trim();
            // A blank name, an unchanged name, the backup's name or a name already in use puts the
            // old name back. Nothing is written in those cases.
            if (to.Length == 0 || to == s.Name || to == EventSets.BackupName || sets.Exists(to)) { name.Text = s.Name; return; }
            // The old path must be taken before s.Name changes, since PathFor is built from the
            // name. The new file is written before the old one is deleted.
            var from = EventSets.PathFor(s.Name);
            s.Name = to;
            EventSets.Export(s, EventSets.PathFor(to));
            File.Delete(from);
            sets.Reload();
        }
        // Enter only drops focus. The rename itself runs once, from LostKeyboardFocus.
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) Keyboard.ClearFocus(); };
        name.LostKeyboardFocus += (_, _) => rename();
        var info = new StackPanel();
        info.Children.Add(name);
        info.Children.Add(Ui.Text($"{s.SavedAt:yyyy-MM-dd HH:mm} · {s.Summary}", 12, "SecondaryBrush", false, true));
        var actions = Ui.Horizontal(6,
            Ui.Button("불러오기", () => LoadSet(sets, s), true, "Outline"),
            Ui.Button("내보내기…", () => ExportSet(s), true, "Outline"),
            Ui.Button("지우기", () =>
            {
                if (MessageBox.Show(this, $"'{s.Name}' 을 지울까요?", "행사 지우기", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                sets.Delete(s);
                Show(current);
            }, true, "Outline"));
        var card = Ui.Card(info, actions);
        // Only the first card has no top gap. The others sit 8 apart.
        card.Margin = new Thickness(0, index == 0 ? 0 : 8, 0, 0);
        return card;
    }

    /// <summary>A QR picture of the text, for a phone's camera.</summary>
    static FrameworkElement MakeQr(string text)
    {
        // The QR is drawn at module size 8 and shown at 132 px. Nearest-neighbour scaling keeps
        // the module edges hard so a camera can read them.
        var image = new Image { Source = Artwork.Decode(RemoteRelay.QrPng(text, 8)), Width = 132, Height = 132 };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }
}
