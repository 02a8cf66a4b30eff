namespace CuePlayer.Core;

/// <summary>
/// Extra level for a pad.
/// </summary>
public enum PadBoost { Normal, Loud, Max }
/// <summary>How a soundboard pad meets the track already playing.</summary>
public enum PadSwitch { Fade, Cut }
/// <summary>
/// What happens to the music when a pad fires.
/// </summary>
public enum PadMusic { Pause, Stop }
/// <summary>
/// Effect of pressing a pad that is already playing.
/// </summary>
public enum PadRepress { Stop, Restart }

/// <summary>Which remote command a route names.</summary>
public enum RemoteRouteKind
{
    Status, Playlists, Playlist, Go, Pause, Resume, Stop, Restart, Fadeout, Next, Previous, Seek, Skip,
    Background, StopAfter, RepeatOne, PadTrigger, PadStop, PadsStop, PadPageNext, PadPagePrevious, PadPage,
    PadSound, AnnounceInfo, Announce, AnnounceStop, AnnounceCompose, GoButton, GoButtonHold,
}

/// <summary>
/// Lifecycle of a scheduled item.
/// </summary>
public enum ScheduleState { Preparing, Ready, Failed, Done, Missed }
/// <summary>
/// What the player does after each track finishes.
/// </summary>
public enum PlayMode { Continuous, StopAfterEach, RepeatOne, RepeatAll }

/// <summary>How a track ended, for the play log.</summary>
public enum PlayLogEnd
{
    Natural,                       // played to its end
    /// <summary>
    /// Ended by a fade, or by a hard stop.
    /// </summary>
    Fade, Stop,
    /// <summary>
    /// Skipped by moving to the next track.
    /// </summary>
    Next,
    Pause,
    Quit,
}

/// <summary>How an announcement treats the music that is playing.</summary>
public enum MusicDuck { Lower, Pause, Keep }

/// <summary>Color state of a display clock.</summary>
public enum ClockTone { Normal, Warn, Alert, Dim }

public enum ConvertFormat { Mp3, Wav, Flac, M4a }

public enum HostScriptSize { Small, Normal, Large }

public enum MixerFamily { X32, XAir, Wing }
