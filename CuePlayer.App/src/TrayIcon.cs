/*
 * Puts a WinForms tray icon in the notification area. A left click toggles a TrayPanel, and a
 * right click shows a context menu for opening, playback, exclusive output and quitting. The
 * tooltip is rebuilt whenever the player changes or the output's Holding flag changes, so
 * App.Engine must exist before construction. Dispose hides the icon before releasing it.
 */
using System.ComponentModel;
using System.Windows;
using WF = System.Windows.Forms;

namespace CuePlayer.App;

/// <summary>Cue 방식의 트레이 생존 — WinForms NotifyIcon. 지금 곡을 툴팁으로, 왼쪽 클릭에 패널을 연다(Cue Tray.cs).</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WF.NotifyIcon icon;
    private TrayPanel? panel;

    private static System.Drawing.Icon SmallIcon()
    {
        try
        {
            // Loads the embedded icon at the system small-icon size. If the resource is missing,
            // or any step throws, it falls back to the executable's own icon.
            var info = Application.GetResourceStream(new Uri("pack://application:,,,/CuePlayer;component/Assets/CuePlayer.ico"));
            if (info != null)
                using (var s = info.Stream)
                    return new System.Drawing.Icon(s, WF.SystemInformation.SmallIconSize);
        }
        catch { }
        return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
    }

    public TrayIcon()
    {
        icon = new WF.NotifyIcon { Icon = SmallIcon(), Text = "CuePlayer", Visible = true };
        icon.MouseClick += delegate(object? _, WF.MouseEventArgs e)
        {
            // 왼쪽은 패널, 오른쪽은 WinForms 컨텍스트 메뉴(닫기 항목을 못 누르는 Win32ToolTip 버그를 피한다)
            if (e.Button == WF.MouseButtons.Left) TogglePanel();
        };

        var menu = new WF.ContextMenuStrip();
        menu.Items.Add("CuePlayer 열기", null, delegate { App.ShowMain(); });
        menu.Items.Add("재생 / 일시정지", null, delegate { App.Ui.TogglePlay(); });
        // CheckOnClick flips Checked before Click runs, so the handler writes the new state.
        // Opening re-reads the engine in case the state changed elsewhere.
        var hold = new WF.ToolStripMenuItem("다른 앱 소리 막기") { CheckOnClick = true };
        hold.Click += delegate { App.Engine.Output.Exclusive = hold.Checked; };
        menu.Opening += delegate { hold.Checked = App.Engine.Output.Exclusive; };
        menu.Items.Add(hold);
        menu.Items.Add(new WF.ToolStripSeparator());
        menu.Items.Add("끝내기", null, delegate { App.Quit(); });
        icon.ContextMenuStrip = menu;

        // Any player property change refreshes the tooltip; from the output, only Holding does.
        App.Engine.Player.PropertyChanged += delegate { UpdateText(); };
        App.Engine.Output.PropertyChanged += delegate(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Holding") UpdateText();
        };
        UpdateText();
    }

    /// <summary>
    /// Text longer than 60 characters is cut to its first 60 with no ellipsis.
    /// </summary>
    private static string Trim(string s) => s.Length <= 60 ? s : s[..60];

    private void UpdateText()
    {
        var p = App.Engine.Player;
        var cur = p.EndingTrack ?? p.Current;   // 나가는 곡 위에 올라온 곡이 있으면 올라온 곡을
        // With no track the tooltip is just the app name; otherwise it is a play or pause glyph
        // followed by the title.
        var now = cur != null ? (p.IsPlaying ? "▶" : "Ⅱ") + " " + cur.Title : "CuePlayer";
        icon.Text = Trim(App.Engine.Output.Holding ? "다른 앱 소리 막는 중 (재생 중)\n" + now : now);   // 툴팁 길이 제한을 넘기면 예외
    }

    /// <summary>창을 숨기는 백그라운드 진입을 토스트가 아닌 풍선으로 알린다 — Cue 방식(Toast.cs).</summary>
    public void Balloon(string title, string text)
        => icon.ShowBalloonTip(3000, title, text, WF.ToolTipIcon.Info);

    public void TogglePanel()
    {
        // A second click closes a visible panel. Otherwise a fresh panel is built each time, so no
        // state carries over between openings.
        if (panel?.IsVisible == true) { panel.Close(); return; }
        panel = new TrayPanel();
        panel.Closed += delegate { panel = null; };
        panel.Show();
        panel.Activate();
    }

    /// <summary>
    /// Hiding first takes the icon out of the tray right away instead of leaving it there until the
    /// mouse passes over it.
    /// </summary>
    public void Dispose() { icon.Visible = false; icon.Dispose(); }
}
