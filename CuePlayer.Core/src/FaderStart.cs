using System.Diagnostics;

namespace CuePlayer.Core;

/// <summary>
/// 페이더 스타트 — 믹서 페이더를 내리면 정지하고, 내렸다가 올리면 재생한다.
///
/// 입력: 고른 채널의 <c>/mix/fader</c> 수신 값을 MixerLink 에서 받는다.
///
/// 재생(Go):
///   1) 바닥(≤ Bottom)에 내려가 있어 무장된 상태에서
///   2) Raised 이상으로 올라오면 GoDelay 뒤에 확인한다
///   3) 다른 페이더가 많이 움직였거나 자동화 연속 수신 중이면 씬으로 보고 포기,
///      조금 움직였으면 정착(SceneLook) 뒤 재확인
///   4) 정지 상태이고 현재/대기 곡이 그대로일 때만 재생한다
///
/// 정지(Stop):
///   바닥에 내려가 있는 것이 ≥ StopDelay(500 ms) 지속되면 정지한다 (StopOnDown 이 켜졌고,
///   재생 중일 때).
/// </summary>
public sealed class FaderStart : Observable
{
    /* ---------------------------------------------------------------- 값 */

    /// <summary>이 값 이하이면 바닥으로 본다 (≈ −80 dB).</summary>
    public const float Bottom    = 0.021f;
    /// <summary>이 값 이상으로 올려야 '올렸다'로 본다 (≈ −60 dB).</summary>
    public const float Raised    = 0.0625f;
    /// <summary>올린 뒤 재생 확인까지의 지연 (초).</summary>
    public const double GoDelay  = 0.08;
    /// <summary>
    /// How long the fader must stay at the bottom before playback stops (seconds).
    /// </summary>
    public const double StopDelay = 0.5;
    /// <summary>다른 페이더가 움직였으면 이만큼 정착을 기다린 뒤 한 번 더 확인한다.</summary>
    public const double SceneLook = 0.35;
    /// <summary>연속 수신이 이 시간 안에 이어지면 씬·자동화로 본다.</summary>
    public const double BurstHold = 1.5;
    public const double StaleAfter = 3.0; // 채널 수신이 이만큼 끊기면 Stale 로 본다

    /* ----------------------------------------------------------------- 타입 */

    /// <summary>고를 수 있는 페이더 채널. 화면용으로만 쓴다</summary>
    public sealed record Option(string Prefix, string Label, string Name)
    { public string Title => Name.Length == 0 ? Label : $"{Label} · {Name}"; }
    public sealed record FaderAction(string Text, DateTime At);

    public enum FaderPhase
    {
        Off, NoChannel, Searching, Lost, Wing, Missing, Stale, Ready,
    }

    /* ---- 의존 */

    private readonly SettingsStore settings;
    private readonly Player        player;

    // 선택된 곡이 있는지, 그리고 선택된 곡을 재생하는 동작.
    private readonly Func<bool>   hasSelection;
    private readonly Action       playSelected;
    private readonly MixerLink    link;

    private bool enabled, stopOnDown;
    private string channel;

    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double Now => clock.Elapsed.TotalSeconds;

    /* ----------------------------------------------------------------- 팝오버 표시 */

    private FaderPhase   phase = FaderPhase.Off;
    private float?       level;
    private FaderAction? last;
    private IReadOnlyList<Option> options = Array.Empty<Option>();
    private string      mixerName = "";

    /* --------------------------------------------------------- 엔진 상태 */

    private bool    hasBaseline, armed;
    private float?  value;
    private double? valueAt;
    private double  readyAt;                    // Ready 가 된 시각 — stale 기준
    private double? bottomSince;                // 바닥에 내려간 시각
    private double? stopCheckAt;
    private bool    stopSpent;

    private double? raisedAt;
    private double? goAt;
    private (Track? Current, Track? Cued)? goState;
    private int session = -1;                   // 마지막으로 본 페이더 세션

    /// <summary>선택된 믹서에서 고를 수 있는 페이더 채널</summary>
    public IReadOnlyList<Option> Options
    {
        get => options;
        private set { options = value; Raise(nameof(Options)); }
    }
    public string MixerName { get => mixerName; private set => Set(ref mixerName, value); }

    public FaderPhase Phase { get => phase; private set => Set(ref phase, value); }
    /// <summary>받은 원래 페이더 값 0..1</summary>
    public float? Level { get => level; private set => Set(ref level, value); }
    public FaderAction? Last { get => last; private set => Set(ref last, value); }

