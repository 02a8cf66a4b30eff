using CuePlayer.Core.Audio;

namespace CuePlayer.Core;

/// <summary>
/// 출력 정책을 가진다 — 어느 장치를 잡을지, 배타 여부, 장치가 끊겼을 때 어떻게 할지.
/// AudioEngine 은 장치를 잡고 풀 뿐이다.
/// <br/>
/// 정책을 여기에 두는 한 계약이 순서에 기대지 않는다:
/// 정책 변화는 생산자 쪽(<see cref="Apply"/>)에서 능동적으로 밀고,
/// 소비자(<see cref="RefreshDevices"/>)는 상태를 읽기만 한다.
/// </summary>
public sealed class OutputRouting : Observable
{
    public event Action? Lost;

    private readonly AudioEngine audio;
    private readonly AudioDevices devicesSource;
    private readonly SettingsStore settings;
    private readonly SynchronizationContext? context;

    private IReadOnlyList<OutputDevice> devices = Array.Empty<OutputDevice>();
    private string? lastMainId;
    private bool lost;
    // 알림 줄은 앱에 하나뿐이다. 예약해 둔 "알림 지우기"가 뒤에 뜬 알림을 지워 버리지 않도록 세대를 센다
    private int alertSerial;

    public OutputRouting(AudioEngine audio, AudioDevices devices, SettingsStore settings)
    {
        this.audio = audio;
        this.devicesSource = devices;
        this.settings = settings;
        context = SynchronizationContext.Current;   // 시작 스레드 = UI 스레드

        mainId = settings.Get<string?>("outputUID");
        previewId = settings.Get<string?>("previewUID");
        exclusive = settings.Get("exclusiveOutput", false);
        broadcastId = settings.Get<string?>("broadcastUID");
        broadcastChannel = settings.Get("broadcastChannel", 0);
        broadcastOnly = settings.Get("broadcastOnly", true);

        // The engine may open only when a main device resolves, whether the chosen one is listed
        // or a system default exists.
        audio.CanOpen = () => MainDeviceId != null;

        RefreshDevices();

        // This applies only on a first run, when nothing was ever saved. A saved null, meaning the
        // system default was chosen on purpose, is kept.
        if (mainId == null && !settings.Contains("outputUID"))
        {
            // The main is set here, before the preview is picked below, so the preview avoids this
            // device.
            if (Devices.FirstOrDefault(d => d.IsUsb) is { } usb) MainId = usb.Id;   // 재생 전에 정한다
        }

        if (previewId == null)
        {
            previewId = Devices.FirstOrDefault(d => d.Id != MainDeviceId && d.IsBuiltInSpeaker)?.Id
                     ?? Devices.FirstOrDefault(d => d.Id != MainDeviceId)?.Id;
        }

        Refresh(Reason.Startup);

        // Device-change events already come on the starting thread (AudioDevices posts them);
        // the engine events below are posted here.
        devices.Changed += () => Refresh(Reason.SystemChanged);
        audio.StateChanged += () => Post(() => Raise(nameof(Holding)));
        audio.Failed += reason => Post(() => OutputFailed(reason));
    }

    public IReadOnlyList<OutputDevice> Devices
    {
        get => devices;
        private set => Set(ref devices, value);
    }

    private string? mainId;
    public string? MainId
    {
        get => mainId;
        set
        {
            // 첫 실행 때 읽어 둔 null 과 "저장된 적 없음"은 다르다
            if (mainId == value && settings.Contains("outputUID")) return;
            mainId = value; settings.Set("outputUID", value); Raise();
            Refresh(Reason.UserChanged);
        }
    }

    private string? previewId;
    public string? PreviewId
    {
        get => previewId;
        set { if (!Set(ref previewId, value)) return; settings.Set("previewUID", value); Raise(nameof(PreviewConflict)); }
    }

    private bool exclusive;
    public bool Exclusive
    {
        get => exclusive;
        set
        {
            if (!Set(ref exclusive, value)) return;
            settings.Set("exclusiveOutput", value);
            Apply();
            Warm();
            Raise(nameof(Holding));
        }
    }

    private string? broadcastId;
    public string? BroadcastId
    {
        get => broadcastId;
        set
        {
            if (!Set(ref broadcastId, value)) return;
            settings.Set("broadcastUID", value);
            Raise(nameof(BroadcastDevice)); Raise(nameof(IsBroadcastSplit)); Raise(nameof(BroadcastConflict));
        }
    }

