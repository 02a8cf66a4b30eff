/*
 * Builds the fader-start and remote-control popup cards, sizes the header text, drives the update
 * banner, and switches the window between its normal layout and the wide console layout. The two
 * Build*Panel methods read the current state of App.Fader, App.Remote and App.Relay and return a
 * fresh card on every call. AttachRemote repaints or flashes the remote badge whenever those
 * objects raise property changes. ApplyConsole changes visibility, moves the tool buttons through
 * MoveTools, and repaints. UpdateConsole then fills the console from Player state and hands
 * GO-lamp changes to LightGo, tracking the last lit state in goShown.
 */
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using CuePlayer.Core;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Media = System.Windows.Media;
using WinShell = System.Windows.Shell;
using Point = System.Windows.Point;

namespace CuePlayer.App;

public partial class MainWindow
{
    // 페이더 스타트 · 리모컨 버튼 — 상태가 바뀔 때만 다시 채운다(모양은 창 코드의 것).
    // 헤더에 붙은 알약이 가릴 자리가 생겼으니 닫기만큼 비워 둔다.
    internal FrameworkElement BuildFaderPanel()
    {
        // FaderBrush colours the glyph. When it is the dim SecondaryBrush, the title text falls
        // back to TextBrush so the heading stays readable.
        var f = App.Fader; var c = FaderBrush;
        var sp = new StackPanel();
        var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
        title.Children.Add(Ui.Glyph("\uE9E9", 15, c));
        var titleText = Ui.Text("페이더 스타트", 15, c == "SecondaryBrush" ? "TextBrush" : c, bold: true);
        titleText.Margin = new(8, 0, 0, 0);
        title.Children.Add(titleText);
        sp.Children.Add(title);
        // Every popup line is orange unless the fader is in the Ready phase.
        foreach (var line in f.PopupLines) sp.Children.Add(Row(line, f.Phase == CuePlayer.Core.FaderStart.FaderPhase.Ready ? "TextBrush" : "OrangeBrush"));
        // The hint names the stop-on-floor behaviour only when StopOnDown is set.
        sp.Children.Add(Row(f.StopOnDown ? "올리면 재생 · 바닥까지 내리면 정지" : "올리면 재생", "SecondaryBrush"));
        // The last fader event is listed only when one exists, with its time as HH:mm:ss.
        if (f.Last is { } last)
            sp.Children.Add(Row($"마지막: {last.Text} · {last.At:HH:mm:ss}", "SecondaryBrush"));

        sp.Children.Add(new Border { Height = 1, Background = Palette.Brush("StrokeBrush"), Margin = new(0, 6, 0, 10) });
        var actions = new DockPanel { LastChildFill = false };
        // Each action closes the popup first and then acts. The buttons are not focusable, so a
        // click does not pull keyboard focus into the popup.
        var open = Ui.Button("설정 열기", () => { FaderPopup.IsOpen = false; App.ShowSettings("remote"); }, style: "Outline");
        open.Focusable = false;
        var off = new Button { Style = Ui.Style("Outline"), Focusable = false, IsDefault = false,
            Content = TextSize.Fs(new TextBlock { Text = "끄기", Foreground = Palette.Brush("RedBrush"), FontWeight = FontWeights.SemiBold }, 13) };
        // This turns off only fader start, unlike the remote card, which calls TurnAllOff.
        off.Click += (_, _) => { FaderPopup.IsOpen = false; f.Enabled = false; };
        DockPanel.SetDock(open, Dock.Left); DockPanel.SetDock(off, Dock.Right);
        actions.Children.Add(open); actions.Children.Add(off);
        sp.Children.Add(actions);

        var card = new Border { Width = 320, Padding = new(14), CornerRadius = new(12), Child = sp,
            Background = Palette.Brush("SurfaceBrush"), BorderBrush = Palette.Brush("StrokeBrush"), BorderThickness = new(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.35 } };
        card.Margin = new(0, 0, 12, 12);   // 아래 꼬리는 창 코드가 카드 밖에 그린다(잘린 네모로 남지 않게)
        return card;
    }

    // 창 코드가 말풍선 꼬리를 그릴 자리 — 카드 윗변이 창의 몇 번째 줄로 내려오는지
    internal double HeaderHeight => NowCard.ActualHeight;

