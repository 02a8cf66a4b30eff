/*
 * Exercises the effect pads from start to finish. It covers triggering over music in pause and
 * stop modes, the two repress behaviours, paging, the play log, saving and loading event sets with
 * export and import, cache naming and pruning, and moving banks. It also covers carrying an older
 * flat layout into the first bank. Each test builds its own Show with generated WAV files and
 * polls with Until wherever playback runs on its own clock.
 */
using CuePlayer.Core;

namespace CuePlayer.Core.Tests;

public class PadTests
{
    [Fact]
    public void Pads_play_over_the_music_as_set_and_a_set_brings_a_show_back()
    {
        using var show = new Show();
        var pads = show.Engine.Pads;
        var song = Track.FromPath(show.Wav("song.wav", 20), "list");
        int a = pads.Slots[0].Id, b = pads.Slots[1].Id;
        pads.Assign(a, show.Wav("박수.wav", 1.5, level: 0.8));
        pads.Assign(b, show.Wav("팡파레.wav", 6, level: 0.8));
        // The edit and boost set here must match what CacheName is given below; otherwise the
        // expected rendered file name differs and the wait times out.
        pads.SetEdit(a, new PadEdit { Start = 0.2, GainDB = 3 });
        pads.Boost = PadBoost.Loud;
        // The pad with its edit and boost is rendered ahead into the pad cache.
        var rendered = Path.Combine(AppPaths.Cache("pads"), EffectPads.CacheName(pads.Slots[0].Path!, 5, pads.Slots[0].Edit));
        Assert.True(show.Until(() => File.Exists(rendered)));

        show.Player.Play([song], 0, "list");
        show.Run(0.3);
        // In Pause mode a pad holds the music: PadHolding turns on, the clock then stands still,
        // and once the pad has ended the clock moves on again.
        pads.MusicMode = PadMusic.Pause;
        pads.Trigger(a);
        Assert.Contains(a, pads.Playing);
        Assert.True(show.Until(() => show.Player.PadHolding, 2));
        // The hold ramps the music down first; the clock stands once the ramp is over.
        show.Run(0.1);
        double held = show.Player.Clock.Position;
        show.Run(0.3);
        // Compared to two decimal places, so the held clock may drift by less than 0.005 s.
        Assert.Equal(held, show.Player.Clock.Position, 2);
        Assert.True(show.Until(() => !pads.AnyPlaying, 3));
        Assert.True(show.Until(() => show.Player.Clock.Position > held + 0.2, 2));
        Assert.False(show.Player.PadHolding);

        // Under Stop, pressing b while it plays ends it, so nothing is left playing after the
        // second press.
        pads.Repress = PadRepress.Stop;
        pads.Trigger(b);
        show.Run(0.5);
        pads.Trigger(b);
        Assert.True(show.Until(() => !pads.AnyPlaying, 3));

        // Under Restart, the second press at about 1.2 s starts b over, so 0.1 s later its played
        // time is under 0.5 s rather than about 1.3 s.
        pads.Repress = PadRepress.Restart;
        pads.Trigger(b);
        show.Run(1.2);
        pads.Trigger(b);
        show.Run(0.1);
        Assert.True(pads.Timing(b)!.Value.Played < 0.5);
        pads.StopAll();
        Assert.True(show.Until(() => !pads.AnyPlaying, 3));

        // In Stop mode a pad stops the music but leaves the song cued rather than clearing it.
        pads.MusicMode = PadMusic.Stop;
        pads.Trigger(a);
        Assert.True(show.Until(() => !show.Player.IsPlaying, 2));
        Assert.Equal("song", show.Player.Cued?.Title);

        // AddPage selects the new, empty bank at index 1; NextPage from the last bank wraps to 0.
        pads.AddPage();
        Assert.Equal(1, pads.PageIndex);
        Assert.Null(pads.Slots[0].Path);
        pads.NextPage();
        Assert.Equal(0, pads.PageIndex);

        // Six presses give five pad entries, in press order: one of the repeated presses of b adds
        // no entry.
        var log = show.Engine.PlayLog.Entries("list", PlayLog.Today).Where(e => e.K == "pad").Select(e => e.Title);
        Assert.Equal(["박수", "팡파레", "팡파레", "팡파레", "박수"], log);
    }

