/*
 * Builds three pages of the settings window: the fader start card, the phone remote card with its
 * pairing code and QR, and the about page with update status and the shortcut list. It also holds
 * the topic table, a few window event handlers and a clipboard helper. Each page builder fills the
 * StackPanel it is given. Whenever a builder subscribes to a PropertyChanged event or starts a
 * timer, it adds an undo action to detach, which OnWindowClosed runs through Detach. Pages change
 * shape by rerunning a builder through Show(current), while live status texts are updated in
 * place.
 */
using CuePlayer.App.Controls;
using CuePlayer.Core;
using CuePlayer.Core.Audio;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WGrid = System.Windows.Controls.Grid;
using WStack = System.Windows.Controls.StackPanel;
using WText = System.Windows.Controls.TextBlock;

namespace CuePlayer.App;

/// <summary>
/// 설정 창. 왼쪽 목록에서 주제를 눌러 골라요.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Adds the header and one card. The rows depend on f.Enabled: when it is off the card holds
    /// only the switch, and when it is on it also holds the channel picker, the stop switch and the
    /// status row. The switch callback calls ShowAfterToggle so the page is drawn again with or
    /// without those rows.
    /// </summary>
    void FaderStartSection(WStack p)
    {
        var f = App.Fader;
        p.Children.Add(Ui.Header("페이더 스타트"));

        var rows = new List<UIElement>
        {
            Ui.Row("페이더 스타트 켜기", "믹서에서 고른 채널 페이더를 바닥(−∞)에서 올리면 Space 를 누른 것처럼 재생해요. 베링거 · 마이다스 X32 · M32 · X Air",
                Ui.Switch(f.Enabled, on => { f.Enabled = on; ShowAfterToggle(); }, true), !f.Enabled),
        };

        WText? status = null;
        if (f.Enabled)
        {
            var channels = f.Options.Select(o => (o.Prefix, o.Title)).ToList();
            // A saved channel that is not among the current options is put at the top with its
            // stored title, so the picker can still show the selection.
            if (f.Channel.Length > 0 && !channels.Any(o => o.Prefix == f.Channel)) channels.Insert(0, (f.Channel, f.ChannelTitle));
            // With no channel chosen, an entry with an empty value is put first as a placeholder;
            // the picker callback ignores empty values, so picking it changes nothing.
            if (f.Channel.Length == 0) channels.Insert(0, ("", "고르기"));

            rows.Add(Ui.Row("채널", "큐플레이어 소리가 들어오는 채널. 스테레오로 묶었으면 한쪽만 골라요",
                Ui.Picker(channels, f.Channel, v =>
                {
                    // Empty values and picking the channel that is already set are ignored; a real
                    // change is stored and the page is rebuilt.
                    if (v.Length > 0 && v != f.Channel)
                    {
                        f.Channel = v;
                        Show(current);
                    }
                }, 200, true), false));

            rows.Add(Ui.Row("바닥까지 내리면 정지", "페이더가 바닥(−∞)에 0.5초 있으면 멈추고 그 곡 처음 자리에 대기해요 (F 페이드 정지가 끝났을 때와 같음)",
                Ui.Switch(f.StopOnDown, on => f.StopOnDown = on, true), false));

            var state = Ui.Row("상태", f.StatusText, Ui.Button("믹서 미터 열기", MixerMeterWindow.Open, true, "Outline"), true, true);
            // Takes the description TextBlock out of the row so the watcher below can update it in
            // place. This assumes Ui.Row returns a Grid whose first child is a StackPanel holding
            // the description at index 1. If that layout is different, the casts throw or status
            // ends up null.
            status = ((WStack)((WGrid)state).Children[0]).Children[1] as WText;
            rows.Add(state);
        }

        p.Children.Add(Ui.Card(rows.ToArray()));

        // Phase, Level and MixerName only rewrite the status text, directly on the thread that
        // raised the event. Because && binds tighter than ||, Enabled always schedules a rebuild,
        // while Options does so only while this window is not active.
        PropertyChangedEventHandler watch = (_, e) =>
        {
            if ((e.PropertyName is "Phase" or "Level" or "MixerName") && status != null)
            {
                status.Text = f.StatusText;
                return;
            }
            if (e.PropertyName == "Enabled" || e.PropertyName == "Options" && !IsActive)
                Dispatcher.BeginInvoke(() =>
                {
                    // These checks run inside the dispatched call because the window may have
                    // closed, changed page or gained a focused text box after the event was
                    // raised.
                    if (IsLoaded && current == "remote" && !IsTyping()) Show(current);
                });
        };
        f.PropertyChanged += watch;
        // Without this undo action, App.Fader would keep calling into the closed window's handler.
        detach.Add(() => f.PropertyChanged -= watch);
    }

    /// <summary>
    /// Builds the phone remote card. It holds the allow switch and the link status row, plus a
    /// pairBox for the code and QR, which is added only when the remote is allowed and the account
    /// is linked. A local refresh function drives every later change: it runs once right away, then
    /// every second from a DispatcherTimer and on each relay PropertyChanged.
    /// </summary>
    void PhoneRemote(WStack p)
    {
        var r = App.Remote;
        var relay = App.Relay;
        var linked = engine.Account.IsLinked;
        var linkText = Ui.Text("", 13.5);

        var rows = new List<UIElement>
        {
            Ui.Row("휴대폰 리모컨 허용", "같은 valritia 계정으로 로그인한 휴대폰이 인터넷으로 조작해요. 이 PC 도 인터넷이 돼야 해요",
                Ui.Switch(r.PhoneAllowed, on => { r.PhoneAllowed = on; ShowAfterToggle(); }, true), false),
            Ui.Row("연결 상태", null, linkText, !r.PhoneAllowed || !linked),
        };

        var pairBox = new WStack { Margin = new Thickness(0, 10, 0, 14) };
        if (r.PhoneAllowed & linked) rows.Add(pairBox);

        p.Children.Add(Ui.Header("휴대폰 리모컨 (Cue Remote)"));
        p.Children.Add(Ui.Card(rows.ToArray()));

        var countdown = Ui.Text("", 12, "SecondaryBrush", false, true);
        var codeText = new WText { FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("TextBrush") }.Fs(20);
        var qr = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(8), Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        string? qrFor = null;

        var info = new WStack { VerticalAlignment = VerticalAlignment.Top };
        info.Children.Add(codeText);
        countdown.Margin = new Thickness(0, 4, 0, 0);
        countdown.MaxWidth = 300;
        info.Children.Add(countdown);

        /// QR · 코드 · 닫기 세 칸
        var pairRow = new WGrid { Margin = new Thickness(0, 10, 0, 0) };
        pairRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        pairRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        pairRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        pairRow.Children.Add(qr);
        WGrid.SetColumn(info, 1);
        pairRow.Children.Add(info);

        DispatcherTimer? timer = null;

        // A code is asked for at most every ten seconds, so a failing server is not asked on
        // every tick.
        var nextAsk = DateTime.MinValue;
        // Works out what the card shows from the relay's link state, its pairing code and the last
        // phone that connected. For example, with pairing.At 95 seconds ahead and no phone yet,
        // the countdown reads "남은 시간 1:35".
        void refresh()
        {
            var online = relay.Link == RemoteRelay.LinkState.Online;
            linkText.Text = online ? relay.LastPhone is { } phone ? "연결됨 · 최근 " + phone : "휴대폰 연결을 기다리는 중" : "준비 중";
            if (!r.PhoneAllowed || !linked || !online)
            {
                qrFor = null;
                pairBox.Children.Clear();
                return;
            }
            // A missing or expired pairing code is renewed right here on the tick, so the code on
            // screen never counts below zero.
            if (relay.PairCode is not { } pairing || pairing.At <= DateTime.Now)
            {
                // For example, if the code expires and a request is sent, the ticks over the next
                // ten seconds return without asking again and without drawing anything.
                if (DateTime.Now >= nextAsk) { nextAsk = DateTime.Now.AddSeconds(10); relay.MakePairCode(); }
                return;
            }
            // The QR is rebuilt only when the code changes, not every second; drawing it each
            // tick would be wasted work.
            if (qrFor != pairing.Code)
            {
                qrFor = pairing.Code;
                // The QR encodes the link that RemoteRelay.PairLink builds from the code.
                qr.Child = MakeQr(RemoteRelay.PairLink(pairing.Code));
            }
            codeText.Text = "휴대폰에서 입력: " + pairing.Code;
            // After a phone has connected, the countdown line shows a done message instead of the
            // time left.
            countdown.Text = relay.LastPhone is not null ? "휴대폰 연결 완료" : "남은 시간 " + (pairing.At - DateTime.Now).ToString(@"m\:ss");
            // pairRow is added only while it has no parent, because WPF throws when an element
            // that already has a parent is added again.
            if (pairRow.Parent == null) pairBox.Children.Add(pairRow);
        }

        var close = new Button
        {
            Style = Ui.Style("Plain"),
            Content = Ui.Glyph("\uE711", 12, "SecondaryBrush"),
            ToolTip = "QR 닫기",
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Hides the box and stops the timer. Relay events still call refresh, but the box stays
        // collapsed until the page is built again with a new pairBox.
        close.Click += (_, _) => { pairBox.Visibility = Visibility.Collapsed; timer?.Stop(); };
        WGrid.SetColumn(close, 2);
        pairRow.Children.Add(close);

        refresh();

        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => refresh();
        timer.Start();

        PropertyChangedEventHandler watch = (_, _) => Dispatcher.BeginInvoke(() => refresh());
        relay.PropertyChanged += watch;
        // The timer is stopped here as well, because otherwise it would keep ticking after the
        // window closes.
        detach.Add(() => { relay.PropertyChanged -= watch; timer?.Stop(); });
    }

    /// <summary>클립보드를 다른 프로그램이 잡고 있으면 예외가 나요 — 누른 보람 없이 창이 멈추질 않게 막아요</summary>
    void Copy(string text)
    {
        // Every exception is caught and shown in a message box owned by this window, so a failed
        // copy does not end the click handler with an error.
        try { Clipboard.SetText(text); }
        catch { MessageBox.Show(this, "클립보드를 다른 프로그램이 쓰고 있어요. 잠시 뒤 다시 눌러 주세요.", "복사하지 못했어요"); }
    }

    /// <summary>
    /// Shows the icon, name and version, then an update card only for installed builds or when
    /// CUEPLAYER_DEVCMD is "1", then the shortcut list.
    /// </summary>
    void About(WStack p)
    {
        /// 정보 창 맨 위 — 아이콘과 이름, 버전
        var icon = BitmapDecoder.Create(new Uri("pack://application:,,,/Assets/CuePlayer.ico"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames;

        // Takes the widest frame in the .ico and scales it down to 64 with high quality scaling,
        // so the logo stays sharp.
        var logo = new System.Windows.Controls.Image
        {
            Source = icon.MaxBy(f => f.PixelWidth), Width = 64, Height = 64,
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

        // The version shows three parts (major.minor.build). If the assembly has no version, the
        // text just lacks the number.
        p.Children.Add(new WStack
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 10),
            Children =
            {
                logo,
                Ui.Text("CuePlayer", 18, bold: true).Fx(a => a.HorizontalAlignment = HorizontalAlignment.Center),
                Ui.Text("버전 " + typeof(App).Assembly.GetName().Version?.ToString(3) + " · valritia",
                    12.5, "SecondaryBrush").Fx(a => a.HorizontalAlignment = HorizontalAlignment.Center),
            },
        });

        var u = App.Updates;
        if (u != null && (u.IsInstalled || Environment.GetEnvironmentVariable("CUEPLAYER_DEVCMD") == "1"))
        {
            p.Children.Add(Ui.Header("업데이트"));
            var card = new WStack();
            p.Children.Add(Ui.Card(new UIElement[] { card }));

            // Clears and rebuilds the single row so that StatusText is read again. It runs once
            // now and again on every updater PropertyChanged, through the dispatcher.
            void fill()
            {
                card.Children.Clear();
                card.Children.Add(Ui.Row("업데이트", u.StatusText, Ui.Button("확인", () => u.Check(), true, "Outline"), false));
            }
            fill();

            PropertyChangedEventHandler watch = (_, _) => Dispatcher.BeginInvoke(() => fill());
            u.PropertyChanged += watch;
            detach.Add(() => u.PropertyChanged -= watch);

            if (u.IsInstalled)
            {
                // The device number is shown only for installed builds, not when the card appears
                // only because of the environment variable.
                var device = Ui.Text("기기 번호 " + DevicePing.Code, 11, brush: "SecondaryBrush");
                device.Margin = new Thickness(6, 4, 0, 0);
                p.Children.Add(device);
            }
        }

        p.Children.Add(Ui.Header("단축키"));
        (string Key, string What)[] keys =
        [
            ("Space", "재생 / 일시정지 · 대기 곡 시작 (잠금 중엔 페이드아웃)"),
            ("Enter", "고른 곡부터 재생"),
            ("F", "페이드아웃 (다시 누르면 취소)"),
            ("Esc", "즉시 정지 (페이드 없이, 효과음도)"),
            ("← →", "5초 이동"),
            ("Ctrl+← Ctrl+→", "이전 / 다음 곡"),
            ("↑ ↓ · Shift+↑↓", "곡 고르기 · 범위 선택"),
            ("Ctrl+A", "곡 전부 선택"),
            ("Delete", "목록에서 빼기 (파일은 그대로)"),
            ("1 ~ 9 · . · 0", "효과음 · 열 번째 칸 · 전부 멈춤"),
            ("숫자 패드 − · +", "페이드아웃 · 보이스오버"),
            ("숫자 패드 / · *", "효과음 앞 뱅크 · 다음 뱅크"),
            ("I · O", "시작 · 끝 지점"),
            ("S", "끝나면 멈춤"),
            ("D", "보이스오버 · 원래대로"),
            ("[ · ]", "반복 구간 시작 · 끝"),
            ("Ctrl+[ · Ctrl+]", "반복 시작 · 끝 지우기"),
            ("\\", "반복 없애기"),
            ("P", "미리듣기"),
            ("Ctrl+B", "방송 창"),
            ("Ctrl+L", "잠금"),
            ("Ctrl+F", "검색"),
            ("Ctrl+N · Ctrl+O", "새 플레이리스트 · 가져오기"),
            ("Ctrl+,", "설정"),
            ("Ctrl+Shift+M", "모니터 창"),
            ("Ctrl+Shift+T", "사회자 시계"),
            ("Ctrl+Shift+E", "사회자에게 글"),
            ("Ctrl+Shift+↑ · ↓", "사회자 멘트 빠르게 · 느리게"),
            ("Ctrl+Shift+P", "사회자 멘트 흐름 멈춤 · 다시"),
        ];
        // Each shortcut becomes a row with the description as its title and the key as its value
        // text.
        p.Children.Add(Ui.Card(keys.Select((k, _) => Ui.Row(k.What, null, Ui.Text(k.Key, 13, brush: "SecondaryBrush"), false)).ToArray()));
    }

    /// <summary>
    /// Index 0 keeps the pads in a line below and index 1 puts them in a separate window. The
    /// toggle starts from App.Ui.PadWindow and writes the choice back to it.
    /// </summary>
    static SlideToggle PadPlaceToggle()
    {
        var toggle = new SlideToggle(["아래 한 줄", "따로 창"], App.Ui.PadWindow ? 1 : 0, 160);
        toggle.Changed += i => App.Ui.PadWindow = i == 1;
        return toggle;
    }

    /// <summary>
    /// Each entry is an id, a display name, a glyph, a colour and a string of keywords. The ids are
    /// the values Select and current use; for example, "remote" is the page FaderStartSection
    /// checks for and "account" is what OnAccountClick opens.
    /// </summary>
    static readonly Topic[] Topics =
    [
        new("playback", "재생", "\uE768", "#0A84FF", "셔플 넘김 겹치기 갭리스 페이드인 페이드아웃 음량 곡이 끝나면 곡 끝 알림 남은 시간 무음 앞 공백 건너뛰기 플레이리스트 끌어 옮기기 복사 이동 dB 데시벨 페이더 볼륨 게인 Gain 트림 RMS 레벨 소리 다듬기 EQ 이퀄라이저 쉘빙 Low High 저음 고음 모노 Mono Sum 낮은 소리 자르기 Low Cut 로우컷 하이패스 HPF PFL 보이스오버 voice over 배경 줄이기 반복 메모 끝나면 멈춤 대기 큐시트 총 길이 멈추는 시각 기본 앱 연결 프로그램 파일 열기 탐색기 두 번 mp3 wav"),
        new("output", "출력", "\uE7F5", "#30B0C7", "장치 메인 DAC USB 헤드폰 미리듣기 원음 다른 앱 독점 샘플레이트 방송 따로 로비 멀티아웃 3·4 출력 칸 단자 Out 인터페이스 시험음 테스트 연결 확인"),
        new("pads", "효과음", "\uF0E2", "#FF9F0A", "패드 효과음 음악 크기"),
        new("announce", "방송", "\uE789", "#FF453A", "목소리 말 빠르기 들어보기 미리듣기 헤드폰 알림음 시작음 종료음 음악"),
        new("cuesheets", "큐시트 · 기록", "\uE8A5", "#FF375F", "큐시트 인쇄 PDF 진행 기록 행사 뒤 실제로 튼 순서 지난 기록 행사"),
        new("sets", "행사 저장", "\uE8F1", "#30D158", "행사 저장 세트 불러오기 행사별 묶음 백업 플레이리스트 효과음"),
        new("account", "valritia 계정", "\uE77B", "#BF5AF2", "계정 로그인 연결 충전 남은 글자 음원 팩 구매 받기 검색"),
        new("display", "화면", "\uE790", "#5E5CE6", "테마 다크 라이트 디자인 한 판 카드 진행바 파형 막대 글자 크기 글씨 크기 확대 축소 항상 위 알림 영역 잠금 스페이스 페이드아웃"),
        new("remote", "원격 조작", "\uE701", "#64D2FF", "원격 리모컨 방송 Companion 컴패니언 스트림덱 Stream Deck HTTP API 토큰 포트 네트워크 다른 PC 휴대폰 방화벽 페이더 스타트 Fader Start 믹서 X32 M32 X Air"),
        new("about", "정보", "\uE946", "#8E8E93", "단축키 버전 정보"),
    ];

    /// <summary>
    /// Every change to the search text rebuilds the topic list.
    /// </summary>
    void OnSearchChanged(object sender, TextChangedEventArgs e) => BuildTopics();

    void OnAccountClick(object sender, MouseButtonEventArgs e) => Select("account");

    void OnThemeReady(object? sender, EventArgs e) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);

    /// <summary>
    /// Releases what this window holds: the output test, its account and output handlers, and then,
    /// through Detach, every undo action the page builders added to detach.
    /// </summary>
    void OnWindowClosed(object? sender, EventArgs e)
    {
        outputTest.Dispose();
        engine.Account.PropertyChanged -= OnAccountChanged;
        engine.Output.PropertyChanged -= OnOutputChanged;
        Detach();
    }

    void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window, which raises Closed and so runs the cleanup above.
        if (e.Key == Key.Escape) Close();
    }

    /// <summary>
    /// Keywords is a single string per topic, written as space-separated words.
    /// </summary>
    sealed record Topic(string Id, string Name, string Glyph, string Color, string Keywords);
}
