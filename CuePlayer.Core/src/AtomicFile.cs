namespace CuePlayer.Core;

/// <summary>읽는 쪽이 반쯤 쓴 파일을 보지 않도록 — 옆 임시 파일에 다 쓰고 바꿔 넣는다.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contents);
        File.Move(tmp, path, overwrite: true);
    }
}
