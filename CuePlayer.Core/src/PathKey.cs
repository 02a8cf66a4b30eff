namespace CuePlayer.Core;

/// <summary>파일 경로의 정체성 — 대소문자를 가리지 않는다.</summary>
public static class PathKey
{
    /// <summary>두 경로가 같은 파일을 가리키는지.</summary>
    public static bool Same(string? a, string? b)
    {
        if (a is null || b is null) return a is null && b is null;
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>경로의 정규 표기 — 전체 경로, 끝의 구분자 없이.</summary>
    public static string Normalize(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return full.Length > (root?.Length ?? 0)
                ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch { return path; }
    }
}
