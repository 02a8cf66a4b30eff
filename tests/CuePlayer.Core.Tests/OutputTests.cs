/*
 * Checks two output behaviours against a full Show. A device removal reported on a worker thread
 * must reach the engine's own thread before anything reacts to it. Broadcast routing must address
 * outputs by stereo pair. The first test reaches the private notifier by reflection and calls it
 * as the system would; the second feeds a ChannelRouter directly.
 */
using System.Reflection;
using CuePlayer.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace CuePlayer.Core.Tests;

public class OutputTests
{
    [Fact]
    public void A_device_unplugged_on_a_system_thread_stops_the_show_on_the_thread_that_made_the_engine()
    {
        using var show = new Show();
        show.Player.Play([Track.FromPath(show.Wav("a.wav", 20), "list")], 0);
        Assert.True(show.Until(() => show.Player.Clock.Position > 0.2));
        var thread = Environment.CurrentManagedThreadId;
        int? alertOn = null;
        show.Engine.Output.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OutputRouting.Alert)) alertOn = Environment.CurrentManagedThreadId; };

        // The system calls the device notification back on a thread of its own.
        var system = (IMMNotificationClient)typeof(AudioDevices)
            .GetField("notifier", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(show.Engine.Devices)!;
        // The call returns and nothing has reacted yet, because the alert waits in the UI queue
        // until it is pumped below.
        Task.Run(() => system.OnDeviceRemoved("usb")).Wait();
        Assert.Null(alertOn);

        // Pumping on the test thread delivers the queued removal, so the alert fires on the thread
        // that built the engine and playback and the audio device are shut.
        show.Ui.Pump();
        Assert.Equal(thread, alertOn);
        Assert.True(show.Engine.Output.Alert!.IsProblem);
        Assert.False(show.Player.IsPlaying);
        Assert.False(show.Engine.Audio.IsOpen);
    }

    [Fact]
    public void The_lobby_pair_counts_stereo_pairs_so_the_second_pair_is_outputs_3_and_4()
    {
        using var show = new Show();
        Assert.Equal("Out 3 · 4", show.Engine.Output.BroadcastChannelLabel(1));
        // Pair index 1 on 4 outputs: each input stereo frame lands in channels 2 and 3 of a 4-wide
        // frame, so [0.5, -0.5] becomes [0, 0, 0.5, -0.5] and the next frame follows the same way.
        var router = new ChannelRouter([0.5f, -0.5f, 0.25f, -0.25f], 48000, 4, 1);
        var buffer = new float[8];
        router.Read(buffer, 0, buffer.Length);
        Assert.Equal([0, 0, 0.5f, -0.5f, 0, 0, 0.25f, -0.25f], buffer);
    }
}
