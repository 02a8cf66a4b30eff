using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>
/// Updates for installed builds: asks this device's update feed (<see cref="DevicePing.Feed"/>)
/// for the newest version, downloads its installer and starts it. The feed's latest.json reads
/// <c>{ "version": "1.4.0", "url": "…/CuePlayer-Setup-1.4.0.exe" }</c>.
/// </summary>
public sealed class UpdateService : Observable
{
    public enum UpdateState { Idle, Checking, Available, Downloading, Failed }

    static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromHours(6) };
    string? url;

    public UpdateService(string version)
    {
        CurrentVersion = version;
        timer.Tick += (_, _) => Check();
    }

    public string CurrentVersion { get; }

    /// <summary>Run from an installation (Program Files or the user's Programs folder), not from a build folder.</summary>
    public bool IsInstalled
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData }
                .Select(Environment.GetFolderPath).Where(p => p.Length > 0)
                .Any(p => dir.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }
    }

    bool checking;
    public bool Checking { get => checking; private set { if (Set(ref checking, value)) Changed(); } }
    DateTime? checkedAt;
    public DateTime? CheckedAt { get => checkedAt; private set { if (Set(ref checkedAt, value)) Changed(); } }
    string? available;
    /// <summary>The newer version the feed offers, or null.</summary>
    public string? Available { get => available; private set { if (Set(ref available, value)) Changed(); } }
    string? error;
    public string? Error { get => error; private set { if (Set(ref error, value)) Changed(); } }
    double progress = -1;
    /// <summary>0..1 while the installer downloads; below 0 otherwise.</summary>
    public double Progress { get => progress; private set { if (Set(ref progress, value)) Changed(); } }
    bool dismissed;
    /// <summary>"나중에" was pressed: the banner stays away until the next version.</summary>
    public bool Dismissed { get => dismissed; set { if (Set(ref dismissed, value)) Changed(); } }

    public UpdateState State => Progress >= 0 ? UpdateState.Downloading : Checking ? UpdateState.Checking
        : Error != null ? UpdateState.Failed : Available != null ? UpdateState.Available : UpdateState.Idle;

    public string StatusText => State switch
    {
        UpdateState.Checking => "확인하는 중…",
        UpdateState.Downloading => $"받는 중 {Progress:P0}",
        UpdateState.Failed => Error!,
        UpdateState.Available => $"새 버전 {Available}이 있어요",
        _ => CheckedAt is { } at ? $"지금 버전 {CurrentVersion}이 최신이에요 · {at:M월 d일 HH:mm} 확인" : $"지금 버전 {CurrentVersion}",
    };

    void Changed() { Raise(nameof(State)); Raise(nameof(StatusText)); }

    /// <summary>Checks once now and then every six hours, for installed builds.</summary>
    public void Start()
    {
        if (!IsInstalled) return;
        Check();
        timer.Start();
    }

    public async void Check()
    {
        if (Checking || Progress >= 0) return;
        Checking = true;
        Error = null;
        try
        {
            var json = JsonNode.Parse(await http.GetStringAsync(DevicePing.Feed + "latest.json"));
            var version = (string?)json?["version"];
            url = (string?)json?["url"];
            bool newer = version != null && url != null && Version.TryParse(version, out var v)
                && Version.TryParse(CurrentVersion, out var mine) && v > mine;
            if (newer && version != Available) Dismissed = false;
            Available = newer ? version : null;
            CheckedAt = DateTime.Now;
        }
        catch (Exception e)
        {
            Log.Write("업데이트 확인 실패: " + e.Message);
            Error = "업데이트를 확인하지 못했어요 · 인터넷 연결을 확인해 주세요";
        }
        finally { Checking = false; }
    }

    /// <summary>Downloads the installer and starts it, then the program closes for it. Never
    /// while music or an announcement is going.</summary>
    public async void Install(bool busy)
    {
        if (Available == null || url == null || Progress >= 0) return;
        if (busy) { Error = "재생 · 방송이 끝난 뒤에 업데이트할게요"; return; }
        Error = null;
        var file = Path.Combine(Path.GetTempPath(), "CuePlayer-Setup-" + Available + ".exe");
        try
        {
            Progress = 0;
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(file + ".part");
                var buffer = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                    if (total > 0) Progress = (double)done / total;
                }
            }
            File.Move(file + ".part", file, true);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            App.Quit();
        }
        catch (Exception e)
        {
            Log.Write("업데이트 받기 실패: " + e.Message);
            Progress = -1;
            Error = "새 버전을 받지 못했어요 · 다시 눌러 주세요";
        }
    }
}
