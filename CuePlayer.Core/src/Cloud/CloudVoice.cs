namespace CuePlayer.Core.Cloud;

// One of the read-aloud voices offered in the catalog: its id, display name
// and preview sample.
public sealed record CloudVoice(string Id, string Name, string Preview);
