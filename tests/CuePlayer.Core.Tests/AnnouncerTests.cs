/*
 * Tests the announcer against the voice service that CloudStandIn runs. A broadcast passes through
 * Generating, OnAir and Idle while the music is lowered under it. Its voice is cached by text,
 * voice, tempo and style, and the characters spoken are charged to the account. Other tests cover
 * templates, schedules read when an engine starts, a spent balance, and the sentence and Korean
 * reading helpers, which need no service. Linked saves a token before the engine is built; Dispose
 * deletes it and stops the service.
 */
using System.Text.Json;
using CuePlayer.Core;
using CuePlayer.Core.Audio;
using CuePlayer.Core.Cloud;

namespace CuePlayer.Core.Tests;

public class AnnouncerTests : IDisposable
{
    readonly CloudStandIn cloud = new();

    public void Dispose()
    {
        TokenStore.Delete();
        cloud.Dispose();
    }

    /// <summary>An account with this voice balance, kept as the program keeps it, then the engine.</summary>
    Show Linked(int balance)
    {
        TokenStore.Save(cloud.Grant(balance));
        return new Show();
    }

    static bool Idle(Show show) => show.Engine.Announcer.Status == AnnounceStatus.Idle;

    [Fact]
    public void An_announcement_is_spoken_over_the_lowered_music_with_its_chimes_and_logged()
    {
        using var show = Linked(1000);
        var announcer = show.Engine.Announcer;
        announcer.MusicMode = MusicDuck.Lower;
        // A 30-second track is playing before the broadcast, so the ducking can be measured
        // against real music.
        show.Player.Play([Track.FromPath(show.Wav("song.wav", 30), "list")], 0, "list");
        show.Run(0.3);
        Assert.NotNull(ChimeSet.File(announcer.CurrentChimeSet.Start));

        const string text = "안내 말씀 드리겠습니다. 잠시 후 본식이 시작됩니다.";
        announcer.Broadcast(text);
        // Broadcast sets Generating before it returns, so this is read at once, not polled.
        Assert.Equal(AnnounceStatus.Generating, announcer.Status);
        Assert.True(show.Until(() => announcer.Status == AnnounceStatus.OnAir, 20), announcer.Failure);
        // While on air the announce duck drops the music below a gain of 0.25, and the player
        // keeps playing rather than stopping.
        Assert.True(show.Until(() => show.Engine.Audio.Mixer.DuckGain(Duck.Announce) < 0.25f, 2));
        Assert.True(show.Player.IsPlaying);
        Assert.True(show.Until(() => Idle(show), 20));
        // Once idle, the duck recovers to full gain within three seconds.
        Assert.True(show.Until(() => show.Engine.Audio.Mixer.DuckGain(Duck.Announce) > 0.99f, 3));

        // Two sentences, two segments from the voice service, joined into one cached voice.
        Assert.True(Announcer.IsCached(text, announcer.VoiceID, announcer.Tempo, announcer.Style));
        // The cache is keyed by voice, tempo and style as well as the text.
        Assert.False(Announcer.IsCached(text, Announcer.Voices[1].Id, announcer.Tempo, announcer.Style));
        Assert.False(Announcer.IsCached(text, announcer.VoiceID, announcer.Tempo + 0.1, announcer.Style));
        Assert.False(Announcer.IsCached(text, announcer.VoiceID, announcer.Tempo, TtsStyle.Mc));
        // One segment file is cached per sentence the service voiced.
        Assert.Equal(2, Directory.GetFiles(AppPaths.Cache("tts"), "seg-*.wav").Length);
        Assert.Equal(text, Assert.Single(announcer.BroadcastLogs).Text);
        // The announcement is also written to the play log under the playing list, with kind
        // "announce".
        Assert.Contains(show.Engine.PlayLog.Entries("list", PlayLog.Today), e => e.K == "announce");
        // Charged by the characters spoken; the account shows what the voice service said is left.
        var left = (int)cloud.Post("/stand-in/grant", new { token = Announcer.CloudToken })!["balance"]!;
        Assert.True(left < 1000);
        Assert.Equal(left, show.Engine.Account.Balance);
    }

    [Fact]
    public void A_template_composes_its_sentence_and_is_spoken()
    {
        using var show = Linked(1000);
        var child = AnnounceTemplate.All.Single(t => t.Id == "child");
        // Age "5" is read as the native number 다섯; 티셔츠 ends in a vowel, so it takes 를, and 본부석
        // ends in a consonant, so it takes 으로.
        var text = child.Build(new Dictionary<string, string> { ["age"] = "5", ["clothes"] = "노란 티셔츠", ["place"] = "본부석" })!;
        Assert.Equal("노란 티셔츠를 입은 다섯 살 어린이를 본부석에서 보호하고 있습니다. 보호자께서는 본부석으로 와 주시기 바랍니다.", text);
        show.Engine.Announcer.Broadcast(text);
        Assert.True(show.Until(() => show.Engine.Announcer.Status == AnnounceStatus.OnAir, 20), show.Engine.Announcer.Failure);
        Assert.True(show.Until(() => Idle(show), 20));
    }

