namespace CuePlayer.Core.Cloud;

// One purchasable bundle of songs from the catalog.
//
// PopularRank/NewRank, when present, are the pack's 1-based ranks by sales and
// by newness, used by PackSorting. Both are nullable — a pack missing one
// sorts to the end under that sort (int.MaxValue).
public sealed record Pack(
    string Slug,
    string Title,
    string Category,
    int Price,
    int TrackCount,
    string Cover,
    string PreviewUrl,
    string BuyUrl,
    int? PopularRank = null,
    int? NewRank = null,
    string? Scene = null,
    int? SceneOrder = null);
