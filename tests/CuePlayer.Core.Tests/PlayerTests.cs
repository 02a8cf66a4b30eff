/*
 * Drives the player end to end over generated WAV files. Each test builds a disposable Show
 * fixture, writes short tones into its folder and starts the Player on a track list. It then
 * advances time with Run or waits with Until before checking the current, cued and ending tracks,
 * the clock position, the output rate and the play log. Every Until call is wrapped in
 * Assert.True, so a condition that never comes to hold fails the test.
 */
using CuePlayer.Core;

namespace CuePlayer.Core.Tests;

public class PlayerTests
{
    [Fact]
    public void A_folder_imported_as_a_playlist_plays_through_and_stops()
    {
        using var show = new Show();
        var folder = Path.Combine(show.Root, "1부");
        show.Wav("01 입장.wav", 1.2, folder: folder);
        show.Wav("02 축사.wav", 1.2, folder: folder);
        // The returned playlist id is passed to Play and later used to read that playlist's log
        // entries.
        var id = show.Engine.Library.ImportAsPlaylists([folder])!;
        var list = show.Engine.Library.Playlist(id)!;
        // With no crossfade the second song starts only when the first ends, so its clock reads
        // under 0.3 s right after the switch.
        show.Player.Crossfade = 0;

        show.Player.Play(list.Tracks, 0, id);
        Assert.Equal("01 입장", show.Player.Current.Title);
        Assert.True(show.Until(() => show.Player.Current?.Title == "02 축사"));
        Assert.True(show.Player.Clock.Position < 0.3);
        Assert.True(show.Until(() => show.Player.Current == null));
        Assert.False(show.Player.IsPlaying);

        var log = show.Engine.PlayLog.Entries(id, PlayLog.Today);
        Assert.Equal(["01 입장", "02 축사"], log.Select(e => e.Title));
        // Both entries end as "natural" because neither song was stopped or skipped.
        Assert.All(log, e => Assert.Equal("natural", e.End));
    }

    [Fact]
    public void The_transport_moves_what_plays()
    {
        using var show = new Show();
        var tracks = new[] { "a", "b", "c" }.Select(n => Track.FromPath(show.Wav(n + ".wav", 10), "list")).ToList();
        show.Player.FadeOutTime = 0.5;
        show.Player.Play(tracks, 0);
        show.Run(0.5);

        show.Player.TogglePlayPause();
        Assert.False(show.Player.IsPlaying);
        double held = show.Player.Clock.Position;
        show.Run(0.4);
        // The position must hold to two decimal places across 0.4 s of paused running.
        Assert.Equal(held, show.Player.Clock.Position, 2);
        show.Player.TogglePlayPause();
        Assert.True(show.Until(() => show.Player.Clock.Position > held + 0.2));

        show.Player.Seek(4);
        show.Run(0.2);
        // Seeking to 4 s and then running 0.2 s gives about 4.2 s, and the range allows 0.4 s of
        // extra slack.
        Assert.InRange(show.Player.Clock.Position, 4, 4.6);

        show.Player.Next();
        Assert.Equal("b", show.Player.Current.Title);
        show.Player.Previous();
        Assert.Equal("a", show.Player.Current.Title);

        show.Player.FadeOut();
        Assert.True(show.Player.IsFadingOut);
        // The fade uses the 0.5 s FadeOutTime set above, and afterwards the same song stays cued
        // and rewound to zero.
        Assert.True(show.Until(() => !show.Player.IsPlaying, 3));
        Assert.Equal("a", show.Player.Cued?.Title);
        Assert.Equal(0, show.Player.Clock.Position, 2);

        // A paused song that another replaces goes at once.
        show.Player.Play(tracks, 0);
        show.Run(0.3);
        show.Player.TogglePlayPause();
        show.Player.Play(tracks, 1);
        // A paused song that is replaced leaves no EndingTrack within 1 s.
        Assert.True(show.Until(() => show.Player.EndingTrack == null, 1));

        // The background duck holds while exclusive output rests in shared mode and reopens at the file's rate.
        show.Engine.Output.Exclusive = true;
        show.Engine.Output.ReleaseAfter = 0.1;
        show.Player.Play(tracks, 0);
        show.Player.ToggleBackground();
        show.Player.TogglePlayPause();
        Assert.True(show.Until(() => show.Engine.Audio.Mixer.Rate == 48000, 2));
        show.Player.TogglePlayPause();
        Assert.Equal(44100, show.Engine.Audio.Mixer.Rate);
        Assert.Equal(-15, show.Player.VoiceoverDb!.Value, 1);

        // Under shuffle the song that comes next is the one analysed ahead.
        show.Player.Shuffle = true;
        show.Player.Play(tracks, 0);
        Assert.True(show.Until(() => show.Engine.Analyzer.Fresh(show.Player.Upcoming.Path) != null, 3));
    }

    [Fact]
    public void A_tracks_out_mark_and_gain_are_kept_and_played()
    {
        using var show = new Show();
        var song = Track.FromPath(show.Wav("song.wav", 6, level: 0.5), "list");
        show.Player.SetMarks(song, 0, 2.0);
        // Worked example: -6 dB is about half amplitude, so the 0.5-level tone should peak near
        // 0.25, which the 0.22–0.28 check below expects.
        show.Player.SetGain(song.Path, -6);
        // A player made afresh from the same settings has them.
        var again = new Player(show.Engine.Audio, show.Settings);
        Assert.Equal(2.0, again.OutPoint(song));
        Assert.Equal(-6, again.GainDb(song.Path));
        // A loop stored before the file became shorter is kept inside the song.
        Assert.Equal(new EditValues(0, 6, 0, 0, (0, 6)), new EditValues(1, 4, 0, 0, (-1, 9)).Clamped(6));

        show.Player.Play([song], 0);
        show.Run(0.5);
        Assert.InRange(show.OutputPeak(), 0.22f, 0.28f);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.True(show.Until(() => show.Player.Current == null, 5));
        // With an out mark at 2.0 s and 0.5 s already run, about 1.5 s remain before the player
        // empties, and the range allows timing slack.
        Assert.InRange(watch.Elapsed.TotalSeconds, 1.0, 2.2);
    }

    [Fact]
    public void A_crossfade_starts_the_next_song_before_the_end_and_a_stop_mark_cues_it_instead()
    {
        using var show = new Show();
        var tracks = new[] { "a", "b", "c" }.Select(n => Track.FromPath(show.Wav(n + ".wav", 3), "list")).ToList();
        // A 1 s crossfade on 3 s songs starts b about 2 s into a, so b's clock reads under 0.5 s
        // right after the switch.
        show.Player.Crossfade = 1;
        show.Player.Play(tracks, 0);
        Assert.True(show.Until(() => show.Player.Current?.Title == "b"));
        // The outgoing song is still named while it fades under the next.
        Assert.Equal("a", show.Player.EndingTrack?.Title);
        Assert.True(show.Player.Clock.Position < 0.5);
        Assert.True(show.Until(() => show.Player.EndingTrack == null, 2));

        // With a stop mark on b, playback halts after b instead of moving on, and c is left cued.
        show.Player.ToggleStopAfter([tracks[1].Path]);
        Assert.True(show.Until(() => !show.Player.IsPlaying, 4));
        Assert.Equal("c", show.Player.Cued?.Title);
    }
}