    /// <summary>설정을 읽고 믹서 연결에 붙는다.</summary>
    /// <param name="hasSelection">선택된 곡이 있는지 (없으면 항상 false)</param>
    /// <param name="playSelected">선택된 곡을 재생한다 (없으면 아무 일도 하지 않는다)</param>
    /// <param name="link">믹서 연결 (없으면 공유 연결)</param>
    public FaderStart(SettingsStore settings, Player player, Func<bool>? hasSelection = null,
                      Action? playSelected = null, MixerLink? link = null)
    {
        this.settings = settings;
        this.player   = player;
        this.hasSelection = hasSelection ?? (() => false);
        this.playSelected = playSelected ?? (() => { });
        this.link = link ?? MixerLink.Shared;
        this.link.Load = k => settings.Get<string>(k);
        // A null value removes the key instead of storing null.
        this.link.Save = (k, v) => { if (v == null) settings.Remove(k); else settings.Set(k, v); };
        enabled     = settings.Get("faderStart", false);
        channel     = settings.Get("faderStartChannel", "");
        stopOnDown  = settings.Get("faderStartStop", true);
        this.link.Changed += LinkChanged;
        Apply();
    }

    public bool Enabled { get => enabled;
        set { if (Set(ref enabled, value)) { settings.Set("faderStart", value); Apply(); } } }
    /// <summary>페이더 채널 경로 접두사 (예: '/ch/03')</summary>
    public string Channel { get => channel;
        set { if (Set(ref channel, value)) { settings.Set("faderStartChannel", value); Apply(); } } }
    public bool StopOnDown { get => stopOnDown; set { if (Set(ref stopOnDown, value)) settings.Set("faderStartStop", value); } }

    // ---- 믹서 연결(MixerLink) ----

    private void Apply()
    {
        bool on  = enabled && Osc.IsFaderChannel(channel);
        ResetBaseline();
        // A null address stops fader input; Release lets the shared link drop this client.
        link.FaderAddress = on ? $"{channel}/mix/fader" : null;
        if (on) link.Retain(MixerLink.Client.FaderStart); else link.Release(MixerLink.Client.FaderStart);
        LinkChanged();
    }

    private void LinkChanged()
    {
        // A new fader session means earlier values may not match the mixer, so the baseline is
        // dropped and the next value becomes the first again.
        if (link.FaderSession != session) { session = link.FaderSession; ResetBaseline(); }
        var p = !enabled ? FaderPhase.Off
              : !Osc.IsFaderChannel(channel) ? FaderPhase.NoChannel
              : link.Status == MixerLink.LinkStatus.Failed ? FaderPhase.Lost
              : link.Mixer == null ? FaderPhase.Searching
              : link.Profile.Family == MixerFamily.Wing ? FaderPhase.Wing
              : !link.FaderOnMixer ? FaderPhase.Missing
              : link.Status != MixerLink.LinkStatus.Connected ? FaderPhase.Lost
              : FaderPhase.Ready;
        // A channel that went stale stays Stale through link changes until a value arrives;
        // Received is what switches it back to Ready.
        if (p == FaderPhase.Ready && phase == FaderPhase.Stale) p = FaderPhase.Stale; // 값을 다시 받을 때까지 Stale 유지
        // readyAt is the stale reference until the first value arrives, so Stale follows
        // StaleAfter (3 s) after entering Ready with nothing received.
        if (p != FaderPhase.Ready) ResetBaseline(); else if (phase != FaderPhase.Ready) readyAt = Now;
        Phase = p;
        var opts = link.FaderChannels().Select(c => new Option(c.Path, c.Label, c.Name)).ToList();
        // Record equality compares by value, so a list with the same channels raises no change
        // notice.
        if (!opts.SequenceEqual(options)) Options = opts; // 바뀐 때만 알린다
        MixerName = link.Mixer?.Label ?? "";
    }

    private void ResetBaseline()
    {
        hasBaseline = armed = false;
        value = null;
        valueAt = null;
        readyAt = Now;
        Level = null;
        stopCheckAt = bottomSince = null;
        stopSpent = false;
        CancelGo();
    }

    private void CancelGo() { raisedAt = goAt = null; goState = null; }