    /// <summary>0 = Out 1-2 · 1 = Out 3-4 …</summary>
    private int broadcastChannel;
    public int BroadcastChannel
    {
        get => broadcastChannel;
        set
        {
            if (!Set(ref broadcastChannel, value)) return;
            settings.Set("broadcastChannel", value);
            Raise(nameof(BroadcastConflict));
        }
    }

    private bool broadcastOnly;
    /// <summary>방송 장치에는 이 재생기가 내는 소리만 보낸다</summary>
    public bool BroadcastOnly
    {
        get => broadcastOnly;
        set { if (Set(ref broadcastOnly, value)) settings.Set("broadcastOnly", value); }
    }

    public bool IsBroadcastSplit => broadcastId != null;

    public OutputDevice? BroadcastDevice => broadcastId == null ? null
        : Devices.FirstOrDefault(d => d.Id == broadcastId);

    /// <summary>방송이 메인과 같은 장치의 첫 쌍으로만 나갈 때</summary>
    public bool BroadcastConflict => BroadcastDevice is { } b && b.Id == MainDeviceId && broadcastChannel == 0;

    /// <summary>원음 출력이 독점하고 있음</summary>
    public bool BroadcastBlockedByExclusive => BroadcastDevice is { } b && b.Id == MainDeviceId
                                            && ((Exclusive && !ExclusiveFailed) || audio.Holding);

    public bool BroadcastPreviewOverlap => BroadcastDevice is { } b && PreviewDevice is { } p
                                        && b.Id == p.Id && broadcastChannel == 0;

    public string BroadcastNote
    {
        get
        {
            if (!IsBroadcastSplit) return "로비 · 대기실처럼 행사장과 다른 스피커로 방송을 보낼 때";
            if (BroadcastDevice is not { } d) return "⚠️ 장치가 연결되어 있지 않아요";
            int n = ChannelCount(d);
            if (n > 2)
                return BroadcastBlockedByExclusive ? "⚠️ 원음 출력(독점)이 켜져 있으면 메인과 같은 장치로는 못 보내요"
                                                   : $"출력이 {n}개인 장치예요. 아래에서 방송이 나갈 단자를 고르세요";
            if (d.Id == MainDeviceId) return "⚠️ 메인과 같은 장치(출력 2개)라 행사장으로 나가요. 다른 장치를 고르세요";
            if (BroadcastPreviewOverlap) return "⚠️ 미리듣기 장치와 같아요. 헤드폰 미리듣기에 방송이 섞여요";
            return "출력이 2개(L · R)인 장치라 그대로 나가요";
        }
    }

    public string BroadcastChannelNote => !BroadcastConflict
        ? (BroadcastPreviewOverlap ? "⚠️ 미리듣기와 같은 단자라 헤드폰에 방송이 섞여요"
                                   : "장치 뒷면 OUTPUT 번호예요. 이 단자에 로비 앰프 · 스피커를 연결")
        : "⚠️ Out 1 · 2 는 메인(행사장)이 써요. 다른 단자를 고르세요";

    public string BroadcastChannelLabel(int c)
    {
        // Pair index c maps to 1-based outputs, so c = 1 gives "Out 3 · 4".
        string n = $"Out {2 * c + 1} · {2 * c + 2}";
        if (c == 0 && BroadcastDevice is { } d)
        {
            if (d.Id == MainDeviceId) n += " (메인)";
            else if (d.Id == PreviewDevice?.Id) n += " (미리듣기)";
        }
        return n;
    }

    private readonly Dictionary<string, int> channelCounts = new();
    public int ChannelCount(OutputDevice d) => channelCounts.TryGetValue(d.Id, out int n)
        ? n : channelCounts[d.Id] = Math.Max(2, BroadcastOut.ChannelCount(d.Id));
    public bool ExclusiveFailed => audio.ExclusiveFailed;
    public bool Holding => audio.Holding;

    /// <summary>틱마다 호출 — 다른 앱 소리를 막는 상태면 소리가 다 멈춘 뒤 물러선다</summary>
    public void TickHold(bool busy)
    {
        // Any activity, or not holding the device, resets the timer, so the quiet period has to be
        // unbroken.
        if (!audio.Holding || busy || audio.Mixer.HasSound())
        {
            quietSince = 0;
            return;
        }
        long t = Environment.TickCount64;
        // The first quiet tick only records the time. The release comes at least ReleaseAfter
        // seconds later, which is 3000 ms at the default.
        if (quietSince == 0) { quietSince = t; return; }
        if (t - quietSince < ReleaseAfter * 1000) return;

        quietSince = 0;
        Log.Write("다른 앱 소리 막기: 다 멈춰서 독점을 풀고 공유로 쉼");
        audio.Rest(false);
    }

