using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>일간 접속 수집 — 외부 의존 없이 HTTPS POST 한 번.
/// 내용은 익명 기기 id·플랫폼(win)·앱 버전뿐. 앱이 켜질 때와 한 시간마다 확인해 오늘(KST) 한 번만 보낸다.</summary>
public static class DevicePing
{
    private const string Endpoint = "https://service.example/cueplayer/ping";
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static DispatcherTimer? timer;

    /// <summary>익명 기기 id — 수집 전용.
    /// 저장된 값이 없거나 올바르지 않으면 새로 뽑아 저장해 재사용한다.</summary>
    public static string DeviceId
    {
        get
        {
            var s = App.Engine.Settings;
            var saved = s.Get<string>("deviceId");
            // A saved value that is missing or is not a GUID is replaced with a fresh one, so the
            // id always parses as a GUID.
            if (saved is not null && Guid.TryParse(saved, out _)) return saved;
            var id = Guid.NewGuid().ToString("D");
            s.Set("deviceId", id);
            return id;
        }
    }

    /// <summary>사람이 옮겨 적는 짧은 코드 — 기기 id 앞 6자리.</summary>
    public static string Code => DeviceId.Replace("-", "")[..6].ToUpperInvariant();

    /// <summary>이 기기 전용 갱신 피드 주소.</summary>
    public static string Feed => $"https://service.example/cueplayer/download/d/{DeviceId}/win/";

    /// <summary>앱이 켜질 때 한 번, 이후 한 시간마다 깨어나 오늘치를 보낸다(보냈으면 아무것도 안 한다).</summary>
    public static void Start(string version)
    {
        // A second call does nothing, so only one hourly timer ever exists.
        if (timer is not null) return;
        timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += (_, _) => Send(version);
        timer.Start();
        // 첫 시도는 앱 시작 10초 뒤.
        _ = Task.Delay(10000).ContinueWith(_ => Application.Current?.Dispatcher.BeginInvoke(() => Send(version)));
    }

    private static string Today()
    {
        // KST is UTC+9 with no daylight saving. For example, 15:00 UTC on one day is already 00:00
        // of the next day in KST.
        var kst = DateTime.UtcNow.AddHours(9);
        return kst.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Any exception from the request is caught inside, so this async void never throws to the
    /// dispatcher.
    /// </summary>
    private static async void Send(string version)
    {
        var day = Today();
        var s = App.Engine.Settings;
        // The day is stored only after a successful response, so a failed send is retried on the
        // next hourly tick.
        if (s.Get<string>("devicePingDay") == day) return;
        try
        {
            var body = JsonSerializer.Serialize(new { id = DeviceId, platform = "win", version });
            using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            req.Headers.UserAgent.ParseAdd("CuePlayer/" + version);
            using var res = await http.SendAsync(req);
            if (res.IsSuccessStatusCode) s.Set("devicePingDay", day);
        }
        catch { /* 실패하면 다음 시도에 다시 보낸다 */ }
    }
}