    [Fact]
    public void An_event_set_saves_loads_and_travels_to_another_computer()
    {
        using var show = new Show();
        var lib = show.Engine.Library;
        var pads = show.Engine.Pads;
        var first = lib.CreatePlaylist("1부", [show.Wav("a.wav", 1), show.Wav("b.wav", 1)]);
        pads.Assign(pads.Slots[2].Id, show.Wav("pad.wav", 1));
        pads.Clear(pads.Slots[3].Id);
        var sets = new EventSets();
        // The saved set holds the current playlists and the pad layout, including the cleared slot
        // 3.
        sets.Save("결혼식", lib, pads);

        lib.DeletePlaylist(first);
        lib.CreatePlaylist("다른 행사", [show.Wav("c.wav", 1)]);
        pads.Clear(pads.Slots[2].Id);
        // Loading replaces the playlists and pads; the set under BackupName holds what was
        // replaced, as the checks below show.
        sets.Load(sets.Items.Single(s => s.Name == "결혼식"), lib, pads);
        Assert.Equal(["1부"], lib.Playlists.Select(p => p.Name));
        Assert.Equal(["a", "b"], lib.Playlists[0].Tracks.Select(t => t.Title));
        Assert.EndsWith("pad.wav", pads.Slots[2].Path);
        var backup = sets.Items.Single(s => s.Name == EventSets.BackupName);
        Assert.Equal(["다른 행사"], backup.Playlists.Select(p => p.Name));
        // An older set, with no banks, loads its cleared pad as empty.
        var older = sets.Items.Single(s => s.Name == "결혼식");
        older.PadsPages = null;
        sets.Load(older, lib, pads);
        Assert.True(pads.Slots[3].IsEmpty);
        Assert.EndsWith("pad.wav", pads.Slots[2].Path);

        var file = Path.Combine(show.Root, "결혼식.cueset.json");
        EventSets.Export(sets.Items.Single(s => s.Name == "결혼식"), file);
        using var other = new Show();
        var imported = new EventSets();
        Assert.Equal("결혼식", imported.Import(file));
        // A second import of the same name keeps the first and takes a suffixed name.
        Assert.Equal("결혼식 (가져옴)", imported.Import(file));
        // A set file whose own-sound map is null imports and still lists.
        var bare = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file))!;
        bare["PadsCustom"] = null; bare["PadsPages"] = null;
        File.WriteAllText(file, bare.ToJsonString());
        // A third import of the same file gets yet another name, so the name is read back rather
        // than assumed.
        var name = imported.Import(file);
        Assert.StartsWith("플레이리스트 1개", imported.Items.Single(s => s.Name == name).Summary);
        // Loading into the second Show shows the set brings its playlists to an engine that never
        // had them.
        imported.Load(imported.Items.Single(s => s.Name == "결혼식"), other.Engine.Library, other.Engine.Pads);
        Assert.Equal(["1부"], other.Engine.Library.Playlists.Select(p => p.Name));
    }

    [Fact]
    public void The_pad_cache_is_keyed_by_sound_edit_and_level_and_pruned_when_unused()
    {
        using var show = new Show();
        var pad = show.Wav("pad.wav", 1);
        // The name changes with the level argument and with a non-empty edit. PadEdit.None names
        // the same as no edit. Moving the source's write time also changes the name, so an edited
        // source is rendered afresh.
        var plain = EffectPads.CacheName(pad, 0);
        Assert.NotEqual(plain, EffectPads.CacheName(pad, 5));
        Assert.NotEqual(plain, EffectPads.CacheName(pad, 0, new PadEdit { FadeIn = 0.5 }));
        Assert.Equal(plain, EffectPads.CacheName(pad, 0, PadEdit.None));
        File.SetLastWriteTimeUtc(pad, DateTime.UtcNow.AddMinutes(-5));
        Assert.NotEqual(plain, EffectPads.CacheName(pad, 0));

        var dir = Directory.CreateDirectory(Path.Combine(show.Root, "cache")).FullName;
        string Cached(string name, double daysOld)
        {
            var f = Path.Combine(dir, name);
            File.WriteAllText(f, "");
            File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-daysOld));
            return f;
        }
        // The in-use render is the oldest file yet must stay because its name comes from a listed
        // source; the unreferenced files stay only while young.
        var inUse = Cached(EffectPads.CacheName(pad, 9), 3);
        var stale = Cached("old.wav", 2);
        var fresh = Cached("new.wav", 0.5);
        var partial = Cached("half.tmp", 0.1);
        // Exactly two go: the 2-day-old unreferenced .wav and the .tmp, which is removed even
        // though it is the newest.
        Assert.Equal(2, EffectPads.PruneCache([pad], dir).Deleted);
        Assert.True(File.Exists(inUse) && File.Exists(fresh));
        Assert.False(File.Exists(stale) || File.Exists(partial));
    }

    [Fact]
    public void Banks_move_and_an_old_layout_is_carried_into_the_first_bank()
    {
        using var show = new Show();
        var pads = show.Engine.Pads;
        // On an empty data folder the first bank holds the sounds shipped beside the program.
        Assert.Equal(["팡파레", "환호", "드럼롤", "수상자 발표", "정답", "오답", "시간 종료", "깜짝 공개", "박수", "긴장 배경"],
            pads.Slots.Select(s => s.DefaultName));
        pads.RenamePage("1부");
        pads.AddPage();
        pads.RenamePage("2부");
        // The current bank, "2부" at index 1, moves to the front and the selection follows it to 0;
        // a second move at index 0 changes nothing.
        pads.MovePage(-1);
        Assert.Equal(["2부", "1부"], pads.Pages.Select(p => p.Name));
        Assert.Equal(0, pads.PageIndex);
        pads.MovePage(-1);
        Assert.Equal(0, pads.PageIndex);

        // An older version wrote its own flat layout after this one last saved: its changed slot
        // is carried into the first bank once.
        var old = show.Wav("예전.wav", 1);
        show.Settings.Set("padsCustom", new Dictionary<string, string> { ["3"] = old });
        // A fresh engine on the same settings reads the flat layout written behind the first one
        // and takes slot 3 into bank 0.
        var again = new CueEngine(show.Settings, nullOutput: true);
        Assert.Equal(old, again.Pads.Pages[0].Custom["3"]);
        // padsLegacyLastCustom keeps the flat layout that was taken in.
        Assert.Equal(old, show.Settings.Get<Dictionary<string, string>>("padsLegacyLastCustom")!["3"]);
        // Disposed by hand, as this second engine sits outside the using that owns show.
        again.Dispose();
    }
}
