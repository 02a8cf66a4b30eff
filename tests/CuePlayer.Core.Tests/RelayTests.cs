/*
 * Tests the relay that carries phone commands from a cloud service into RemoteControl and sends
 * hello and status messages back. Each test gets a fresh cloud object, Show, RemoteControl and
 * relay. The constructor has the cloud grant a token and gives it to the relay with a fixed device
 * id; Dispose releases them in the reverse order. Until ticks the relay on every poll, so relay
 * work moves forward only while a test waits in it. ReadQr decodes the pairing PNG by hand to
 * check the link it holds.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using CuePlayer.Core;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace CuePlayer.Core.Tests;

public class RelayTests : IDisposable
{
    readonly CloudStandIn cloud = new();
    readonly Show show = new();
    readonly RemoteControl remote;
    readonly RemoteRelay relay;
    const string Device = "device-1";

    public RelayTests()
    {
        var token = cloud.Grant(0);
        remote = new RemoteControl(show.Engine, new RemoteHost(), null, show.Settings);
        relay = new RemoteRelay(remote) { Token = () => token, DeviceId = () => Device };
    }

    public void Dispose()
    {
        relay.Dispose();
        remote.Dispose();
        show.Dispose();
        cloud.Dispose();
    }

    /// <summary>
    /// relay.Tick runs before each check; without it the relay would not move between polls.
    /// </summary>
    bool Until(Func<bool> done, double seconds = 10) => show.Until(() => { relay.Tick(); return done(); }, seconds);

    /// <summary>
    /// Posts a command for this device through the cloud and returns the reply the relay gave;
    /// Received lists what the relay has sent for the device.
    /// </summary>
    JsonObject Command(string method, string path, object? body = null, long? deadlineMs = null, string? requestId = null) =>
        (JsonObject)cloud.Post("/stand-in/relay/command", new { deviceId = Device, method, path, body, deadlineMs, requestId })!;

    List<JsonObject> Received() => cloud.Get($"/stand-in/relay/messages?deviceId={Device}")!.AsArray().Select(n => (JsonObject)n!).ToList();

    [Fact]
    public void A_phone_command_through_the_relay_starts_the_playlist_and_the_status_follows()
    {
        var key = show.Engine.Library.CreatePlaylist("입장", [show.Wav("a.wav", 10)]);
        var list = show.Engine.Library.Playlist(key)!;
        // The link stays Off until PhoneAllowed is set; then it comes Online and sends hello.
        Assert.Equal(RemoteRelay.LinkState.Off, relay.Link);
        remote.PhoneAllowed = true;
        Assert.True(Until(() => relay.Link == RemoteRelay.LinkState.Online));
        Assert.True(Until(() => Received().Any(m => (string?)m["type"] == "hello")));

        // Reporting one watcher makes the relay push status messages.
        cloud.Post("/stand-in/relay/watchers", new { deviceId = Device, count = 1 });
        Assert.True(Until(() => Received().Any(m => (string?)m["type"] == "status")));

        var result = Command("POST", "/api/v1/transport/go", new
        {
            playlistId = RemoteRoute.PlaylistID(list), trackId = RemoteRoute.TrackID(list.Tracks[0]),
        });
        Assert.Equal(200, (int)result["code"]!);
        Assert.Equal("a", (string)result["body"]!["status"]!["current"]!["title"]!);
        Assert.True(show.Player.IsPlaying);
        // LastPhone names the phone the command came from, as the cloud described it.
        Assert.Equal("휴대폰 · 테스트 폰", relay.LastPhone);
        Assert.True(Until(() => Received().Any(m => (string?)m["type"] == "status"
            && (string?)m["status"]!["state"] == "playing")));
    }

    [Fact]
    public void With_the_phone_remote_off_a_command_is_refused()
    {
        var sent = new List<string>();
        relay.Sending += sent.Add;
        // HandleMessage is fed a raw command with no cloud involved, and the reply is caught from
        // the Sending event.
        relay.HandleMessage("""{"type":"command","requestId":"r1","method":"POST","path":"/api/v1/transport/next"}""");
        Assert.True(Until(() => sent.Count > 0, 3));
        var result = JsonNode.Parse(sent[0])!;
        Assert.Equal(403, (int)result["code"]!);
        Assert.Equal("not_allowed", (string)result["body"]!["error"]!);
    }

    [Fact]
    public void A_late_or_repeated_command_is_not_run_again()
    {
        show.Engine.Library.CreatePlaylist("목록", [show.Wav("a.wav", 10), show.Wav("b.wav", 10), show.Wav("c.wav", 10)]);
        show.Player.Play(show.Engine.Library.Playlists[0].Tracks, 0);
        remote.PhoneAllowed = true;
        Assert.True(Until(() => Received().Any(m => (string?)m["type"] == "hello")));
        // The stand-in tells the time with every message; a deadline already gone is refused.
        cloud.Post("/stand-in/relay/watchers", new { deviceId = Device, count = 0 });
        show.Run(0.2);
        // A negative deadline is already past, so the reply is 408 and the song does not change.
        var late = Command("POST", "/api/v1/transport/next", deadlineMs: -1000);
        Assert.Equal(408, (int)late["code"]!);
        Assert.Equal("a", show.Player.Current.Title);

        // Both calls with the same requestId answer 200 but next runs once, leaving b rather than
        // c.
        Assert.Equal(200, (int)Command("POST", "/api/v1/transport/next", requestId: "same")["code"]!);
        Assert.Equal(200, (int)Command("POST", "/api/v1/transport/next", requestId: "same")["code"]!);
        Assert.Equal("b", show.Player.Current.Title);
    }

    [Fact]
    public void Pairing_gives_the_services_code_as_a_QR_of_the_pairing_link()
    {
        remote.PhoneAllowed = true;
        relay.MakePairCode();
        Assert.True(Until(() => relay.PairCode != null || relay.PairError != null));
        var code = relay.PairCode!.Value.Code;
        Assert.Matches("^[0-9]{6}$", code);
        var png = RemoteRelay.QrPng(RemoteRelay.PairLink(code));
        Assert.Equal($"cueremote://pair?code={code}", ReadQr(png));
    }

    [Fact]
    public void When_the_service_goes_away_the_relay_retries_and_comes_back()
    {
        remote.PhoneAllowed = true;
        Assert.True(Until(() => relay.Link == RemoteRelay.LinkState.Online));
        int port = cloud.Port;
        cloud.Dispose();
        Assert.True(Until(() => relay.Link == RemoteRelay.LinkState.Retrying, 5));
        Assert.True(Until(() => relay.Attempt >= 2, 8));
        // Listening on the same port lets the relay reach it again; the new instance is given the
        // relay's token before the link can come Online.
        using var again = new CloudStandIn(port);
        again.Post("/stand-in/grant", new { token = relay.Token() });
        Assert.True(Until(() => relay.Link == RemoteRelay.LinkState.Online, 20));
        Assert.True(Until(() => again.Get($"/stand-in/relay/messages?deviceId={Device}")!.AsArray().Count > 0));
        // The first message from the service starts the back-off over.
        again.Post("/stand-in/relay/watchers", new { deviceId = Device, count = 1 });
        Assert.True(Until(() => relay.Attempt == 0, 3));
    }

    /// <summary>Reads a 1-bit grey PNG (what the QR maker writes) and decodes the QR code in it.</summary>
    static string? ReadQr(byte[] png)
    {
        // PNG chunks follow the 8-byte signature: a 4-byte big-endian length, a 4-byte type, the
        // data, then a 4-byte CRC, hence the step of 12 + n. IHDR holds width and height at data
        // offsets 0 and 4, then bit depth and colour type, asserted as 1 and 0 for 1-bit grey.
        int width = 0, height = 0;
        var idat = new MemoryStream();
        for (int i = 8; i < png.Length;)
        {
            int n = (png[i] << 24) | (png[i + 1] << 16) | (png[i + 2] << 8) | png[i + 3];
            var type = System.Text.Encoding.ASCII.GetString(png, i + 4, 4);
            if (type == "IHDR")
            {
                width = (png[i + 8] << 24) | (png[i + 9] << 16) | (png[i + 10] << 8) | png[i + 11];
                height = (png[i + 12] << 24) | (png[i + 13] << 16) | (png[i + 14] << 8) | png[i + 15];
                Assert.Equal((1, 0), (png[i + 16], png[i + 17]));
            }
            // The IDAT chunks together form one zlib stream, so they are joined before inflating.
            if (type == "IDAT") idat.Write(png, i + 8, n);
            i += 12 + n;
        }
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        var rows = raw.ToArray();
        // Each row packs 8 pixels per byte, rounded up, after one filter byte; width 21 gives 3 +
        // 1 = 4 bytes.
        int stride = (width + 7) / 8 + 1;
        var grey = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            // Filter byte 0 means no filtering, which is the only case this reader handles without
            // undoing filters.
            Assert.Equal(0, rows[y * stride]);
            for (int x = 0; x < width; x++)
                grey[y * width + x] = (rows[y * stride + 1 + x / 8] & (0x80 >> (x % 8))) != 0 ? (byte)255 : (byte)0;
        }
        var bitmap = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(grey, width, height, RGBLuminanceSource.BitmapFormat.Gray8)));
        return new QRCodeReader().decode(bitmap)?.Text;
    }
}
