namespace CuePlayer.Core;

using CuePlayer.Core.Audio;
using CuePlayer.Core.Cloud;

/// <summary>
/// Owns every audio part of the show and wires them to each other; the host has to call Tick
/// regularly while KeepsRunning is true.
/// </summary>
public sealed class CueEngine : IDisposable
{
    public SettingsStore Settings { get; }

    public PlayLog PlayLog { get; } = new();
    public AudioEngine Audio { get; }
    public AudioDevices Devices { get; }
    public OutputRouting Output { get; }
    public Library Library { get; }
    public Analyzer Analyzer { get; }
    public Player Player { get; }
    public EffectPads Pads { get; }
    public Previewer Previewer { get; }
    public Announcer Announcer { get; }
    /// The signed-in account.
    public DrariRiaAccount Account { get; }
    /// Whether the on-air mix has signal — driven by the level meter.
    public SignalMonitor Monitor { get; }

    /// <summary>
    /// With no settings given, the shared store is used; nullOutput is handed to the audio engine
    /// as its NullOutput flag.
    /// </summary>
    public CueEngine(SettingsStore? settings = null, bool nullOutput = false)
    {
        Settings = settings ?? SettingsStore.Shared;
        Audio = new AudioEngine { NullOutput = nullOutput };
        // The meter has to be up before output routing.
        Monitor = new SignalMonitor(Audio);
        Devices = new AudioDevices();
        Output = new OutputRouting(Audio, Devices, Settings);
        Library = new Library(null);
        Analyzer = new Analyzer(null);
        Player = new Player(Audio, Settings) { Analyzer = Analyzer, PlayLog = PlayLog };
        // A playlist's own name, looked up by its key.
        PlayLog.NameFor = key => Library?.Playlist(key)?.Name;
        Pads = new EffectPads(Audio, Settings) { Player = Player };
        // Starting a song by hand hands the air back from the pads.
        Player.UserMusicStart += Pads.YieldToMusic;
        Player.Problem += Output.ShowProblem;
        Previewer = new Previewer(Output)
        {
            GainFor = t => EffectPads.IsPadPreviewGroup(t.Group) ? (Pads.PreviewGain(t) ?? 0) : Player.GainDb(t.Path),
            // A pad's preview keeps a flat tone; a song keeps its own.
            ToneFor = t => EffectPads.IsPadPreviewGroup(t.Group)
                ? TrackTone.Flat
                : Player.Tone(t.Path),
            ShapeFor = t => EffectPads.IsPadPreviewGroup(t.Group)
                ? (Pads.PreviewShapeOf(t) ?? new PreviewShape(0, null, 0, 0, null, null))
                : Player.PreviewShapeOf(t)
        };
        // An edit made while a pad is being previewed is heard at once; a pad
        // preview that has no shape any more stops.
        Pads.EditChanged = () =>
        {
            // The Group prefix check has to match what EffectPads.IsPadPreviewGroup treats as a
            // pad preview, or a stale pad preview keeps sounding.
            if (Previewer.Kind is Track t && t.Group.StartsWith("\u0001pad:", StringComparison.Ordinal)
                && Pads.PreviewShapeOf(t) == null)
                Previewer.Stop();
            else Previewer.RefreshGain();
        };
        // A song's level change reaches a running preview at once.
        Player.GainChanged += Previewer.RefreshGain;
        // Only when headphones are really out — otherwise the preview is heard
        // on the mix, which the meter is already measuring.
        Monitor.PreviewPeak = () => Output.PreviewDevice == null ? null : Previewer.TakePeak();
        Account = new DrariRiaAccount(null);
        Account.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DrariRiaAccount.IsLinked)) Pads.Sfx.AccountChanged();
        };
        Pads.Sfx.LoginRequired += Account.Refresh;
        Announcer = new Announcer(Audio, Settings)
        {
            Player = Player, Previewer = Previewer, Output = Output
        };
        // A lost output stops the announcement first, then tells the player.
        Output.Lost += () =>
        {
            Announcer.Stop();
            Player.OutputLost();
        };
        Player.SectionStop = (song, section) =>
            Library.StopsBeforeSection(song, section);
        // A library edit re-syncs the playing queue with its playlist, and every song's section
        // stops are read again.
        Library.Changed += () =>
        {
            if (Player.QueueListID is { } id && Library.Playlist(id) is { } q)
                Player.SyncQueue(q.Tracks);
            Player.SectionsChanged();
        };
    }

    /// <summary>
    /// Unlike KeepsRunning, this also counts pads that are still ringing.
    /// </summary>
    public bool IsBusy =>
        Player.IsPlaying || Announcer.IsBusy || Pads.AnyPlaying || Announcer.NextSchedule != null;

    /// Whether the engine still needs to be ticked — playback or an
    /// announcement, running or scheduled.
    public bool KeepsRunning =>
        Player.IsPlaying || Announcer.IsBusy || Announcer.NextSchedule != null;

    long meterTick;
    string? meterTrack;

    public void Tick()
    {
        // The meter's accumulation window belongs to one track's output.
        var path = Player.Current?.Path;
        // Compared with ordinal equality, so the same file with different letter case counts as a
        // new track.
        if (!string.Equals(path, meterTrack))
        {
            Monitor.ResetTrack();
            meterTrack = path;
        }

        Audio.Pump();
        Player.Tick();
        Pads.Tick();
        Previewer.Tick();
        Announcer.Tick();
        // The output is held while the player, a hall announcement or any pad is sounding.
        Output.TickHold(Player.IsPlaying || Announcer.OnAirToHall || Pads.AnyPlaying);
        // The level gets read only while something is audible, on its own rhythm.
        var now = Environment.TickCount64;
        // When the meter runs its own timer, Tick never requests a reading, so the two never read
        // at once.
        if (Monitor.Running) return; // The meter's own timer is reading.
        var wanted = Player.IsPlaying || (FastMeter && Previewer.Kind is not null);
        // Readings come about every 33 ms with FastMeter on (about 30 a second), otherwise every
        // 100 ms.
        if (wanted && now - meterTick >= (FastMeter ? 33 : 100))
        {
            // The first reading counts as 0.1 s. After that the real gap is clamped to 1 ms to 250
            // ms, so a stalled tick of 2 s still counts as 0.25 s.
            var elapsed = meterTick == 0 ? 0.1 : Math.Clamp((now - meterTick) / 1000.0, 0.001, 0.25);
            meterTick = now;
            // The same thing the show puts out, so the meters promise what will be heard.
            Monitor.Request(elapsed, Output.IsBroadcastSplit, Announcer.LobbyRouter, _ => { }, true);
        }
    }

    /// Reads the meter faster, and also while a preview is sounding.
    public bool FastMeter { get; set; }

    /// Brings the last queue back, paused where it stopped, after an
    /// interrupted show. A song no longer in the library is skipped.
    public bool TryResume(out string? listID)
    {
        listID = null;
        if (Player.SavedResume is not { } r) return false;
        // Library paths are compared without letter case; when two tracks share a path, the first
        // one wins.
        var byPath = Library.AllTracks.GroupBy(t => t.Path, StringComparer.OrdinalIgnoreCase)
                                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A saved path missing from the library yields null, and OfType drops it, so the queue
        // shrinks instead of failing.
        var queue = r.Queue.Select(p => byPath.GetValueOrDefault(p)!).OfType<Track>().ToList();
        var at = queue.FindIndex(t => PathKey.Same(t.Path, r.Path));
        // If the song that was playing is gone, there is nothing to resume, even when the rest of
        // the queue remains.
        if (at < 0) return false;
        Player.PrepareResume(queue, at, r.Position, r.ListID);
        // With no saved list ID, the first playlist holding the resumed song is used.
        listID = r.ListID ?? Library.Playlists.FirstOrDefault(p =>
            p.Tracks.Contains(queue[at]))?.Id;
        return true;
    }

    public void Dispose()
    {
        // The preview ticker touches the engine — it has to be off the engine
        // before the engine goes.
        Previewer.Dispose();
        // The analyzer is saved last, after the audio and devices are down.
        Audio.Dispose();
        Devices.Dispose();
        Analyzer.SaveNow();
    }
}
