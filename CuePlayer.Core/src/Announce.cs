namespace CuePlayer.Core;

/// <summary>How announcement text is spoken.</summary>
public enum TtsStyle
{
    /// <summary>Plain announcement text, used as-is.</summary>
    Announce,
    /// <summary>MC-style announcement.</summary>
    Mc,
}

/// <summary>
/// Lifecycle of a single announcement.
/// </summary>
public enum AnnounceStatus { Idle, Generating, OnAir, Failed }

public enum AnnounceTab { Instant, Scheduled, Log }

/// <summary>
/// What started a broadcast.
/// </summary>
public enum BroadcastKind { Instant, Favorite, Scheduled }
