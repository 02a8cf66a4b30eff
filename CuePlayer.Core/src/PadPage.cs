/*
 * Holds one bank of ten pads with their custom sounds, names, display order and edits. Normalized
 * repairs missing or invalid data into a new instance, and Clone reuses it.
 */
namespace CuePlayer.Core;

public sealed class PadPage
{
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public string Name { get; set; } = "뱅크";
    public bool Defaults { get; set; }
    public Dictionary<string, string> Custom { get; set; } = new();
    public Dictionary<string, string> Names { get; set; } = new();
    /// <summary>생성 순서(1..N). 연주 탭에 표시되는 버튼 순서.</summary>
    public List<int> Order { get; set; } = Enumerable.Range(1, 10).ToList();
    public Dictionary<string, PadEdit> Edits { get; set; } = new();

    public PadPage Normalized()
    {
        // The order is kept only if it is a permutation of 1..10. For example, [2,1,3..10] is
        // kept, while [1,1,3..10] or a nine-entry list is replaced by 1..10.
        var order = Order is { Count: 10 } o && o.OrderBy(x => x).SequenceEqual(Enumerable.Range(1, 10)) ? o : Enumerable.Range(1, 10).ToList();
        return new PadPage
        {
            Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString().ToUpperInvariant() : Id,
            Name = string.IsNullOrWhiteSpace(Name) ? "뱅크" : Name,
            Defaults = Defaults,
            Custom = new(Custom ?? new()),
            Names = new(Names ?? new()),
            Order = order.ToList(),
            Edits = (Edits ?? new()).Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value.Normalized())
        };
    }

    /// <summary>
    /// The copy gets new dictionaries and a new list, so editing them leaves this page unchanged.
    /// </summary>
    public PadPage Clone() => Normalized();
}