    /// <summary>
    /// The glyph and title turn orange from RemoteTrouble. The title wording changes only when
    /// remote is enabled and Problem is non-null, so the two tests can disagree.
    /// </summary>
    internal FrameworkElement BuildRemotePanel()
    {
        var r = App.Remote;
        var bad = RemoteTrouble;
        var sp = new StackPanel();
        var title = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
        title.Children.Add(Ui.Glyph("\uE701", 15, bad ? "OrangeBrush" : "GreenBrush"));
        var titleText = Ui.Text(r.Enabled && r.Problem != null ? "원격 조작 문제" : "원격 조작 받는 중", 15, bad ? "OrangeBrush" : "TextBrush", bold: true);
        titleText.Margin = new(8, 0, 0, 0);
        title.Children.Add(titleText);
        sp.Children.Add(title);
        // When remote is enabled, a reported problem replaces the Companion/port line rather than
        // being added below it.
        if (r.Enabled) sp.Children.Add(r.Problem is { } bp ? Ru(bp, "OrangeBrush") : Ru($"Companion · 스트림덱: {RemoteControl.Label(r.ReceiveFrom)} · 포트 {r.Port}", "TextBrush"));
        // The phone relay line appears only when phones are allowed and a relay object exists.
        // Online shows the last phone with its phone prefix stripped, and any unlisted LinkState
        // reads as off.
        if (r.PhoneAllowed && App.Relay is { } rl)
        {
            // 한 줄로 함축 — 어떤 핸드폰인지·어떻게 연결됐는지·얼마나 멀리서 닿는지가 같이 보인다
            var relay = rl.Link switch
            {
                RemoteRelay.LinkState.Online => rl.LastPhone is { } lp ? $"연결됨 · {lp.Replace("휴대폰 · ", "")}" : "연결됨",
                RemoteRelay.LinkState.Connecting => "연결 중…",
                RemoteRelay.LinkState.Retrying => "인터넷 다시 연결 중…",
                RemoteRelay.LinkState.NoAccount => "valritia 계정 연결 필요",
                _ => "꺼짐"
            };
            // Only the Retrying state turns the relay line orange.
            sp.Children.Add(Ru($"휴대폰 리모컨: {relay}", rl.Link == RemoteRelay.LinkState.Retrying ? "OrangeBrush" : "TextBrush"));
        }
        // The first log entry is shown as the last command. An empty log adds no line.
        if (r.Log.FirstOrDefault() is { } line)
        {
            var lastCommand = Ui.Text($"마지막 명령: {line.Text} · {line.Peer}", 13, "SecondaryBrush");
            lastCommand.Margin = new(0, 0, 0, 5);
            sp.Children.Add(lastCommand);
        }

        sp.Children.Add(new Border { Height = 1, Background = Palette.Brush("StrokeBrush"), Margin = new(0, 6, 0, 10) });
        var actions = new DockPanel { LastChildFill = false };
        var open = Ui.Button("설정 열기", () => { RemotePopup.IsOpen = false; App.ShowSettings("remote"); }, style: "Outline");
        open.Focusable = false;
        var off = new Button { Style = Ui.Style("Outline"), Focusable = false, IsDefault = false,
            Content = TextSize.Fs(new TextBlock { Text = "원격 끄기", Foreground = Palette.Brush("RedBrush"), FontWeight = FontWeights.SemiBold }, 13) };
        // Unlike the fader card, this turns off every remote input at once through TurnAllOff.
        off.Click += (_, _) => { RemotePopup.IsOpen = false; r.TurnAllOff(); };
        DockPanel.SetDock(open, Dock.Left); DockPanel.SetDock(off, Dock.Right);
        actions.Children.Add(open); actions.Children.Add(off);
        sp.Children.Add(actions);

        // Same card shell as the fader panel: 320 wide, rounded, shadowed, with a 12-pixel right
        // and bottom margin.
        var card = new Border { Width = 320, Padding = new(14), CornerRadius = new(12), Child = sp,
            Background = Palette.Brush("SurfaceBrush"), BorderBrush = Palette.Brush("StrokeBrush"), BorderThickness = new(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Opacity = 0.35 } };
        card.Margin = new(0, 0, 12, 12);
        return card;
    }