    /// <summary>주기적으로 불린다. 연결을 돌리고, 받은 페이더 값을 처리하고, 예약된 재생·정지 확인을 한다.</summary>
    public void Tick()
    {
        // Nothing runs unless Apply has retained the link for this client, that is, only while
        // enabled with a valid fader channel.
        if (!link.Clients.Contains(MixerLink.Client.FaderStart)) return;
        var t = Now;
        // link.Tick runs at most every 0.25 s, however often Tick is called; the start value of
        // −100 makes the first call run it.
        if (t - lastLinkTick >= LinkTickInterval) { lastLinkTick = t; link.Tick(); }
        if (link.FaderSession != session) LinkChanged();
        foreach (var v in link.TakeFader()) Received(v);
        if (goAt is { } g && t >= g) GoCheck();
        if (stopCheckAt is { } s && t >= s) { stopCheckAt = null; StopCheck(); }
        // 값이 오래 안 들어오면 Stale
        if (enabled && Phase == FaderPhase.Ready
            && Now - (valueAt ?? readyAt) > StaleAfter) { ResetBaseline(); Phase = FaderPhase.Stale; }
    }
    /// <summary>
    /// −100 makes the first Tick call link.Tick at once.
    /// </summary>
    private double lastLinkTick = -100; const double LinkTickInterval = 0.25;

    /// <summary>받은 페이더 값 하나를 처리한다</summary>
    private void Received(float v)
    {
        if (!enabled || Phase is not (FaderPhase.Ready or FaderPhase.Stale)) return;
        if (Phase == FaderPhase.Stale) { ResetBaseline(); Phase = FaderPhase.Ready; }
        double t = Now;
        valueAt = t;
        value = v;
        // Level changes only on a step of at least 0.004 or on crossing Bottom, so small jitter
        // raises no change notice while the bottom state always shows.
        if (level is not { } o || MathF.Abs(o - v) >= 0.004f || (o <= Bottom) != (v <= Bottom))
            Level = v;

        bool atBottom = v <= Bottom;
        if (!hasBaseline) // 첫 값: 바닥이면 이미 무장된 상태로 본다
        {
            hasBaseline = true;
            armed       = atBottom;
            bottomSince = atBottom ? t : null;
            // A first value already at the bottom arms Go but never stops, so connecting with the
            // fader down leaves a playing track alone.
            stopSpent   = true; // 처음부터 바닥이었으면 정지하지 않는다
            return;
        }
        // 연속 수신(씬·자동화) 중에는 재생·정지를 걸지 않는다
        if (link.FaderBurst(BurstHold))
        {
            CancelGo(); stopCheckAt = null;
            armed       = atBottom;
            // The earliest bottom time is kept through a burst, but stopSpent blocks a stop for
            // this bottom period anyway.
            bottomSince = atBottom ? (bottomSince ?? t) : null;
            stopSpent   = true;
            return;
        }
        // 하강 경로
        if (atBottom)
        {
            CancelGo();
            armed = true;
            if (bottomSince is { } since)
            {
                if (!stopSpent && t - since >= StopDelay) { stopSpent = true; StopNow(); }
            }
            else { bottomSince = t; stopSpent = false; stopCheckAt = t + StopDelay; }
            return;
        }
        // 상승 경로
        bottomSince = null; stopCheckAt = null; stopSpent = false;
        // A value between Bottom and Raised ends the bottom period but keeps armed, so a slow
        // raise from the bottom can still start playback.
        if (v < Raised) { CancelGo(); return; } // 조금 올린 것은 재생 조건이 아니다
        if (armed && raisedAt is null) Rise(t);
    }

    /// <summary>바닥에 머문 뒤 정지 확인: 최신 값을 다시 요청한다</summary>
    private void StopCheck()
    {
        if (bottomSince is null || stopSpent || !enabled || Phase != FaderPhase.Ready) return;
        // Once stopSpent is set, this bottom period cannot stop anything; the fader has to rise
        // and come down again.
        if (!stopOnDown || !player.IsPlaying || link.FaderBurst(BurstHold)) { stopSpent = true; return; }
        // No stop happens here; the fresh value that comes back goes through Received, where the
        // bottom has now lasted at least StopDelay and StopNow runs.
        link.AskFader();
    }

    /// <summary>바닥에서 올라왔을 때 재생 확인을 예약한다</summary>
    private void Rise(double now)
    {
        // Raising while playing disarms, so the same raise cannot start a later track once the
        // current one ends.
        if (player.IsPlaying) { armed = false; return; } // 재생 중에는 올려도 아무 일도 없다
        raisedAt = now;
        goAt     = now + GoDelay;
        goState  = (player.Current, player.Cued);
    }

