namespace CuePlayer.Core;

public sealed record PadSound(string Id, string Category, string Name, string Path, double? Duration, bool Loop)
{
    /// <summary>원격에서 받아 캐시한 효과음일 때 해당 항목.</summary>
    public SfxEntry? Remote { get; init; }
}