    /// <summary>재생 정책(다른 앱 소리 막기) — 멈춘 채 이 시간(초)이 지나면 공유 모드로 물러선다</summary>
    public double ReleaseAfter { get; set; } = 3.0;
    private long quietSince;

    /// <summary>
    /// 알림 줄에 지금 보이는 것. 알림이 생기고 사라지는 자리는 여기뿐이다 —
    /// "바뀌면 로그에 남기고 UI 줄을 건드리기"를 한 곳에서 지킨다
    /// </summary>
    public OutputAlert? Alert
    {
        get => alert;
        private set
        {
            // 문제 알림이 새로 뜰 때만 남긴다 —
            // 회복 알림은 로그에 남기지 않는다
            if (value is { IsProblem: true } a && a.Text != alert?.Text)
                Log.Write("알림: " + a.Text);
            Set(ref alert, value);
        }
    }

    private OutputAlert? alert;

    private string mainName = "기본 출력";
    public string MainName { get => mainName; private set => Set(ref mainName, value); }
    public string? MainDeviceId => mainId == null ? devicesSource.DefaultId()
        : Devices.Any(d => d.Id == mainId) ? mainId : null;   // 고른 장치가 없으면 연결 안 됨

    public OutputDevice? PreviewDevice => previewId == null ? null
        : Devices.FirstOrDefault(d => d.Id == previewId);
    public bool PreviewConflict => PreviewDevice is { } d && d.Id == MainDeviceId;

    public string Name(string? id) => id == null
        ? "윈도우 기본 출력"
        : Devices.FirstOrDefault(d => d.Id == id)?.Name ?? "연결 안 됨";

    public void DismissAlert() => Alert = null;

    /// <summary>재생 중 일어난 장애(시작 실패 등)를 알림 줄에 올린다</summary>
    public void ShowProblem(string text)
    {
        alertSerial++;
        Alert = new OutputAlert(text, true, false);
    }

    /// <summary>"다시 찾기" 버튼 — 장치 목록과 메인 이름을 다시 읽는다</summary>
    public void RefreshDevices()
    {
        var list = devicesSource.List();
        if (!list.SequenceEqual(Devices))
        {
            Devices = list;
            channelCounts.Clear();          // 장치가 바뀌면 출력 개수를 다시 잰다
            Raise(nameof(BroadcastDevice));
        }
        string? id = MainDeviceId;
        MainName = id == null ? mainId == null ? "기본 출력" : "연결 안 됨"
            : devicesSource.Name(id) ?? "출력 장치";
    }

    private enum Reason { Startup, UserChanged, SystemChanged }

    /// <summary>
    /// 장치 목록을 다시 읽고 미리듣기를 메인과 떼어 놓은 뒤 정책을 엔진에 밀어넣는다.
    /// 연결 끊김 · 회복 알림은 시스템이 장치를 바꿨을 때만 낸다.
    /// </summary>
    private void Refresh(Reason reason)
    {
        // The device in use is named before the list is re-read, while it is still listed.
        string goneName = lastMainId != null ? Name(lastMainId) : MainName;
        RefreshDevices();
        KeepPreviewApart();
        string? current = MainDeviceId;
        string? previous = lastMainId;
        // lastMainId is updated on every refresh, so a loss is detected only against the device
        // that was in use just before.
        lastMainId = current;

        if (reason == Reason.SystemChanged)
        {
            // 연결 끊김이 확인되면 멈춘다 — Space 로 조용히 다시 여는 함정을 막는다
            if (current == null || previous != null && current != previous)
            {
                // The lost flag makes the stop and alert happen once per outage, because
                // OutputFailed and a device-change event can both arrive for the same loss.
                if (!lost)
                {
                    lost = true;
                    Alert = new OutputAlert(mainId == null
                        ? $"윈도우 기본 출력이 바뀌었어요 ({goneName} → {MainName}) · 재생을 멈췄어요"
                        : $"‘{goneName}’ 연결이 끊겼어요 · 재생을 멈췄어요", true, true);
                    LoseOutput();
                }
            }
            else if (lost && current != null)
            {
                lost = false;
                Alert = new OutputAlert($"‘{MainName}’ 다시 연결됨 · Space로 이어서", false, false);
                ClearAlertLater();
            }
        }
        else if (reason == Reason.UserChanged)
        {
            lost = false;
            Alert = null;
            // A user switch away from a device that was playing stops playback just like a loss,
            // but without an alert.
            if (previous != null && current != previous) LoseOutput();
        }

        Apply();
        Warm();
        Raise(nameof(PreviewConflict));
    }

