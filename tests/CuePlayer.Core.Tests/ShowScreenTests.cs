/*
 * Tests for the data behind the program's screens, each building a fresh Show with its own
 * temporary folder and engine, writing sine WAVs of known level, length and silent head, and
 * driving the player. Time only moves while Until or Run tick the engine and pump its UI posts, so
 * every check on playback waits on one of them first. The asserted numbers follow from the
 * generated tones: a sine's peak level gives its dBFS, and its lengths and the crossfade give the
 * times.
 */
using CuePlayer.Core;
using CuePlayer.Core.Audio;

namespace CuePlayer.Core.Tests;

/// <summary>The engine's part of the screens: loudness, pre-show check, meters, presenter clock, play log, cue sheet.</summary>
public class ShowScreenTests
{
    [Fact]
    public void Loudness_is_measured_stored_reused_and_levels_a_quiet_song()
    {
        using var show = new Show();
        // A 1 kHz sine at -20 dBFS in both channels reads about -20 LUFS.
        var song = show.Wav("quiet.wav", 4, level: 0.1, hz: 1000, silentHead: 0.5);
        var a = show.Engine.Analyzer;
        TrackAnalysis? r = null;
        // The result arrives through the callback, which only runs once Until pumps the posted
        // work.
        a.Analyze(song, x => r = x);
        Assert.True(show.Until(() => r != null));
        Assert.InRange(r!.Lufs!.Value, -21, -19);
        // A sine's RMS sits about 3 dB under its peak, so a 0.1 peak (-20 dBFS) reads near -23 dB.
        Assert.InRange(r.RmsDB, -24, -22);
        Assert.InRange(r.Lead, 0.45, 0.55);
        // The first of the 300 peak bins falls inside the silent head, so it must be lower than
        // the last.
        Assert.Equal(300, r.Peaks.Length);
        Assert.True(r.Peaks[0] < r.Peaks[299]);

        a.SaveNow();
        Assert.True(File.Exists(AppPaths.Analysis));
        // A second Analyzer reading the saved file returns the same loudness, so the stored result
        // is reused rather than measured again.
        Assert.Equal(r.Lufs, new Analyzer(AppPaths.Analysis).Result(song)?.Lufs);
        // Moving the file's write time makes the stored result count as stale, so the next lookup
        // returns null.
        File.SetLastWriteTimeUtc(song, DateTime.UtcNow.AddMinutes(1));
        Assert.Null(new Analyzer(AppPaths.Analysis).Result(song));

        show.Player.Normalize = true;
        show.Player.LoudnessRaise = true;
        show.Player.LoudnessTarget = -16;
        show.Player.Play([Track.FromPath(song, "list")], 0);
        Assert.True(show.Until(() => show.Player.Clock.Position > 2));
        // Raised by about 4 dB toward the target: 0.1 becomes about 0.16.
        Assert.InRange(show.OutputPeak(), 0.14f, 0.18f);
        // A song whose measurement lands while it plays is raised too.
        var late = show.Wav("late.wav", 4, level: 0.1, hz: 1000);
        show.Player.EjectCurrent();
        show.Player.Play([Track.FromPath(late, "list")], 0);
        // This waits for both the late measurement and two seconds of play, so the peak is read
        // after the gain has been applied mid-song.
        Assert.True(show.Until(() => a.Fresh(late) != null && show.Player.Clock.Position > 2));
        Assert.InRange(show.OutputPeak(), 0.14f, 0.18f);
        // A song offered for resuming after a restart comes back levelled.
        show.Player.EjectCurrent();
        show.Player.PrepareResume([Track.FromPath(song, "list")], 0, 1, null);
        show.Player.TogglePlayPause();
        Assert.True(show.Until(() => show.Player.Clock.Position > 2));
        Assert.InRange(show.OutputPeak(), 0.14f, 0.18f);
        // The gain is limited: a 14 dB shortfall gives only 6 dB, a 16 dB excess gives -12 dB, and
        // with raising off a quiet song gets none.
        Assert.Equal(6, Player.LoudnessGainDb(-30, -16, true));
        Assert.Equal(0, Player.LoudnessGainDb(-30, -16, false));
        Assert.Equal(-12, Player.LoudnessGainDb(0, -16, true));
    }

