namespace CuePlayer.Core;

/// <summary>CD 목차 — 첫·끝 트랙 번호, 리드아웃, 트랙별 시작 오프셋.</summary>
public sealed record CdToc(int First, int Last, int Leadout, IReadOnlyDictionary<int, int> Offsets)
{
    /// <summary>
    /// The disc id is computed again on each read; it is not cached.
    /// </summary>
    public string DiscId => AudioCd.DiscId(First, Last, Leadout, Offsets);

    /// <summary>MusicBrainz TOC 파라미터 — 첫·끝 트랙, 리드아웃, 트랙 순서대로의 오프셋을 +로 잇는다.</summary>
    public string TocParam =>
        string.Join("+", new[] { First, Last, Leadout }
            .Concat(Enumerable.Range(First, Last - First + 1).Select(n => Offsets.GetValueOrDefault(n))));
}
