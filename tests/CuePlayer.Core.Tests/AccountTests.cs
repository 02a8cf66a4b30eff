/*
 * Tests account linking, the pack catalog and the sound-effects library against a cloud service
 * that CloudStandIn runs as a separate process. xUnit builds a fresh class instance for each test,
 * so each test gets its own service. TokenStore lives outside the instance, so Dispose deletes the
 * saved token before stopping the service; otherwise the next test's engine would start already
 * linked.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.Core.Tests;

public class AccountTests : IDisposable
{
    readonly CloudStandIn cloud = new();

    public void Dispose()
    {
        // The first test asserts that the account is not linked at start, which depends on no
        // token being left behind here.
        TokenStore.Delete();
        cloud.Dispose();
    }

    [Fact]
    public void Linking_keeps_the_token_shows_the_profile_and_unlinking_forgets_it()
    {
        using var show = new Show();
        var account = show.Engine.Account;
        Assert.False(account.IsLinked);
        account.Link();
        // The user signs in at the browser.
        Assert.True(show.Until(() => cloud.Post("/stand-in/link/approve", new { }) is { } r && r["token"] != null, 5));
        Assert.True(show.Until(() => account.IsLinked && account.Email != null, 10), account.Error);
        // The token kept on disk and the one the announcer sends are the same value.
        Assert.Equal(TokenStore.Read(), Announcer.CloudToken);
        Assert.NotNull(Announcer.CloudToken);
        // A freshly granted account has zero voice balance and no packs.
        Assert.Equal(0, account.Balance);
        Assert.Empty(account.Owned);

        // DirtyProfile is true while the given pair differs from what was last saved, and false
        // once SaveProfile has stored it.
        Assert.True(account.DirtyProfile("하늘", "하늘기획"));
        Assert.True(account.SaveProfile("하늘", "하늘기획").GetAwaiter().GetResult());
        Assert.Equal("하늘", account.DisplayName);
        Assert.False(account.DirtyProfile("하늘", "하늘기획"));

        // Another start, with the service gone: the account last seen shows, offline.
        var email = account.Email;
        // With the service stopped, the second engine can reach nothing, so its email comes from
        // the saved token and the account as last seen.
        cloud.Dispose();
        using (var again = new CueEngine(show.Settings, nullOutput: true))
        {
            Assert.True(again.Account.IsLinked);
            Assert.Equal(email, again.Account.Email);
            Assert.True(show.Until(() => again.Account.Offline, 5));
        }

        // Unlink clears the stored token and the announcer's copy together.
        account.Unlink();
        Assert.False(account.IsLinked);
        Assert.Null(TokenStore.Read());
        Assert.Null(Announcer.CloudToken);
    }

    [Fact]
    public void The_catalog_sorts_and_an_owned_pack_downloads_into_a_playlist()
    {
        // The account and its pack exist before the engine starts, so the engine reads the saved
        // token and starts linked.
        var token = cloud.Grant(0, "wedding");
        TokenStore.Save(token);
        using var show = new Show();
        DrariRiaAccount.DownloadDir = Path.Combine(show.Root, "DrariRia");
        var account = show.Engine.Account;
        account.LoadCatalog(true).GetAwaiter().GetResult();
        Assert.Equal(["wedding", "awards", "lobby"], account.Catalog.Select(p => p.Slug));
        // The loaded catalog keeps the service's order; Popular reorders it and puts awards first.
        Assert.Equal(["awards", "wedding", "lobby"], PackSorting.Sorted(account.Catalog, PackSort.Popular).Select(p => p.Slug));
        Assert.Equal(["웨딩", "시상"], PackSorting.Scenes(account.Catalog));
        // Passing a scene name narrows the catalog to that scene's one pack.
        account.LoadCatalog("시상", false).GetAwaiter().GetResult();
        Assert.Equal("awards", Assert.Single(account.Catalog).Slug);
        Assert.True(show.Until(() => account.Owned.Count > 0, 5));
        Assert.True(account.IsOwned("wedding"));
        Assert.False(account.IsOwned("awards"));
        Assert.Equal(3, account.PackTracks("wedding").GetAwaiter().GetResult()!.Count);

        List<string>? files = null;
        // Download hands its list of local files to the callback, so the test polls for it.
        account.Download(account.Owned.Single(), f => files = f);
        Assert.True(show.Until(() => files != null, 10));
        var key = show.Engine.Library.CreatePlaylist("웨딩 입장", files!);
        Assert.Equal(["01 신부 입장", "02 행진", "03 퇴장"], show.Engine.Library.Playlist(key)!.Tracks.Select(t => t.Title));
        Assert.Null(account.Downloading);

        // A pack this account has not bought: the service refuses its files.
        var notOwned = new OwnedPack("awards", "시상식 팡파르", null, [new("팡파르", new Uri(cloud.Base, "/files/packs/awards/0.wav").ToString())]);
        files = null;
        // A refused pack still calls back, with an empty list rather than null.
        account.Download(notOwned, f => files = f);
        Assert.True(show.Until(() => files != null, 10));
        Assert.Empty(files!);
    }

    [Fact]
    public void Sound_effects_come_from_a_folder_are_checked_and_need_a_login()
    {
        using var show = new Show();
        var folder = Directory.CreateDirectory(Path.Combine(show.Root, "sfx-base")).FullName;
        // Writes the file and returns its index entry; the digest defaults to the SHA-256 of the
        // bytes, and passing sha gives an entry whose file will not match.
        object Entry(string id, string file, byte[] bytes, string? sha = null)
        {
            File.WriteAllBytes(Path.Combine(folder, file), bytes);
            return new { id, category = "박수", name = id, file, bytes = bytes.Length, sha256 = sha ?? Convert.ToHexStringLower(SHA256.HashData(bytes)) };
        }
        var index = new
        {
            sounds = new[]
            {
                Entry("clap", "lib-01.m4a", [1, 2, 3, 4]),
                Entry("bad", "lib-02.m4a", [5, 6, 7], new string('0', 64)),
                Entry("bell", "door-bell.m4a", [8, 9]),
            },
        };
        File.WriteAllText(Path.Combine(folder, "index.json"), JsonSerializer.Serialize(index));
        // Points the library at this folder; the finally clears it so later tests do not see it.
        Environment.SetEnvironmentVariable("CUEPLAYER_SFX_BASE", folder);
        try
        {
            var sfx = show.Engine.Pads.Sfx;
            sfx.Refresh(true);
            Assert.True(show.Until(() => sfx.Entries.Count == 3));
            Assert.Equal(["clap", "bad", "bell"], sfx.Entries.Select(e => e.Id));

            Assert.True(sfx.Download(sfx.Entry("clap")!).GetAwaiter().GetResult());
            Assert.True(sfx.IsDownloaded(sfx.Entry("clap")!));
            // The mismatched digest fails the download, sets Error to the entry's bad-file message
            // and leaves no local file.
            Assert.False(sfx.Download(sfx.Entry("bad")!).GetAwaiter().GetResult());
            Assert.True(show.Until(() => sfx.Error == SfxLibrary.BadFileMessage("bad")));
            Assert.False(File.Exists(SfxLibrary.LocalPath(sfx.Entry("bad")!)));

            // Not a library file: with no account linked it is not fetched, and a remote asks for the login.
            var bell = sfx.Entry("bell")!;
            Assert.True(sfx.Blocked(bell));
            Assert.False(sfx.Download(bell).GetAwaiter().GetResult());
            using var remote = new RemoteControl(show.Engine, new RemoteHost(), null, show.Settings) { BindOverride = [IPAddress.Loopback] };
            remote.Enabled = true;
            var (code, body) = remote.Handle(new RemoteHttpRequest
            {
                Method = "PUT", Path = "/api/v1/pads/1/sound", Body = """{"sfx":"bell"}"""u8.ToArray(),
                Headers = new() { ["host"] = "127.0.0.1" },
            }, "127.0.0.1");
            // Setting a pad to a blocked sound is refused with 403 and a login_required body.
            Assert.Equal(403, code);
            Assert.Contains("login_required", System.Text.Encoding.UTF8.GetString(body));
        }
        finally { Environment.SetEnvironmentVariable("CUEPLAYER_SFX_BASE", null); }
    }
}
