namespace CuePlayer.Core;

/// <summary>이름 순서 — 숫자는 숫자로 비교한다("track2" &lt; "track10").</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static IComparer<string> Instance { get; } = new NaturalComparer();

    public int Compare(string? x, string? y)
    {
        // Null sorts before any string.
        if (x is null || y is null) return x is null ? (y is null ? 0 : -1) : 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Leading zeros are dropped so "007" equals "7".
                var a = x[si..i].TrimStart('0');
                var b = y[sj..j].TrimStart('0');
                // A longer run of significant digits is the larger number.
                int c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                if (c != 0) return c;
                continue;
            }
            int d = string.Compare(x, i, y, j, 1, StringComparison.CurrentCultureIgnoreCase);
            if (d != 0) return d;
            i++; j++;
        }
        // A name that is a prefix of the other sorts first.
        int rest = (x.Length - i).CompareTo(y.Length - j);
        // Names equal up to leading zeros or letter case, such as "a01" and "a1", still get a
        // fixed order here by ordinal comparison.
        return rest != 0 ? rest : string.Compare(x, y, StringComparison.Ordinal);
    }
}
