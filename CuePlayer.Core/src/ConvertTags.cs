namespace CuePlayer.Core;

/// <summary>변환으로 새로 쓰는 태그 — 비운 칸은 곡에 적힌 그대로 둬요.</summary>
/// <param name="Artwork">커버 그림.</param>
public sealed record ConvertTags(string? Title = null, string? Artist = null, string? Album = null,
    int? Track = null, int? TrackCount = null, byte[]? Artwork = null);