    [Fact]
    public void The_pre_show_check_names_each_problem_and_passes_a_clean_list()
    {
        using var show = new Show();
        var lib = show.Engine.Library;
        var clean = new[] { "a", "b", "c" }.Select(n => show.Wav(n + ".wav", 20, level: 0.1)).ToList();
        var late = show.Wav("late.wav", 20, level: 0.1, silentHead: 3);
        var loud = show.Wav("loud.wav", 20, level: 0.32);
        var gone = show.Wav("gone.wav", 1);
        var all = clean.Append(late).Append(loud).Append(gone).ToList();
        var key = lib.CreatePlaylist("점검", all);
        // The file is deleted after the list is made, and the recheck is what lets the list see it
        // missing.
        File.Delete(gone);
        lib.RecheckFiles();
        var analysis = all.Where(File.Exists).ToDictionary(p => p, p => Analyzer.Compute(p)!);
        double? Length(string p) => File.Exists(p) ? 20 : null;

        // The engine's output here is the null device, which raises the "device" issue; passing
        // null for it below leaves that issue out.
        var issues = Preflight.Issues(lib.Playlist(key)!.Tracks, Length, show.Player, analysis, show.Engine.Output);
        Assert.Equal(["device", "missing", "lead", "loud"], issues.Select(i => i.Id));
        Assert.Equal("gone", Assert.Single(issues[1].Tracks).Title);
        Assert.Equal("late", Assert.Single(issues[2].Tracks).Title);
        Assert.Equal("loud", Assert.Single(issues[3].Tracks).Title);

        var good = clean.Select(p => Track.FromPath(p, "list")).ToList();
        // Three files at a 0.1 peak with no silent head give no issues at all.
        Assert.Empty(Preflight.Issues(good, Length, show.Player, analysis, null));
        show.Player.SkipLeadSilence = true;
        // With lead silence skipped, the 3 s silent head no longer counts as a problem.
        Assert.DoesNotContain(Preflight.Issues(lib.Playlist(key)!.Tracks, Length, show.Player, analysis, null), i => i.Id == "lead");
    }

    [Fact]
    public void The_meters_show_what_plays_at_its_level_and_band()
    {
        using var show = new Show();
        // 1 kHz at -12 dBFS.
        show.Player.Play([Track.FromPath(show.Wav("tone.wav", 6, level: 0.25, hz: 1000), "list")], 0);
        show.Run(1.5);
        var monitor = show.Engine.Monitor;
        MonitorFrame frame = monitor.Compute(0.5, show.Engine.Audio.Mixer.Rate, false, null);
        show.Run(0.5);
        // The first frame is thrown away; this one covers half a second of steady play, and a 0.25
        // peak is about -12 dBFS.
        frame = monitor.Compute(0.5, show.Engine.Audio.Mixer.Rate, false, null);
        Assert.InRange(frame.Level[0], -13f, -11f);
        Assert.InRange(frame.Level[1], -13f, -11f);
        int loudest = Array.IndexOf(frame.Bands, frame.Bands.Max());
        // The loudest band's centre must lie within 50 Hz of the 1 kHz tone.
        Assert.Equal(1000, MonitorDsp.SixthCenters[loudest], 50.0);
        Assert.NotNull(frame.Lufs);
        Assert.InRange(frame.Lufs!.Value, -18f, -12f);
    }

    [Fact]
    public void The_presenter_clock_counts_down_and_warns_and_the_prompter_scrolls()
    {
        using var show = new Show();
        var lib = show.Engine.Library;
        var key = lib.CreatePlaylist("1부", [show.Wav("입장.wav", 14), show.Wav("축사.wav", 14)]);
        var tracks = lib.Playlist(key)!.Tracks;
        lib.SetHostScript("신랑 신부 입장이 있겠습니다", tracks[0].Path, key);
        ClockFace Face() => ClockFaceMaker.Make(show.Player, lib, show.Engine.Announcer);

        // Before anything plays the face shows an idle title, a blank time and the dim tone.
        Assert.Equal(("대기", "--:--", ClockTone.Dim), (Face().Title, Face().Time, Face().Tone));
        show.Player.Crossfade = 0;
        show.Player.Play(tracks, 0, key);
        show.Run(0.3);
        var playing = Face();
        Assert.Equal("입장", playing.Title);
        Assert.Equal("다음: 축사", playing.Next);
        // With about 13.7 s left of a 14 s song the tone is Warn; after the seek to 10 about 4 s
        // remain and it turns Alert, while 16 s left reads Normal.
        Assert.Equal(ClockTone.Warn, playing.Tone);
        Assert.Equal("신랑 신부 입장이 있겠습니다", playing.Script);
        Assert.True(playing.Flowing);
        show.Player.Seek(10);
        show.Run(0.1);
        Assert.Equal(ClockTone.Alert, Face().Tone);
        Assert.Equal(ClockTone.Normal, ClockFaceMaker.Tone(16));

        var state = new PrompterState(300);
        state.Flow.SetGeometry(1000, 200, 0);
        // Apply reports true when the face brings a change and false when the same face comes
        // again.
        Assert.True(state.Apply(playing, 0));
        Assert.False(state.Apply(playing, 1));
        // The whole board takes as long as its syllables at the set rate (12 at 300 a minute: 2.4 s).
        Assert.Equal(12, PrompterFlow.CountSyllables(playing.Script));
        // A 1000-wide board over 2.4 s moves at about 416.667 per second, reaching 1000 after one
        // second.
        Assert.Equal(1000 / 2.4, state.Flow.Speed, 3);
        Assert.Equal(1000 / 2.4, state.Flow.Pos(1), 3);
        state.Flow.SetPaused(true, 1);
        // Pausing at second 1 holds the position, so at second 2 it has not moved.
        Assert.Equal(1000 / 2.4, state.Flow.Pos(2), 3);

        var messages = new HostMessage(show.Settings);
        foreach (var m in new[] { "첫째", "둘째", "1분 남았어요", "셋째", "넷째", "다섯째", "둘째" }) messages.Send(m);
        Assert.Equal("둘째", messages.Text);
        // A new HostMessage on the same settings reads back the recent list: newest first, a
        // repeat moves to the front, and only four are kept.
        Assert.Equal(["둘째", "다섯째", "넷째", "셋째"], new HostMessage(show.Settings).Recent);
    }

