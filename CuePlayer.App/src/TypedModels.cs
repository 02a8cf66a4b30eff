namespace CuePlayer.App;

/// <summary>The app appears light or dark.</summary>
public enum AppTheme { Dark, Light }

/// <summary>
/// Ink style for a cue sheet line.
/// </summary>
public enum SheetInk { Normal, Stop }