    /// <summary>
    /// Row is a single 13-point line with a 5-pixel gap below. Unlike Ru, it sets no wrapping.
    /// </summary>
    static UIElement Row(string text, string brush)
    {
        var row = Ui.Text(text, 13, brush);
        row.Margin = new(0, 0, 0, 5);
        return row;
    }
    // 운영 줄 — 스트림딕처럼 길게 불린다. 줄을 감추지 않고 여러 줄로 보인다
    static UIElement Ru(string text, string brush) =>
        new TextBlock { Text = text, FontSize = 13, Foreground = Palette.Brush(brush), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 5) };

    // ── 창 ───────────────────────────────────────────────────

    void FitTitle()
    {
        // Inner width is the card width minus its left and right padding.
        var inner = NowCard.ActualWidth - NowCard.Padding.Left - NowCard.Padding.Right;
        // 제목은 Pause·메모 폭을 뺀 나머지 자리만 쓴다(오른쪽이 비게 — 스튜디오와 같은 식).
        var eq = (Eq.Visibility == Visibility.Visible ? Eq.ActualWidth + 10 : 0)
               + (VideoGlyph.Visibility == Visibility.Visible ? 120 / 4 : 0);
        // Example: 408 inner width, a visible Eq 24 wide (34 with its gap) and a visible video
        // glyph (120/4 = 30) leave 408 - 44 - 64 - 8 = 292. The result never drops below 120.
        TitleText.MaxWidth = Math.Max(120, inner - 44   // 재생/정지 원 44
            - eq - 8);
        // The subtitle and memo give up only the 44-pixel play circle, not the Eq or video widths.
        SubText.MaxWidth = MemoText.MaxWidth = Math.Max(120, inner - 44);   // 재생하는 동안 붙는 메모 — 한 줄, 제목과 같은 폭
    }

    // 리모컨이 바뀌면 배지를 다시 칠하고, 명령이 실제로 들어온 순간만 번쩍인다
    public void AttachRemote(RemoteControl r)
    {
        // A LastCommandAt change only flashes the badge and returns. Every other property change
        // repaints it.
        r.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "LastCommandAt") { FlashRemoteBadge(); return; }
            UpdateRemoteBadge();
        };
        // The relay is subscribed only if it exists when AttachRemote runs. Only its Link and
        // LastPhone changes repaint the badge.
        if (App.Relay is { } relay)
            relay.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is "Link" or "LastPhone") UpdateRemoteBadge();
            };
        UpdateRemoteBadge();
    }

    void UpdateHolding() => HoldingBadge.Visibility = engine.Output.Holding ? Visibility.Visible : Visibility.Collapsed;

    // 재생이나 예약된 방송 사이에는 업데이트를 띄우지 않는다
    bool Busy => Player.IsPlaying || engine.Announcer.IsBusy || engine.Announcer.NextSchedule != null;

    // 새 버전 칸 — 떠 있는 동안만, 받는 동안에는 진행 막대가 보인다
    void UpdateUpdateBanner()
    {
        var u = App.Updates;
        // The banner hides with no update, after a dismiss, or when busy and not downloading
        // (Progress below 0). A download already in progress stays visible while busy.
        if (u?.Available is not { } v || u.Dismissed || (Busy && u.Progress < 0))
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
            return;
        }
        UpdateBanner.Visibility = Visibility.Visible;
        var downloading = u.Progress >= 0;
        // An error message takes priority over both the download and the available texts.
        UpdateText.Text = u.Error ?? (downloading ? "새 버전 받는 중" : $"새 버전 {v}이 나왔어요");
        UpdateProgress.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        // Progress is clamped at 0, so the negative "not downloading" value never reaches the bar.
        UpdateProgress.Value = Math.Max(0, u.Progress);
        // The Now and Later buttons are hidden while downloading, so an install cannot be started
        // twice from the banner.
        UpdateNow.Visibility = UpdateLater.Visibility = downloading ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Install is given the current Busy flag rather than deciding busy-ness itself.
    /// </summary>
    void UpdateNow_Click(object sender, RoutedEventArgs e) => App.Updates?.Install(Busy);

    void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        if (App.Updates is { } u) u.Dismissed = true;
    }

    // 제목 줄 버튼으로 옮긴 커버 켬/끔 — 켬/끔 상태는 바뀌어도 자리는 그대로
    void TitleButton_Click(object sender, RoutedEventArgs e)
    {
        // With no current track the artwork toggle does nothing.
        if (Player.Current == null) return;
        ui.ShowArtwork = !ui.ShowArtwork;
    }

    // 모니터 칸 전환(F18) — 켜면 지금 곡 카드와 재생 줄을 접고 가로로 넓은 판으로 바뀐다.
    void ApplyConsole()
    {
        // The 640 minimum width in console mode leaves room for the four horizontal meters.
        var on = ui.Console;
        MinWidth = on ? 640 : 440;   // 가로 표시기 네 개가 끼는 폭
        NowCard.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        TransportCard.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        ConsoleCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        MoveTools(on);
        if (on)
        {
            // Console colours come from the current palette, and new brushes are made on each
            // apply, so a palette change needs another ApplyConsole call.
            var pal = MonitorColors.For(Palette.Current);
            var bg = new Media.SolidColorBrush(pal.Bg);
            foreach (var b in new[] { TabCard, ListCard, PadCard }) b.Background = bg;
            ConsoleCard.Background = bg;
            ConsoleCard.SetResourceReference(Border.BorderBrushProperty, "HairlineBrush");   // 칸과 표시기 사이에서 결이 이어진다
            ConsoleCard.BorderThickness = new Thickness(0, 0, 0, 1);
            Background = bg;   // 위젯 뒤에 끼는 창 바닥도 합성 배경(프레임이 밖에 그리지 않는다)
            // 오른쪽 패널은 지금 곡 · 다음 곡 둘이다
            foreach (var p in new[] { NowPanel, NextPanel })
            {
                p.Background = new Media.SolidColorBrush(pal.Panel);
                p.BorderBrush = new Media.SolidColorBrush(pal.Grid);
            }
            ConsoleClock.Text = DateTime.Now.ToString("HH:mm:ss");
            consoleClock.Start();
            // The meter column is 88 wide when a preview device exists, otherwise 52.
            MeterColumn.Width = new GridLength(engine.Output.PreviewDevice != null ? 88 : 52);   // 레벨 + (둘이면) 프리뷰
            // Setting goShown to -1 makes the next UpdateConsole treat the GO state as changed and
            // light it without animation.
            goShown = -1; UpdateHeader(); UpdateTimes();   // 곡 끝 모름을 바로 알린다
        }
        else consoleClock.Stop();
        // UpdatePadNow runs in both modes, after the clock has been started or stopped.
        UpdatePadNow();
    }

    // 창에서 도로 옮길 제자리 — 왼쪽 묶음·오른쪽 묶음과 안의 차례가 원래 그대로다
    Panel? toolsLeftHome, toolsRightHome;
    /// <summary>
    /// These home panels are captured lazily on the first MoveTools call, while every tool is still
    /// in its original parent.
    /// </summary>
    Grid? badgeHome;

    void MoveTools(bool console)
    {
        // The ??= keeps the first-captured parents, because after a move the buttons' Parent is
        // ConsoleTools.
        toolsLeftHome ??= (Panel)MegaphoneButton.Parent;    // 방송 · 다음 방송이 도는 묶음
        toolsRightHome ??= (Panel)GearButton.Parent;        // 모드 · ⚙
        badgeHome ??= (Grid)RemoteBadge.Parent;
        var gearText = (TextBlock)GearButton.Content;   // 아래서 바뀌므로 지금 붙잡아 둔다
        // The check on RemoteBadge.Parent makes repeated calls in the same mode do nothing.
        if (console && RemoteBadge.Parent != ConsoleTools)
        {
            // Each element is removed from its home before being added to ConsoleTools, because a
            // WPF element can have only one logical parent.
            badgeHome.Children.Remove(RemoteBadge);
            badgeHome.Children.Remove(FaderBadge);
            toolsLeftHome.Children.Remove(MegaphoneButton);
            toolsLeftHome.Children.Remove(NextSchedule);
            toolsRightHome.Children.Remove(ModeText);
            toolsRightHome.Children.Remove(GearButton);
            foreach (FrameworkElement c in new FrameworkElement[] { RemoteBadge, FaderBadge, MegaphoneButton, NextSchedule, ModeText, GearButton })
                ConsoleTools.Children.Add(c);   // 리모컨 · 페이더 | 방송 · 방송 예약 | 모드 · ⚙
            (RemoteBadge.Margin, FaderBadge.Margin, RemoteBadge.VerticalAlignment, FaderBadge.VerticalAlignment) = (new(0, 0, 6, 0), new(0, 0, 6, 0), VerticalAlignment.Center, VerticalAlignment.Center);
            FaderPopup.HorizontalOffset = -290;   // 팝업이 창을 벗어나지 않게
            MegaphoneButton.Width = MegaphoneButton.Height = 30; MegaphoneGlyph.FontSize = 15;
            OnAirDot.Width = OnAirDot.Height = 26;
            NextSchedule.Margin = new(0, 0, 10, 0);   // 허브 온에어 그룹의 간격
            GearButton.Width = GearButton.Height = 30; gearText.FontSize = 15;
        }
        else if (!console && RemoteBadge.Parent == ConsoleTools)
        {
            // ConsoleTools is emptied first. Insert at 0 and then 1 puts the megaphone before
            // NextSchedule, and ModeText before the gear, ahead of the other children, as before.
            // The badges go back at the end of badgeHome.
            ConsoleTools.Children.Clear();
            badgeHome.Children.Add(RemoteBadge); badgeHome.Children.Add(FaderBadge);
            toolsLeftHome.Children.Insert(0, MegaphoneButton);
            toolsLeftHome.Children.Insert(1, NextSchedule);
            toolsRightHome.Children.Insert(0, ModeText);
            toolsRightHome.Children.Insert(1, GearButton);
            RemoteBadge.Margin = new(-10, -10, 0, 0); RemoteBadge.VerticalAlignment = VerticalAlignment.Top;
            FaderBadge.Margin = new(0, -10, -10, 0); FaderBadge.VerticalAlignment = VerticalAlignment.Top;
            MegaphoneButton.Width = MegaphoneButton.Height = 40; MegaphoneGlyph.FontSize = 20;
            OnAirDot.Width = OnAirDot.Height = 34;
            NextSchedule.Margin = new(2, 0, 0, 0);   // 창 쪽 묶음의 원래 간격
            GearButton.Width = GearButton.Height = 40; gearText.FontSize = 19;
        }
    }

    void ApplyTextSize()
    {
        // The console rows grow with the text-size setting from base heights of 32, 132 and 32.
        ConsoleTopRow.Height = new GridLength(TextSize.Grow(32));
        ConsoleMainRow.Height = new GridLength(TextSize.Grow(132));
        ConsoleNextRow.Height = new GridLength(TextSize.Grow(32));
    }

    void UpdateConsole(string? caption, Media.Brush captionBrush)
    {
        if (!ui.Console) return;
        var cur = Player.Current;
        var pal = MonitorColors.For(Palette.Current);
        // The GO state is 2 while playing, 1 when a track is cued or a resume is offered, and 0
        // otherwise.
        var go = !Player.IsPlaying ? (Player.Cued != null || Player.ResumeOffered ? 1 : 0) : 2;
        var ready = MonitorColors.Rgb(0x38CE85);
        var red = MonitorColors.Rgb(0xEBC64D);
        GoLamp.Background = new Media.SolidColorBrush(pal.Panel);
        // Playing gives a green rim, cued gives the warning colour at alpha 204 of 255, and idle
        // gives the grid colour.
        GoLamp.BorderBrush = new Media.SolidColorBrush(go == 2 ? ready : go == 1 ? Media.Color.FromArgb(204, red.R, red.G, red.B) : pal.Grid);
        GoLamp.BorderThickness = new Thickness(go == 1 ? 1.5 : 1);
        GoText.Foreground = new Media.SolidColorBrush(go == 1 ? red : pal.Grid);
        GoLamp.ToolTip = GoTip(go);
        // A hand cursor appears only when the lamp has a click action or a hold action configured.
        GoLamp.Cursor = ui.GoAction != "보이기만" || ui.GoHold != "없음" ? Cursors.Hand : null;   // 눌러서 일하는 표시기
        // LightGo runs only when the state changes, and instantly when goShown was reset to -1.
        if (go != goShown) LightGo(go == 2, goShown == -1);
        goShown = go;
        ConsoleTitle.Text = Player.EndingTrack?.Title ?? cur?.Title ?? "재생 중인 곡 없음";   // 끝나가는 곡의 제목이 남는다(F25)
        ConsoleTitle.SetResourceReference(TextBlock.ForegroundProperty, cur == null ? "SecondaryBrush" : "TextBrush");
        ConsoleEq.Visibility = cur == null ? Visibility.Collapsed : Visibility.Visible;
        ConsoleEq.Playing = Player.IsPlaying && !Player.IsFadingOut;
        var note = cur == null || Player.EndingTrack != null ? null : Player.Note(cur.Path);   // 끝나가는 곡은 메모를 붙들지 않는다
        ConsoleMemo.Text = note == null ? "" : "📝 " + note.ReplaceLineEndings(" ");
        ConsoleMemo.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
        ConsoleCaption.Text = caption ?? CurrentSection() ?? "지금";   // 카운트다운 자리 또는 속한 목록(플레이리스트가 돌면 거기서 따온다)
        // 카운트다운 자리만 제 색 — 속한 목록의 이름은 흐린 글자다(F36)
        ConsoleCaption.Foreground = caption == null ? Palette.Brush("SecondaryBrush") : captionBrush;
        // 아무 곡이 없을 때는 파형 자리에 안내를 놓는다(F22)
        var hint = cur == null && Player.Cued == null && !Player.ResumeOffered;
        ConsoleHint.Visibility = hint ? Visibility.Visible : Visibility.Collapsed;
        ConsoleWave.Visibility = hint ? Visibility.Collapsed : Visibility.Visible;
        // 지금 곡과 같은 곡은 다음 자리에 대기 곡으로 보이지 않는다(F23)
        var upNext = Player.Mode != PlayMode.RepeatOne ? Player.Cued is { } c && !c.Equals(cur) ? c : Player.Upcoming : null;
        // When the current track is marked as the stop point, the next label turns orange and says
        // playback stops there.
        var ending = cur != null && Player.EndsHere(cur);
        NextLabel.Text = ending ? "다음 · 끝나면 멈춤" : "다음";
        NextLabel.Foreground = Palette.Brush(ending ? "OrangeBrush" : "SecondaryBrush");
        NextTitle.Text = upNext?.Title ?? "다음 곡 없음";
        NextTitle.SetResourceReference(TextBlock.ForegroundProperty, upNext == null ? "SecondaryBrush" : "TextBrush");
        NextWave.Path = upNext?.Path;
        // The length stays empty when there is no next track or PlayLength returns null.
        NextLength.Text = upNext is { } u && Player.PlayLength(u, Lib.Duration(u.Path)) is { } l ? Formats.Time(l) : "";
    }

    // GO 전광판 — 상태가 바뀔 때마다. 처음 칠 때는 사이를 두지 않는다
    void LightGo(bool on, bool instant)
    {
        // All four layers run complementary fades. Turning on takes 300 ms ease-out and turning
        // off takes 600 ms ease-in, and instant makes every duration 0.
        var up = System.Windows.Media.Animation.EasingMode.EaseOut;
        var down = System.Windows.Media.Animation.EasingMode.EaseIn;
        System.Windows.Media.Animation.DoubleAnimation To(double v, int ms, System.Windows.Media.Animation.EasingMode e, int d)
            => new(v, TimeSpan.FromMilliseconds(instant ? 0 : ms))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = e },
                BeginTime = TimeSpan.FromMilliseconds(d)
            };
        // The glow and lit text rise as the plain GoText falls, and the rim settles at 0.22
        // opacity when lit.
        GoGlow.BeginAnimation(OpacityProperty, on ? To(1, 300, up, 0) : To(0, 600, down, 0));
        GoTextLit.BeginAnimation(OpacityProperty, on ? To(1, 300, up, 0) : To(0, 600, down, 0));
        GoText.BeginAnimation(OpacityProperty, on ? To(0, 300, up, 0) : To(1, 600, down, 0));
        GoRim.BeginAnimation(OpacityProperty, on ? To(0.22, 300, up, 0) : To(0, 600, down, 0));
        // The flash plays only on an animated turn-on. It reaches 0.30 at 120 ms and eases back to
        // 0 by 620 ms.
        if (on && !instant)
        {
            var flash = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            flash.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0.30, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
            flash.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(620)), new System.Windows.Media.Animation.QuadraticEase { EasingMode = up }));
            GoFlash.BeginAnimation(OpacityProperty, flash);
        }
    }

    // 지금 곡이 속한 목록 — 큐에서 지금 곡부터 거슬러 올라가 가장 가까운 구간의 제목(F36)
    string? CurrentSection()
    {
        // The current track is found by its first equal entry in the queue. If it is absent, at
        // stays -1, the backward loop never runs, and null is returned.
        var cur = Player.Current;
        if (cur == null) return null;
        var q = Player.Queue;
        var at = -1;
        for (var i = 0; i < q.Count; i++)
            if (q[i].Equals(cur)) { at = i; break; }
        // The walk goes backward from the current index, and the first section found wins.
        // Example: current at 3 with a section before index 1 checks 3, 2, then 1 and returns that
        // section's name.
        for (var i = at; i >= 0; i--)
            if (Lib.SectionBefore(q[i].Path, Player.QueueListID) is { } s) return s.Name;
        return null;
    }
}
