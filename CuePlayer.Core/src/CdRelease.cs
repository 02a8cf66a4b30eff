namespace CuePlayer.Core;

public sealed record CdTrackName(int Number, string Title, string? Artist);

/// <summary>Album-level metadata for a CD, with an optional cover image.</summary>
public sealed record CdRelease(string Id, string Album, string? Artist, IReadOnlyList<CdTrackName> Tracks, byte[]? Artwork = null)
{
    /// <summary>
    /// Returns null when no track has that number; the first match wins if numbers repeat.
    /// </summary>
    public CdTrackName? Track(int n) => Tracks.FirstOrDefault(t => t.Number == n);
}

public sealed record CdTrack(int Number, long Start, long Sectors)
{
    /// <summary>
    /// Red Book audio runs at 75 sectors per second, so 150 sectors gives 2.0 seconds.
    /// </summary>
    public double Seconds => Sectors / 75d;
}

/// <summary>A CD-DA disc identified by the drive letter plus its <see cref="CdToc.DiscId"/>.</summary>
public sealed record CdDisc(char Drive, string Name, CdToc Toc, IReadOnlyList<CdTrack> Tracks)
{
    public string Id => $"{Drive}:{Toc.DiscId}";
}