    private void OutputFailed(string reason)
    {
        Log.Write("메인 출력 멈춤: " + reason);
        if (lost) return;
        lost = true;
        Alert = new OutputAlert($"‘{MainName}’ 출력이 멈췄어요 · 재생을 멈췄어요", true, true);
        LoseOutput();
        // OutputFailed has already set lost, so this refresh cannot raise a second loss alert; it
        // can only clear lost and show the reconnect alert.
        Refresh(Reason.SystemChanged);   // 같은 장치가 아직 연결돼 있으면 회복 알림으로 이어진다
    }

    private void LoseOutput()
    {
        Lost?.Invoke();
        audio.Close();
    }

    /// <summary>장치가 연결돼 있으면 미리 열어 둬 첫 Space 가 늦지 않게 한다</summary>
    private void Warm()
    {
        // A device is not opened while lost, so a later Space cannot quietly resume on some other
        // output. A chosen id that is not listed is also skipped.
        if (audio.IsOpen || lost || mainId != null && Devices.All(d => d.Id != mainId)) return;
        audio.Rest(false);
    }

    /// <summary>
    /// 정한 출력 정책을 엔진에 밀어넣는다.
    /// 장치와 독점 여부가 그대로면 아무것도 하지 않는다.
    /// </summary>
    private void Apply()
    {
        string? target = mainId != null && Devices.Any(d => d.Id == mainId) ? mainId : null;

        // When the chosen device is missing, the engine is still pointed at that id rather than at
        // null, because null would mean falling back to the system default.
        if (mainId != null && target == null)
        {
            // 고른 장치가 없으면 기본 장치로 대신 내지 않는다(연결되면 Space 로 이어서)
            audio.Configure(mainId, Exclusive);
            return;
        }

        // When neither the device nor the exclusive flag changed, this returns early, so calling
        // Apply again costs nothing and does not reopen the device.
        if (audio.DeviceId == target && audio.Exclusive == exclusive) return;

        if (audio.DeviceId == target && audio.IsOpen)
        {
            audio.SetExclusive(exclusive);   // 같은 장치 — 독점 여부만 바꾼다
            Raise(nameof(ExclusiveFailed));
            return;
        }

        // 장치가 바뀌는데 열려 있으면 재생 쪽에 먼저 알린다
        if (audio.IsOpen) Lost?.Invoke();
        audio.Configure(target, Exclusive);
        Raise(nameof(ExclusiveFailed));
    }

    private void KeepPreviewApart()
    {
        // Runs only when the preview is unset, no longer listed, or on the same device as the
        // main; otherwise the user's choice stands.
        if (!(previewId == null || Devices.All(d => d.Id != previewId)) && !PreviewConflict) return;

        string? main = MainDeviceId;
        // 메인으로 고른 장치와 지금 메인으로 나가는 장치는 빼고 고른다
        var rest = Devices.Where(d => d.Id != mainId && d.Id != main).ToList();
        // Preference order: built-in speaker, then a plain analog output, then anything but
        // headphones, then any device left. If nothing is left the preview id is kept as it is.
        var pick = rest.FirstOrDefault(d => d.IsBuiltInSpeaker && !d.IsHeadphone)
                ?? rest.FirstOrDefault(d => !d.IsUsb && !d.IsBluetooth && !d.IsHeadphone && !d.IsDigitalOut)
                ?? rest.FirstOrDefault(d => !d.IsHeadphone)
                ?? rest.FirstOrDefault();
        if (pick != null && pick.Id != previewId) PreviewId = pick.Id;
    }

    private void ClearAlertLater()
    {
        // Each alert bumps the serial. The delayed clear only acts if no newer alert came in
        // meanwhile, and only on a recovery alert, so a problem alert is never cleared by the
        // timer.
        int serial = ++alertSerial;
        // The continuation runs on a pool thread; Post brings the change back to the thread that
        // built this object.
        Task.Delay(6000).ContinueWith(_ => Post(() =>
        {
            if (serial == alertSerial && Alert is { IsProblem: false }) Alert = null;
        }));
    }

    private void Post(Action a)
    {
        if (context == null) a();
        else context.Post(_ => a(), null);
    }
}
