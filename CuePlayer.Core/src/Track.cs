/*
 * Describes one track by its file path, display title and group name. Equality and hashing look
 * only at the path, and title, group and Missing play no part in them.
 */
namespace CuePlayer.Core;

/// <summary>트랙 하나. 경로가 정체성이다(같은 파일을 두 번 넣지 않는다).</summary>
public sealed class Track : IEquatable<Track>
{
    public Track(string path, string title, string group)
    {
        Path = path;
        Title = title;
        Group = group;
    }

    public string Path { get; }
    public string Title { get; }
    /// <summary>목록에서 트랙을 묶는 이름.</summary>
    public string Group { get; }
    /// <summary>파일을 찾지 못했는지.</summary>
    public bool Missing { get; init; }

    /// <summary>
    /// The title is the file name without its extension, so "C:\music\Intro.mp3" becomes "Intro".
    /// Missing keeps its default of false.
    /// </summary>
    public static Track FromPath(string path, string group) =>
        new(path, System.IO.Path.GetFileNameWithoutExtension(path), group);

    public bool Equals(Track? other) => other is not null && PathKey.Same(Path, other.Path);
    public override bool Equals(object? obj) => Equals(obj as Track);
    /// <summary>
    /// Paths that differ only in letter case get the same hash.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
    public override string ToString() => Title;
}
