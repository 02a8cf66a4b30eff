/*
 * Tests MixerLink, FaderStart and the desk-protocol helpers. MixerStandIn starts a separate
 * process that prints its port as its first output line; each line then written to its input
 * changes the desk's state. MixerLink does its network work only when Tick is called, so the Until
 * helpers pump Tick while they wait. The link runs only while some client retains it, and each
 * test checks that it is Off once its client lets go.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using CuePlayer.Core;

namespace CuePlayer.Core.Tests;

/// <summary>The mixer stand-in (stubs/mixer) as a program of its own; lines on its input move the desk.</summary>
sealed class MixerStandIn : IDisposable
{
    readonly Process process;
    public int Port { get; }

    public MixerStandIn(string kind)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MixerStandIn.dll"));
        start.ArgumentList.Add(kind);
        process = Process.Start(start)!;
        // The first output line is the port number the process listens on.
        Port = int.Parse(process.StandardOutput.ReadLine()!);
    }

    /// <summary>
    /// Flushed at once so the desk changes before the test starts polling.
    /// </summary>
    public void Say(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    public void Dispose()
    {
        try { process.Kill(); process.WaitForExit(); } catch { }
        process.Dispose();
    }
}

public class MixerTests
{
    /// <summary>A link aimed at the stand-in by its typed address, so nothing else on the network is asked.</summary>
    static MixerLink LinkTo(MixerStandIn desk)
    {
        // With the sweep off, the link contacts only the typed address.
        var link = new MixerLink { SweepEnabled = false };
        Assert.True(link.Connect($"127.0.0.1:{desk.Port}"));
        return link;
    }

    static bool Until(MixerLink link, Func<bool> done, double seconds = 5)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            link.Tick();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    [Theory]
    [InlineData("x32", "X32", MixerFamily.X32, "/ch/05")]
    [InlineData("wing", "wing-rack", MixerFamily.Wing, "/ch/5")]
    public void The_link_reads_a_desks_names_mutes_and_meters(string kind, string model, MixerFamily family, string channel5)
    {
        using var desk = new MixerStandIn(kind);
        var link = LinkTo(desk);
        // A retained client keeps the link running; the Release in finally brings the status back
        // to Off.
        link.Retain(MixerLink.Client.Window);
        try
        {
            Assert.True(Until(link, () => link.Status == MixerLink.LinkStatus.Connected));
            Assert.Equal(model, link.Mixer!.Model);
            Assert.Equal(family, link.Profile.Family);
            Assert.Contains("Stand-in", link.Mixer.Name);
            // Channels are counted from 0, so Names[1] is channel 2 and Muted[2] is channel 3.
            Assert.True(Until(link, () => link.Names[0] == "사회자" && link.Names[1] == "축가" && link.Muted[2] == true));
            Assert.Equal(false, link.Muted[0]);
            // Changed on the desk while the window is open: the window's next tick redraws from these.
            desk.Say($"mute {channel5} 1");
            Assert.True(Until(link, () => link.Muted[4] == true));

            desk.Say($"level {channel5} -12");
            // Meter levels are matched within half a dB, and the Age check after them shows the
            // reading is under a second old.
            Assert.True(Until(link, () => Math.Abs(link.Levels().Levels[4] + 12) < 0.5f));
            desk.Say($"level {channel5} -30");
            Assert.True(Until(link, () => Math.Abs(link.Levels().Levels[4] + 30) < 0.5f));
            Assert.True(link.Levels().Age < 1);
        }
        finally { link.Release(MixerLink.Client.Window); }
        Assert.Equal(MixerLink.LinkStatus.Off, link.Status);
    }

    [Fact]
    public void A_raised_fader_starts_the_show_pulling_it_down_stops_it_and_a_scene_recall_starts_nothing()
    {
        using var desk = new MixerStandIn("x32");
        using var show = new Show();
        show.Player.Play(new[] { "a", "b" }.Select(n => Track.FromPath(show.Wav(n + ".wav", 20), "list")).ToList(), 0);
        // Stopping with end leaves the first track cued, ready for the fader to start it.
        show.Player.StopAndEnd();
        Assert.Equal("a", show.Player.Cued?.Title);

        var link = new MixerLink { SweepEnabled = false };
        show.Settings.Set("faderStart", true);
        show.Settings.Set("faderStartChannel", "/ch/03");
        show.Settings.Set("faderStartStop", true);
        var fader = new FaderStart(show.Settings, show.Player, link: link);
        // The address typed in the meter window: refused when it is none, else followed and kept.
        Assert.False(link.Connect("믹서"));
        Assert.True(link.Connect($"127.0.0.1:{desk.Port}"));
        Assert.Equal($"127.0.0.1:{desk.Port}", show.Settings.Get<string>("mixerHost"));
        // Ticks the fader on each poll, since FaderStart follows the desk only when ticked.
        bool Until(Func<bool> done, double seconds = 5) => show.Until(() => { fader.Tick(); return done(); }, seconds);
        try
        {
            // Until the fader has been seen at the bottom, FaderStart is not Ready to start
            // anything.
            Assert.True(Until(() => fader.Phase == FaderStart.FaderPhase.Ready && fader.Level == 0f));
            Assert.Contains(fader.Options, o => o.Prefix == "/ch/03");

            desk.Say("fader /ch/03 0.75");
            Assert.True(Until(() => show.Player.IsPlaying));
            // Last holds the most recent action with its on-screen text.
            Assert.Equal("재생", fader.Last?.Text);

            desk.Say("fader /ch/03 0");
            Assert.True(Until(() => !show.Player.IsPlaying));
            Assert.Equal("정지", fader.Last?.Text);

            // Every input fader moving at once is a scene recall, not a start.
            show.Run(0.5);
            // Moving every fader at once is read as a scene recall, so nothing starts within 1.5
            // s.
            desk.Say("scene 0.8");
            Assert.False(Until(() => show.Player.IsPlaying, 1.5));
        }
        finally { fader.Enabled = false; }
        Assert.Equal(MixerLink.LinkStatus.Off, link.Status);
    }

    [Fact]
    public void OSC_round_trips_and_only_questions_may_be_sent_to_a_desk()
    {
        var blob = new byte[] { 1, 2, 3 };
        var data = Osc.Encode("/meters/0", "x", 7, 0.5f, blob);
        // OSC pads every part to a 4-byte boundary.
        Assert.Equal(0, data.Length % 4);
        var (address, args) = Osc.Decode(data)!.Value;
        Assert.Equal("/meters/0", address);
        Assert.Equal("x", args[0]);
        Assert.Equal(7, args[1]);
        Assert.Equal(0.5f, args[2]);
        Assert.Equal(blob, (byte[])args[3]);
        // Bytes that are not an OSC message decode to null.
        Assert.Null(Osc.Decode("nope"u8));

        // Queries with no arguments are allowed; the only /meters argument accepted is a meter
        // address.
        Assert.True(Osc.AllowedToSend("/xinfo", []));
        Assert.True(Osc.AllowedToSend("/meters", ["/meters/2"]));
        Assert.True(Osc.AllowedToSend("/ch/03/mix/fader", []));
        Assert.True(Osc.AllowedToSend("/ch/7/$solo", []));
        // Setting anything on the desk is never sent.
        Assert.False(Osc.AllowedToSend("/ch/03/mix/fader", [0.5f]));
        Assert.False(Osc.AllowedToSend("/ch/03/mix/on", [0]));
        Assert.False(Osc.AllowedToSend("/meters", ["/xinfo"]));
        Assert.False(Osc.AllowedToSend("/ch/33/mix/fader", []));
        Assert.False(Osc.AllowedToSend("/-action/setscene", []));
    }

    [Fact]
    public void Meter_blobs_and_WING_frames_decode_to_decibels()
    {
        var floats = new byte[4 + 3 * 4];
        // A meter blob starts with a little-endian count, followed by that many floats.
        BinaryPrimitives.WriteUInt32LittleEndian(floats, 3);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(4), 1f);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(8), 0.1f);
        BinaryPrimitives.WriteSingleLittleEndian(floats.AsSpan(12), 0f);
        // Linear levels become 20·log10 dB: 1 is 0 dB and 0.1 is −20 dB; 0 is floored at −120.
        var db = Osc.MeterDb(floats, false)!;
        Assert.Equal(0, db[0], 3);
        Assert.Equal(-20, db[1], 3);
        Assert.Equal(-120, db[2]);
        // A blob shorter than its count promises gives null.
        Assert.Null(Osc.MeterDb(floats[..^4], false));

        var shorts = new byte[4 + 2 * 2];
        BinaryPrimitives.WriteUInt32LittleEndian(shorts, 2);
        // Shorts are dB in steps of 1/256, so −12 × 256 reads −12.
        BinaryPrimitives.WriteInt16LittleEndian(shorts.AsSpan(4), -12 * 256);
        BinaryPrimitives.WriteInt16LittleEndian(shorts.AsSpan(6), 3 * 256);
        Assert.Equal([-12f, 3f], Osc.MeterDb(shorts, true)!);

        byte[] id = [1, 2, 3, 4];
        var frame = new byte[WingProto.PacketSize];
        id.CopyTo(frame, 0);
        // Each strip reads the louder of its first two words.
        BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(4 + 2 * 8 * 2), -10 * 256);
        BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(4 + 2 * 8 * 2 + 2), -6 * 256);
        BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(4 + (50 * 8 + 2) * 2), 20 * 256);       // strip 50: after the inputs, two words on
        var levels = WingProto.Levels(frame, id)!;
        Assert.Equal(-6, levels[2]);
        Assert.Equal(12, levels[50]);
        // A frame whose id does not match the one asked for is ignored.
        Assert.Null(WingProto.Levels(frame, [9, 9, 9, 9]));
        // The reply's comma-separated fields give the name, model and version.
        Assert.Equal(("Desk", "wing-rack", "3.0"), WingProto.ParseReply("WING,10.0.0.9,Desk,wing-rack,S1,3.0"u8.ToArray()));
    }

    [Fact]
    public void A_fader_counts_as_down_below_minus_eighty_and_up_above_minus_sixty()
    {
        Assert.True(FaderStart.Bottom < FaderStart.Raised);
        // Db turns a fader position into dB, to the nearest dB here.
        Assert.Equal(-80, FaderStart.Db(FaderStart.Bottom)!.Value, 0);
        Assert.Equal(-60, FaderStart.Db(FaderStart.Raised)!.Value, 0);
        // A fader at the very bottom has no dB value, and LevelText shows it as −∞.
        Assert.Null(FaderStart.Db(0));
        Assert.Equal("+10 dB", FaderStart.LevelText(1));
        Assert.Equal("−∞", FaderStart.LevelText(0));
    }
}
