namespace CuePlayer.Core.Cloud;

// One of a pack's selectable products: its id, character budget, amount and
// display label.
public sealed record Product(string Id, int Chars, int Amount, string Label);
