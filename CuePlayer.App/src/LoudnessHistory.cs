using System.Diagnostics;

namespace CuePlayer.App;

/// <summary>One shared rolling ring of the playback LUFS ticks just recorded (~0.5 s each, last 600 ≈ 5 min).
/// Null values mark ticks without a valid reading so the indices keep the ~0.5-s spacing.</summary>
public static class LoudnessHistory
{
    public const int Span = 600; // ≈ LRA's 5-minute measurement length

    static readonly Stopwatch clock = Stopwatch.StartNew();
    static double last = -1;           // seconds at the last record (0.5 s gate)
    static string? track;              // last recorded item — a change marks a divider at the record point

    /// <summary>Recorded loudness values, oldest first.</summary>
    public static readonly List<float?> Values = new();
    /// <summary>Indices into Values where the previous record belonged to another file.</summary>
    public static readonly List<int> Marks = new();
    public static int Version { get; private set; } // bumps per record/replace

    /// <summary>Record one playback LUFS tick for the current item; <paramref name="path"/> keys the mark drawn on a change.</summary>
    public static void Add(float? lufs, string? path)
    {
        double now = clock.Elapsed.TotalSeconds;
        // The first call always records (last starts at −1). Calls within 0.5 s of the last record
        // are dropped without touching track or Version.
        if (last >= 0 && now - last < 0.5) return;
        last = now;
        // No mark before the first value or for a null path. A null path still clears track, so
        // the next named file marks.
        if (path != track && path != null && Values.Count > 0) Marks.Add(Values.Count);
        track = path;
        Values.Add(lufs);
        if (Values.Count > Span)
        {
            int cut = Values.Count - Span;
            Values.RemoveRange(0, cut);
            // Marks shift with the trimmed head. A mark reaching 0 is dropped because it no longer
            // has a previous record.
            for (int i = Marks.Count - 1; i >= 0; i--) { Marks[i] -= cut; if (Marks[i] <= 0) Marks.RemoveAt(i); }
        }
        Version++;
    }

    /// <summary>Restore a persisted ring.</summary>
    public static void Replace(IEnumerable<float?> values, IEnumerable<int> marks)
    {
        Values.Clear(); Values.AddRange(values);
        Marks.Clear(); Marks.AddRange(marks);
        // Bumping Version lets readers notice the restored ring.
        Version++;
    }
}
