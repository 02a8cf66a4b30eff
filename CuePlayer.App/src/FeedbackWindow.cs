// 의견·버그 보내기 창 — 자리표시글이 겹쳐 있는 여러 줄 글상자(배경색은 다른 입력칸과 같은 색).
// 같이 보내는 것(선택): 앱 버전·운영체제·기기 번호·메인/미리듣기 출력·계정 연결 여부·최근 기록 30줄.
// 이메일은 답장을 받을 때만 적어요.
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.App;

/// <summary>
/// Only one feedback window is tracked at a time through the static field; a window built with
/// preview set to true is never stored there and skips the key, focus and title-bar hooks, so only
/// its content is meant to be used.
/// </summary>
public sealed class FeedbackWindow : Window
{
    /// <summary>
    /// Set by Open and cleared by the Closed handler; a window that was closed or never shown makes
    /// Open build a fresh one instead of activating it.
    /// </summary>
    static FeedbackWindow? open;

    // 열어 둔 창이 있으면 그대로 앞에 띄우고, 없으면 새로 열어요.
    // 메인 창이 보이면 그 위 가운데에 띄워요.
    public static void Open()
    {
        if (open is { IsVisible: true })
        {
            open.Activate();
            return;
        }
        open = new FeedbackWindow();
        // When the main window is hidden, the constructor's CenterScreen placement is kept and the
        // window has no owner.
        if (Application.Current.MainWindow is MainWindow space && space.IsVisible)
        {
            open.Owner = space;
            open.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        open.Show();
        open.Activate();
    }

    readonly TextBox box;
    readonly TextBox email;
    readonly CheckBox include;
    readonly TextBlock status;
    readonly Button send;
    /// <summary>
    /// True from the start of Send until it fails; the TextChanged handler checks it so typing
    /// cannot re-enable the button while a request is in flight.
    /// </summary>
    bool sending;

    public FeedbackWindow(bool preview = false)   // preview: 디자인 미리보기 — 단축키·포커스 동작을 끈다
    {
        box = TextSize.Fs(new TextBox
        {
            Padding = new Thickness(10, 7, 10, 7),
            MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Palette.Brush("ChipBrush"),
            Foreground = Palette.Brush("TextBrush"), CaretBrush = Palette.Brush("TextBrush"),
            BorderThickness = new Thickness(0),
        }, 15);
        email = Ui.Field("", "답장 받을 이메일 (선택)");
        include = TextSize.Fs(new CheckBox
        {
            IsChecked = true,
            Content = "앱 버전 · 윈도우 · 출력 장치 · 최근 기록 같이 보내기",
            Foreground = Palette.Brush("TextBrush"),
        }, 13);
        status = TextSize.Fs(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        }, 13);
        Title = "의견 보내기";
        Width = 480; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Background = Palette.Brush("SurfaceBrush");
        Foreground = Palette.Brush("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        // Build's handlers capture send, so it must be assigned before Content = Build() runs.
        send = Ui.Button("보내기", Send, false, "Outline");
        var me = App.Engine?.Account.Email;
        if (!string.IsNullOrEmpty(me)) email.Text = me;   // 로그인돼 있으면 이메일은 미리 채워요
        Content = Build();
        // A preview instance returns here, so it never registers the Closed handler that resets
        // open.
        if (preview) return;
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this,  Palette.Current == AppTheme.Dark);
        Loaded += (_, _) => box.Focus();
        // PreviewKeyDown runs before the text box handles the key, so Enter is taken here before
        // AcceptsReturn inserts a newline; the check is Modifiers != Shift, so only Shift alone
        // lets Enter through, and Ctrl+Enter also sends.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            // 글상자에서 Enter 는 보내요 — Shift+Enter 는 줄을 바꿔요
            else if (e.Key == Key.Enter && box.IsKeyboardFocused
                     && Keyboard.Modifiers != ModifierKeys.Shift) { Send(); e.Handled = true; }
        };
        // ReferenceEquals stops an older window's close from clearing a newer window that Open has
        // already stored.
        Closed += (_, _) => { if (ReferenceEquals(open, this)) open = null; };
    }

    UIElement Build()
    {
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(TextSize.Fs(new TextBlock
        {
            Text = "불편했던 점 · 있었으면 하는 기능 · 칭찬 모두 좋아요. 만든 사람이 바로 읽어요.",
            Foreground = Palette.Brush("SecondaryBrush"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        }, 13));
        var hint = TextSize.Fs(new TextBlock
        {
            Text = "예: 행사 중에 이런 게 헷갈렸어요", Foreground = Palette.Brush("SecondaryBrush"),
            IsHitTestVisible = false, Margin = new Thickness(12, 8, 0, 0),
        }, 15);
        // The hint shows only while the box is completely empty, but sending needs at least two
        // characters after trimming: " a " trims to "a", length 1, so the button stays disabled.
        box.TextChanged += (_, _) =>
        {
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
            send.IsEnabled = !sending && box.Text.Trim().Length >= 2;
        };
        // The Grid stacks the hint on top of the box; hint has IsHitTestVisible false so clicks
        // reach the box underneath.
        var boxArea = new Grid();
        boxArea.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = Palette.Brush("ChipBrush"),   // 다른 입력칸과 같은 배경색
            ClipToBounds = true, Child = box,   // 모서리 바깥 글씨가 비치지 않는다
        });
        boxArea.Children.Add(hint);
        panel.Children.Add(boxArea);
        email.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(email);
        include.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(include);
        var detail = TextSize.Fs(new TextBox
        {
            IsReadOnly = true, FontFamily = new FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap, Height = 130,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Palette.Brush("ChipBrush"),
            Foreground = Palette.Brush("SecondaryBrush"),
            BorderThickness = new Thickness(0), Padding = new Thickness(8),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 0),
        }, 11);
        var toggle = TextSize.Fs(new TextBlock
        {
            Text = "보낼 내용 보기",
            Foreground = Palette.Brush("AccentBrush"),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(22, 4, 0, 0),
        }, 12);
        toggle.MouseLeftButtonUp += (_, _) =>
        {
            var show = detail.Visibility != Visibility.Visible;
            // The text is rebuilt on every expand, so the preview matches what Send would attach
            // at that moment.
            if (show) detail.Text = Diagnostics();      // 펼칠 때 새로 만들어요
            detail.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            toggle.Text = show ? "보낼 내용 접기" : "보낼 내용 보기";
        };
        // Unchecking hides the toggle, collapses any open preview and resets the toggle label so
        // the next check starts collapsed.
        include.Click += (_, _) =>
        {
            var on = include.IsChecked == true;
            toggle.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!on) { detail.Visibility = Visibility.Collapsed; toggle.Text = "보낼 내용 보기"; }
        };
        panel.Children.Add(toggle);
        panel.Children.Add(detail);
        var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var actions = Ui.Horizontal(8, Ui.Button("닫기", Close, true, "Outline"), send);   // [닫기][보내기] --- 상태글
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(status);
        panel.Children.Add(row);
        return panel;
    }

    // 보낼 내용 — 보기에 보이는 것과 보내는 것이 같아요. 첫 줄에 기기 번호도 들어가요.
    internal static string Diagnostics()
    {
        // Shared by the preview box and Send, so both show the same text; engine-dependent lines
        // are skipped when App.Engine is null.
        var e = App.Engine;
        // The first line always carries version and OS, and the device code once Engine exists.
        var lines = new List<string>
        {
            $"CuePlayer {App.Updates?.CurrentVersion ?? "dev"} · {System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim()} · 기기 {(e != null ? DevicePing.Code : "없음")}",
        };
        if (e != null)
        {
            lines.Add($"메인 출력: {e.Output.MainName} · 미리듣기: {e.Output.PreviewDevice?.Name ?? "없음"} · 다른 앱 소리 막기: {(e.Output.Exclusive ? "켬" : "끔")}");
            lines.Add("valritia 계정: " + (e.Account.IsLinked ? "연결됨" : "연결 안 됨"));
        }
        // At most 30 log lines, each indented by two spaces under the heading line.
        var log = RecentLog(30);
        lines.Add(log.Count == 0 ? "최근 기록: 없음" : "최근 기록:");
        lines.AddRange(log.Select(l => "  " + l));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Returns the last n non-empty lines of the log file, or an empty list when the file is
    /// missing or any read error occurs.
    /// </summary>
    static List<string> RecentLog(int n)
    {
        try
        {
            var path = Path.Combine(AppPaths.Logs, "CuePlayer.log");
            if (!File.Exists(path)) return [];
            // 끝부분 64KB 만 읽어요
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Only the last 65536 bytes are read, so the first line may start mid-line: a
            // 100000-byte log is read from offset 34464. FileShare.ReadWrite lets this open
            // succeed while the log is still being written.
            if (s.Length > 65536) s.Seek(-65536, SeekOrigin.End);
            using var reader = new StreamReader(s);
            // Splitting on '\n' and trimming '\r' handles both CRLF and LF endings; empty lines
            // are dropped before TakeLast, so blank lines never use up the count.
            return [.. reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).TakeLast(n)];
        }
        catch { return []; }
    }

    async void Send()
    {
        var text = box.Text.Trim();
        // The same guard as the button state, repeated because Enter in the box calls Send
        // directly.
        if (sending || text.Length < 2) return;
        sending = true;
        send.IsEnabled = false;
        status.Text = "보내는 중…";
        status.Foreground = Palette.Brush("SecondaryBrush");
        var mail = email.Text.Trim();
        var body = new Dictionary<string, string>
        {
            ["text"] = text,
            ["platform"] = "win",
            ["version"] = App.Updates?.CurrentVersion ?? "dev",
        };
        // The email and diagnostics keys are added only when there is something to send;
        // diagnostics are built at send time, not taken from the preview box.
        if (mail.Length > 0) body["email"] = mail;
        if (include.IsChecked == true) body["diagnostics"] = Diagnostics();
        try
        {
            await DrariRiaHttp.SendJson(HttpMethod.Post, "api/app/feedback", body, Announcer.CloudToken, 20);
            status.Text = "보냈어요 · 고맙습니다";
            status.Foreground = Palette.Brush("GreenBrush");
            // Clearing the box fires TextChanged, but sending is still true, so the button stays
            // disabled until the window closes after the short pause.
            box.Text = "";
            await Task.Delay(1200);
            Close();
        }
        catch (Exception ex)
        {
            // 이메일을 적었는데 400 이면 이메일 주소를 확인하라는 뜻
            var bad = ex is DrariRiaException { Status: 400 } && mail.Length > 0;
            // A 400 status is read as a bad email only when an email was entered; every other
            // failure shows the general connection message.
            status.Text = bad ? "이메일 주소를 확인해 주세요"
                              : "보내지 못했어요 (인터넷을 확인해 주세요) · support@help.example";
            status.Foreground = Palette.Brush("RedBrush");
            // Only the failure path resets sending, so the user can try again once the text is
            // still two or more characters after trimming.
            sending = false;
            send.IsEnabled = box.Text.Trim().Length >= 2;
        }
    }

    // 창을 띄우지 않고 내용만 떼어 다른 곳에 끼워 넣을 때 — 창 배경색의 테두리로 감싸요
    internal FrameworkElement TakeContent()
    {
        // Detaches the built panel from this window, leaving it without content, and wraps it in a
        // Border with the window's background so it can be placed elsewhere.
        var c = (FrameworkElement)Content!;
        Content = null;
        return new Border { Background = Background, Child = c };
    }
}
