namespace CuePlayer.Core;

/// <summary>무료 효과음 목록(index.json)의 한 줄.</summary>
public sealed record SfxEntry(string Id, string Category, string Name, string File,
    double? Duration, bool Loop, long Bytes, string Sha256);