    [Fact]
    public void The_play_log_keeps_what_really_played_by_day()
    {
        using var show = new Show();
        var key = show.Engine.Library.CreatePlaylist("본식", new[] { "a", "b", "c" }.Select(n => show.Wav(n + ".wav", 10)));
        var tracks = show.Engine.Library.Playlist(key)!.Tracks;
        show.Player.FadeOutTime = 0.3;
        show.Player.Play(tracks, 0, key);
        show.Run(0.6);
        show.Player.Next();
        show.Run(0.6);
        show.Player.FadeOut();
        Assert.True(show.Until(() => !show.Player.IsPlaying, 2));

        var entries = show.Engine.PlayLog.Entries(key, PlayLog.Today);
        // Song a ended by Next and b by the fade; c never started, so it has no entry.
        Assert.Equal([("a", "next"), ("b", "fade")], entries.Select(e => (e.Title, e.End)));
        Assert.True(File.Exists(PlayLog.FileFor(key, PlayLog.Today)));
        var rows = PlayLogSheet.Rows(entries, show.Engine.PlayLog, out var total);
        Assert.Equal(["다음 곡", "페이드 정지"], rows.Select(r => r.End));
        Assert.True(rows[1].EndStop);
        // About 0.6 s of each song plus the short fade keeps the logged total between one and two
        // seconds.
        Assert.InRange(total, 1.0, 2.0);
        Assert.StartsWith("진행 기록 · ", PlayLogSheet.Summary(entries, PlayLog.Today, total).Summary);

        // A moment just before five in the morning still belongs to the previous day; five o'clock
        // starts the new one.
        Assert.Equal("2026-12-12", PlayLog.Day(new DateTime(2026, 12, 13, 4, 59, 0)));
        Assert.Equal("2026-12-13", PlayLog.Day(new DateTime(2026, 12, 13, 5, 0, 0)));
    }

    [Fact]
    public void The_cue_sheet_times_each_part_and_stops_at_a_stopping_section()
    {
        using var show = new Show();
        var lib = show.Engine.Library;
        var paths = new[] { "a", "b", "c", "d" }.Select(n => show.Wav(n + ".wav", 10)).ToList();
        var key = lib.CreatePlaylist("순서", paths);
        lib.SetSection(new ListSection("2부", Stop: true), paths[2], key);
        // Cue times need every song's length, so the test waits until the library has measured all
        // four.
        Assert.True(show.Until(() => paths.All(p => lib.Duration(p) != null)));
        show.Player.Crossfade = 2;

        var rows = CueSheet.Rows(lib.Playlist(key)!.Tracks, key, lib, show.Player);
        // With a 2 s crossfade, b starts at 10 - 2 = 8 s; c opens a stopping section, so its clock
        // restarts at zero and d again starts at 0:08.
        Assert.Equal(["0:00", "0:08", "0:00", "0:08"], rows.Select(r => r.Start));
        Assert.Equal("2부", rows[2].Section?.Name);
        // The section holds c and d, two songs of 10 s each.
        Assert.Equal((2, 20.0), (rows[2].SectionCount, rows[2].SectionLength));
        // The song just before a stopping section stops the show; the first song does not.
        Assert.True(CueSheet.Stops(rows[1].Track, key, lib, show.Player));
        Assert.False(CueSheet.Stops(rows[0].Track, key, lib, show.Player));
        Assert.Contains("곡 사이 2초 겹침", CueSheet.Summary(lib.Playlist(key)!.Tracks, lib, show.Player, DateTime.Today));

        // The divider dialog hands back an emptied name as a blank-named section: that clears it.
        lib.SetSection(new ListSection("", Stop: true), paths[2], key);
        Assert.Null(lib.SectionBefore(paths[2], key));
    }
}
