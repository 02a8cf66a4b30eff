/*
 * Tests RemoteControl's local HTTP API: routes, error codes, filtering by host, origin and
 * address, and token plus signature checks for network scope. Start builds the remote on loopback
 * and Call sends real HTTP requests to BoundPort. Some checks skip the socket and call Handle with
 * a built request and a chosen remote address, which lets them pose as another device. Two Error
 * overloads read the "error" field from either kind of result.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using CuePlayer.Core;

namespace CuePlayer.Core.Tests;

public class RemoteTests
{
    /// <summary>
    /// One HttpClient serves every test; Call uses its synchronous Send.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>The remote as the program's start builds it, switched on, on a free loopback port.</summary>
    static RemoteControl Start(Show show, RemoteHost? host = null)
    {
        // BindOverride is set at construction, before Enabled, so the listener binds to loopback
        // only; Problem explains a failed start.
        var remote = new RemoteControl(show.Engine, host ?? new RemoteHost(), null, show.Settings)
            { BindOverride = [IPAddress.Loopback] };
        remote.Enabled = true;
        remote.Port = 0;
        Assert.True(remote.Listening, remote.Problem);
        return remote;
    }

    static (int Code, JsonObject Json) Call(RemoteControl remote, string method, string path, string? body = null,
        Action<HttpRequestMessage>? headers = null)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{remote.BoundPort}{path}");
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        headers?.Invoke(req);
        using var resp = Http.Send(req);
        var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Every response, errors included, must be a JSON object, or the cast fails.
        return ((int)resp.StatusCode, (JsonObject)JsonNode.Parse(text)!);
    }

    static string State(RemoteControl remote) => (string)Call(remote, "GET", "/api/v1/status").Json["status"]!["state"]!;

    [Fact]
    public void A_controller_reads_the_show_and_drives_the_transport_and_pads()
    {
        using var show = new Show();
        var folder = Path.Combine(show.Root, "입장");
        show.Wav("a.wav", 10, folder: folder);
        show.Wav("b.wav", 10, folder: folder);
        var listKey = show.Engine.Library.ImportAsPlaylists([folder])!;
        show.Engine.Pads.Assign(show.Engine.Pads.Slots[0].Id, show.Wav("pad.wav", 4));
        int go = 0, hold = 0;
        // The counters record the host callbacks that the go-button routes invoke.
        using var remote = Start(show, new RemoteHost { GoPress = () => go++, GoHold = () => hold++ });

        var lists = Call(remote, "GET", "/api/v1/playlists").Json["playlists"]!.AsArray();
        var list = Assert.Single(lists)!;
        Assert.Equal("입장", (string)list["name"]!);
        Assert.Equal(2, (int)list["trackCount"]!);
        var tracks = Call(remote, "GET", $"/api/v1/playlists/{list["id"]}").Json["playlist"]!["tracks"]!.AsArray();
        Assert.Equal(["a", "b"], tracks.Select(t => (string)t!["title"]!));
        Assert.Equal(300, (int)Call(remote, "GET", "/api/v1/announce").Json["announce"]!["maxLength"]!);

        // Ids are taken from the listing responses rather than built locally.
        var played = Call(remote, "POST", "/api/v1/transport/go",
            $"{{\"playlistId\":\"{list["id"]}\",\"trackId\":\"{tracks[1]!["id"]}\"}}");
        Assert.Equal(200, played.Code);
        Assert.Equal("b", (string)played.Json["status"]!["current"]!["title"]!);
        Assert.Equal(listKey, show.Player.QueueListID);
        show.Run(0.3);
        Assert.Equal("playing", State(remote));

        Call(remote, "POST", "/api/v1/transport/pause");
        Assert.False(show.Player.IsPlaying);
        Call(remote, "POST", "/api/v1/transport/resume");
        Assert.True(show.Player.IsPlaying);
        Call(remote, "POST", "/api/v1/transport/seek", "{\"position\":4}");
        show.Run(0.1);
        Assert.InRange(show.Player.Clock.Position, 4, 4.5);
        // A skip of -2 from about 4 s lands between 2 and 2.5 s.
        Call(remote, "POST", "/api/v1/transport/skip", "{\"by\":-2}");
        show.Run(0.1);
        Assert.InRange(show.Player.Clock.Position, 2, 2.5);
        Call(remote, "POST", "/api/v1/transport/restart");
        show.Run(0.1);
        Assert.True(show.Player.Clock.Position < 0.5);
        Call(remote, "POST", "/api/v1/transport/previous");
        Assert.Equal("a", show.Player.Current.Title);
        Call(remote, "POST", "/api/v1/transport/next");
        Assert.Equal("b", show.Player.Current.Title);

        Call(remote, "PUT", "/api/v1/background", "{\"enabled\":true}");
        Assert.True(show.Player.VoiceoverActive);
        Call(remote, "PUT", "/api/v1/stop-after", "{\"enabled\":true}");
        // Stop-after set through the API applies to the current song.
        Assert.True(show.Player.StopsAfter(show.Player.Current));
        Call(remote, "PUT", "/api/v1/repeat", "{\"enabled\":true}");
        Assert.Equal(PlayMode.RepeatOne, show.Player.Mode);
        Call(remote, "PUT", "/api/v1/repeat", "{\"enabled\":false}");
        Assert.Equal(PlayMode.Continuous, show.Player.Mode);

        Call(remote, "POST", "/api/v1/go-button");
        Call(remote, "POST", "/api/v1/go-button/hold");
        Assert.Equal((1, 1), (go, hold));

        Call(remote, "POST", "/api/v1/pads/1/trigger");
        Assert.True(show.Engine.Pads.AnyPlaying);
        Call(remote, "POST", "/api/v1/pads/stop");
        Assert.True(show.Until(() => !show.Engine.Pads.AnyPlaying, 4));
        show.Engine.Pads.AddPage();
        // Pages are numbered from 1 on the API: page 1 selects index 0, and next then moves to
        // index 1.
        Call(remote, "PUT", "/api/v1/pads/page", "{\"page\":1}");
        Assert.Equal(0, show.Engine.Pads.PageIndex);
        Call(remote, "POST", "/api/v1/pads/page/next");
        Assert.Equal(1, show.Engine.Pads.PageIndex);

        Call(remote, "POST", "/api/v1/transport/fadeout");
        Assert.True(show.Player.IsFadingOut);
        Call(remote, "POST", "/api/v1/transport/stop");
        // After stop the reported state is "paused".
        Assert.Equal("paused", State(remote));
    }

    [Fact]
    public void Unknown_routes_and_bad_bodies_get_the_codes_errors()
    {
        using var show = new Show();
        using var remote = Start(show);
        Assert.Equal((404, "not_found"), Error(Call(remote, "GET", "/api/v1/nothing")));
        // A route that exists gives 405 for the wrong method rather than 404.
        Assert.Equal((405, "method_not_allowed"), Error(Call(remote, "GET", "/api/v1/transport/go")));
        // A non-object body and a negative position are both rejected as bad_request.
        Assert.Equal((400, "bad_request"), Error(Call(remote, "POST", "/api/v1/transport/seek", "[1]")));
        Assert.Equal((400, "bad_request"), Error(Call(remote, "POST", "/api/v1/transport/seek", "{\"position\":-1}")));
        // Go with no body and nothing cued gives 409 no_track.
        Assert.Equal((409, "no_track"), Error(Call(remote, "POST", "/api/v1/transport/go")));
        show.Engine.Pads.Clear(3);
        Assert.Equal((404, "not_found"), Error(Call(remote, "POST", "/api/v1/pads/3/trigger")));
        remote.Enabled = false;
        // Once Enabled is false, Handle is called directly and answers 503.
        Assert.Equal((503, "disabled"), Error(remote.Handle(Request("GET", "/api/v1/status"), "127.0.0.1")));
    }

    [Fact]
    public void Only_plain_requests_to_an_address_are_taken()
    {
        using var show = new Show();
        using var remote = Start(show);
        Assert.Equal(200, Call(remote, "GET", "/api/v1/status").Code);
        // A Host naming a domain, or any Origin header, is refused even from loopback; a
        // non-loopback address is refused in local-only scope.
        Assert.Equal((403, "bad_host"), Error(Call(remote, "GET", "/api/v1/status",
            headers: r => r.Headers.Host = "cueplayer.example")));
        Assert.Equal((403, "browser"), Error(Call(remote, "GET", "/api/v1/status",
            headers: r => r.Headers.Add("Origin", "http://127.0.0.1"))));
        Assert.Equal((403, "local_only"), Error(remote.Handle(Request("GET", "/api/v1/status"), "192.168.0.20")));
        // A bracketed IPv6 address with a port passes; the short form "127.1" and "localhost:"
        // with an empty port do not.
        Assert.True(RemoteControl.HostAllowed("[::1]:53100"));
        Assert.False(RemoteControl.HostAllowed("127.1"));
        Assert.False(RemoteControl.HostAllowed("localhost:"));
    }

    [Fact]
    public void On_the_network_a_request_carries_the_token_and_is_signed_from_other_devices()
    {
        using var show = new Show();
        using var remote = Start(show);
        // In Lan scope, loopback requests need the bearer token; from another address the token
        // alone gets sign_required.
        remote.ReceiveFrom = RemoteControl.Scope.Lan;
        Assert.True(remote.Listening);
        var token = remote.Token;
        // The first start's token is kept, so a configured phone still gets in after a restart.
        using (var restarted = new RemoteControl(show.Engine, new RemoteHost(), null, show.Settings))
            Assert.Equal(token, restarted.Token);

        Assert.Equal((401, "unauthorized"), Error(Call(remote, "GET", "/api/v1/status")));
        Assert.Equal(200, Call(remote, "GET", "/api/v1/status",
            headers: r => r.Headers.Add("Authorization", "Bearer " + token)).Code);
        const string phone = "192.168.0.20";
        Assert.Equal((401, "sign_required"), Error(remote.Handle(
            Request("GET", "/api/v1/status", ("authorization", "Bearer " + token)), phone)));

        var now = DateTime.Now;
        // A fixed clock lets the test control the time window and the block expiry.
        remote.Now = () => now;
        // Signs method, path, Unix-seconds time, nonce and an empty body with the given key, and
        // sends them as headers.
        RemoteHttpRequest Signed(string nonce, DateTime at, string key)
        {
            var time = new DateTimeOffset(at).ToUnixTimeSeconds().ToString();
            return Request("POST", "/api/v1/transport/next", ("x-cue-time", time), ("x-cue-nonce", nonce),
                ("x-cue-signature", RemoteControl.Signature(key, "POST", "/api/v1/transport/next", time, nonce, [])));
        }
        Assert.Equal(200, remote.Handle(Signed("nonce-0000000001", now, token), phone).Item1);
        // A repeated nonce gives replayed; a time 6 minutes old gives clock.
        Assert.Equal((401, "replayed"), Error(remote.Handle(Signed("nonce-0000000001", now, token), phone)));
        Assert.Equal((401, "clock"), Error(remote.Handle(Signed("nonce-0000000002", now.AddMinutes(-6), token), phone)));

        // Ten wrong signatures in a minute block the device, right token or not.
        for (int i = 0; i < 10; i++)
            Assert.Equal((401, "unauthorized"), Error(remote.Handle(Signed($"wrong-nonce-{i:D6}", now, "not the token"), phone)));
        // After ten failures from that address, even the right key gets 429; 61 s later the same
        // key is accepted.
        Assert.Equal((429, "too_many"), Error(remote.Handle(Signed("nonce-0000000003", now, token), phone)));
        now = now.AddSeconds(61);
        Assert.Equal(200, remote.Handle(Signed("nonce-0000000004", now, token), phone).Item1);
    }

    static RemoteHttpRequest Request(string method, string path, params (string, string)[] headers) => new()
    {
        Method = method,
        Path = path,
        Headers = headers.Append(("host", "127.0.0.1:53100")).ToDictionary(h => h.Item1, h => h.Item2),
    };

    static (int, string) Error((int Code, JsonObject Json) r) => (r.Code, (string)r.Json["error"]!);

    static (int, string) Error((int Code, byte[] Body) r) => (r.Code, (string)JsonNode.Parse(r.Body)!["error"]!);
}
