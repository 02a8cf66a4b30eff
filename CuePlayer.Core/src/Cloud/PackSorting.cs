namespace CuePlayer.Core.Cloud;

// The pack list's display orders: Recommended keeps the catalog's own
// ordering, Popular/Newest re-sort by the packs' popular/new ranks.
public enum PackSort { Recommended, Popular, Newest }

public static class PackSorting
{
    // The three options' labels, both for showing the choices and for
    // mapping a selection back (Parse).
    public static readonly (PackSort Order, string Label)[] All =
    [
        (PackSort.Recommended, "추천"),
        (PackSort.Popular, "인기"),
        (PackSort.Newest, "최신"),
    ];

    /// <summary>
    /// First throws for a value that has no entry in All.
    /// </summary>
    public static string Label(this PackSort s) => All.First(a => a.Order == s).Label;

    /// <summary>
    /// An unknown label matches nothing, and the default tuple's Order is Recommended, so that is
    /// the fallback.
    /// </summary>
    public static PackSort Parse(string label) =>
        All.FirstOrDefault(a => a.Label == label).Order;

    /// <summary>
    /// Packs without a scene are skipped. Each scene is placed by the SceneOrder of its first pack
    /// in input order, with a missing order sorting last and ties broken by ordinal name.
    /// </summary>
    public static List<string> Scenes(IEnumerable<Pack> packs) =>
        packs.Where(p => p.Scene is not null)
            .GroupBy(p => p.Scene!)
            .Select(g => new { Name = g.Key, Order = g.First().SceneOrder ?? int.MaxValue })
            .OrderBy(s => s.Order)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .Select(s => s.Name)
            .ToList();

    // Non-destructive: returns a new list rather than mutating the input. A rank
    // defaulting to int.MaxValue when absent lets OrderBy's stable sort leave
    // those tied at the end.
    public static List<Pack> Sorted(IEnumerable<Pack> packs, PackSort order) => order switch
    {
        PackSort.Popular => packs.OrderBy(p => p.PopularRank ?? int.MaxValue).ToList(),
        PackSort.Newest => packs.OrderBy(p => p.NewRank ?? int.MaxValue).ToList(),
        _ => packs.ToList(),
    };
}