    /* ---- Go */

    private void GoCheck()
    {
        goAt = null;
        if (raisedAt is not { } at || (!enabled || Phase != FaderPhase.Ready) || value is not { } n || n < Raised)
        { CancelGo(); return; }

        double now   = Now;
        // The window reaches back half a second before the raise, so other faders that moved just
        // before it also count.
        int others   = link.OtherFaderMoves(now - at + 0.5);
        // Six or more other fader moves, or a burst still running, count as a scene recall;
        // disarming means the fader must go back to the bottom before it can start anything.
        if (others >= 6 || link.FaderBurst(BurstHold)) { CancelGo(); armed = false; return; } // 씬 조회로 본다
        // 0.345 sits just under SceneLook (0.35), so the recheck at raisedAt + 0.35 always falls
        // through to the decision instead of waiting again.
        if (others > 0 && now - at < 0.345) { goAt = at + SceneLook; return; } // 정착 뒤 한 번 더

        var state = goState;
        CancelGo(); armed = false;
        // Playback starts only if the current and cued tracks are the same ones captured at the
        // raise, so a track change during the delay cancels the start.
        if (player.IsPlaying || state is not { } s
            || !Equals(s.Current, player.Current) || !Equals(s.Cued, player.Cued)) return;
        Go();
    }

    /// <summary>현재/대기 곡이 있으면 재생하고, 없으면 선택된 곡을 재생한다</summary>
    private void Go()
    {
        if (player.IsPlaying) return;
        // TogglePlayPause is used only when a current or cued track exists; otherwise the selected
        // track is played.
        if (player.Current != null || player.Cued != null) player.TogglePlayPause();
        else if (hasSelection()) playSelected();
        // Last is written only when playback actually began, so a failed start leaves the last
        // action as it was.
        if (player.IsPlaying) Last = new("재생", DateTime.Now);
    }

    private void StopNow()
    {
        if (!stopOnDown || !player.IsPlaying) return;
        player.StopAndEnd();
        Last = new("정지", DateTime.Now);
    }

    /* --------------------------------------------------------------- 표시(팝오버) */

    /// <summary>받은 페이더 값(0..1)을 dB 로 바꾼다. 0 이하이면 null</summary>
    public static float? Db(float f) => f <= 0f ? null
        : f < Raised ? f * 480 - 90
        : f < 0.25f  ? f * 160 - 70
        : f < 0.5f   ? f * 80 - 50
        : f * 40 - 30;

    /// <summary>dB 표시 문구 — "−23 dB", "+0 dB", "−∞"</summary>
    public static string LevelText(float f)
        => Db(f) is { } d && d > -89.5f
            ? (d >= 0 ? "+" : "−") + MathF.Abs(MathF.Round(d)).ToString("0") + " dB"
            : "−∞";

    /// <summary>고른 채널의 표시 이름</summary>
    public string ChannelTitle =>
        options.FirstOrDefault(o => o.Prefix == channel)?.Title
        ?? (channel.Length != 0 ? MixerLink.FaderLabel(channel) : "");

    /// <summary>팝오버에 보여 줄 줄들</summary>
    public IReadOnlyList<string> PopupLines
    {
        get
        {
            // Anything but Ready shows a single status line instead of the level.
            if (Phase != FaderPhase.Ready) return new[] { StatusText };
            return new[] { MixerName, $"{ChannelTitle} · 지금 {(Level is { } v ? LevelText(v) : "…")}" };
        }
    }

    /// <summary>상태 문구</summary>
    public string StatusText => Phase switch
    {
        FaderPhase.Off => "꺼짐",
        FaderPhase.NoChannel => "채널을 골라 주세요",
        FaderPhase.Searching => "믹서를 찾는 중이에요",
        FaderPhase.Lost => "믹서 연결이 끊겼어요 · 다시 붙을 때까지 저절로 틀지 않아요",
        FaderPhase.Stale => "페이더 값을 못 받고 있어요 · 다시 받을 때까지 저절로 틀지 않아요",
        FaderPhase.Wing => "WING 은 페이더 스타트를 쓸 수 없어요 (X32 · M32 · X Air)",
        FaderPhase.Missing => "이 믹서에는 " + ChannelTitle + " 채널이 없어요",
        _ => $"{MixerName} · {ChannelTitle} · 지금 {(Level is { } f ? LevelText(f) : "…")}",
    };
}