    [Fact]
    public void A_schedule_goes_on_the_air_at_its_time_and_one_long_past_is_missed()
    {
        // The balance covers the two short ones (8 and 9 characters) but not the long one.
        using var show = Linked(17);
        // soon is six seconds ahead so it can be prepared before it is due, past is five minutes
        // gone, and failing shares soon's time.
        var soon = new ScheduledAnnouncement { Date = DateTime.Now.AddSeconds(6), Text = "곧 시작합니다.", VoiceID = Announcer.Voices[0].Id, Tempo = 1 };
        var past = new ScheduledAnnouncement { Date = DateTime.Now.AddMinutes(-5), Text = "지난 안내입니다.", VoiceID = Announcer.Voices[0].Id, Tempo = 1 };
        var failing = new ScheduledAnnouncement { Date = soon.Date, Text = "본식이 곧 시작되니 자리에 앉아 주세요.", VoiceID = Announcer.Voices[0].Id, Tempo = 1 };
        // The schedules are written before the engine is made, because the engine reads them only
        // when it starts.
        File.WriteAllText(Path.Combine(AppPaths.Roaming, "schedules.json"), JsonSerializer.Serialize(new[] { soon, past, failing }, SettingsStore.Json));
        // The program reads its schedules when it starts, and prepares those still to come.
        using var engine = new CueEngine(show.Settings, nullOutput: true);
        var announcer = engine.Announcer;
        ScheduleState StateOf(ScheduledAnnouncement s) => announcer.Schedules.Single(x => x.Id == s.Id).State;
        // Drives engine.Tick by hand every 20 ms, since schedules advance only on ticks.
        bool Tick(Func<bool> done, double seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until) { engine.Tick(); if (done()) return true; Thread.Sleep(20); }
            return false;
        }

        // With 17 characters of balance, soon's voice is made and failing's is refused; past is
        // marked Missed rather than played late.
        Assert.True(Tick(() => StateOf(soon) == ScheduleState.Ready && StateOf(failing) == ScheduleState.Failed, 5));
        Assert.Equal(ScheduleState.Missed, StateOf(past));
        Assert.Equal(AnnounceStatus.Idle, announcer.Status);
        // Refilling the balance lets the failed schedule's voice be made when its time comes.
        cloud.Post("/stand-in/grant", new { token = Announcer.CloudToken, balance = 1000 });
        Assert.True(Tick(() => announcer.Status == AnnounceStatus.OnAir, 8));
        Assert.True(DateTime.Now >= soon.Date);
        Assert.Equal(ScheduleState.Done, StateOf(soon));
        // The one whose voice failed still goes on the air, its voice made when its time comes.
        Assert.Equal(failing.Id, announcer.NextSchedule?.Id);
        Assert.True(Tick(() => StateOf(failing) == ScheduleState.Done && announcer.Status == AnnounceStatus.OnAir, 20));
        Assert.Null(announcer.NextSchedule);
    }

    [Fact]
    public void With_the_balance_spent_the_announcement_fails_and_nothing_plays()
    {
        using var show = Linked(0);
        show.Engine.Announcer.Broadcast("안녕하세요.");
        Assert.True(show.Until(() => show.Engine.Announcer.Status == AnnounceStatus.Failed, 10));
        Assert.Equal("방송 음성 충전 잔액이 부족해요", show.Engine.Announcer.Failure);
        // The failure happens before anything reaches the mixer.
        Assert.False(show.Engine.Audio.Mixer.HasSound());

        show.Engine.Account.Unlink();
        show.Engine.Announcer.Broadcast("안녕하세요.");
        // With no account, Broadcast fails before it returns, so no polling is needed.
        Assert.Equal(Announcer.MembersOnlyMessage, show.Engine.Announcer.Failure);
    }

    [Fact]
    public void Sentences_split_at_their_marks_and_long_ones_are_cut()
    {
        // A mark with no speech joins the sentence before it, and the space between them is
        // dropped.
        Assert.Equal(["안녕하세요!♪.", "반가워요."], Announcer.SplitSentences("안녕하세요! ♪. 반가워요."));
        Assert.Equal(["첫 줄", "둘째 줄?"], Announcer.SplitSentences("첫 줄\n\n둘째 줄?"));
        var chunks = Announcer.SplitSentences(new string('가', 650));
        // A 650-character run with no marks is cut into pieces of at most 300.
        Assert.Equal([300, 300, 50], chunks.Select(c => c.Length));
        // Text with no speech gives no sentences at all.
        Assert.Empty(Announcer.SplitSentences("♪ … !"));
        Assert.False(Announcer.HasSpeech("🎉 ..."));
    }

    [Fact]
    public void Korean_particles_plates_and_ages_are_read_as_spoken()
    {
        // 지갑 and 번 end in a final consonant and take the first form; 티셔츠 ends in a vowel and takes
        // the second.
        Assert.Equal("지갑을", KoreanText.Josa("지갑", "을", "를"));
        Assert.Equal("티셔츠를", KoreanText.Josa("티셔츠", "을", "를"));
        Assert.Equal("3번을", KoreanText.Josa("3번", "을", "를"));
        Assert.Equal("본부석으로", KoreanText.Toward("본부석"));
        Assert.Equal("출구로", KoreanText.Toward("출구"));
        // 홀 ends in ㄹ, so it takes 로 and not 으로.
        Assert.Equal("2층 홀로", KoreanText.Toward("2층 홀"));
        // Digits before the letter are read as one number, 12 as 십이, and those after it digit by
        // digit; a leading region is set apart by a space.
        Assert.Equal("십이가 삼사오육", KoreanText.PlateSpoken("12가 3456"));
        Assert.Equal("서울 십이가 삼사오육", KoreanText.PlateSpoken("서울12가3456"));
        // Four digits alone are read as the last digits, one by one, with 0 spoken as 공.
        Assert.Equal("끝자리 일공육이", KoreanText.PlateSpoken("1062"));
        Assert.Equal("백십", KoreanText.Sino(110));
        // Native numbers are used up to 25, with their shortened forms before 살; 30 is read as 삼십.
        Assert.Equal(["네", "열한", "스무", "스물다섯", "삼십"], new[] { 4, 11, 20, 25, 30 }.Select(KoreanText.NativeAge));
    }
}
