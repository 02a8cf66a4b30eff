using System.Collections.Generic;
using System.Text.Json;

namespace CuePlayer.Core.Cloud;

/// <summary>Track line as shown on the pack page, with an optional preview URL.</summary>
public sealed record PackTrack(string Title, double? Duration, string? PreviewUrl);

/// <summary>Owned pack (bought or free). `Slug` matches the <c>packs/&lt;slug&gt;/</c> path on the site.</summary>
public sealed record OwnedPack(string Slug, string Title, string? OrderId, List<OwnedPack.Item> Tracks)
{
    /// <summary>
    /// Downloadable track entry for an owned pack; Url is nullable, so check it before any download
    /// is attempted.
    /// </summary>
    public sealed record Item(string Title, string? Url);
}
