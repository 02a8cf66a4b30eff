namespace CuePlayer.Core;

/// <summary>진단 기록. 여러 곳에서 같은 파일로 들어와도 줄이 섞이지 않게 자물쇠를 둔다.</summary>
public static class Log
{
    /// <summary>
    /// One lock is shared by every caller, so each append finishes before another starts.
    /// </summary>
    static readonly System.Threading.Lock gate = new();

    public static void Write(string line)
    {
        // Logging never throws. A log write that fails, such as when the folder is missing or
        // locked, loses only that line.
        try
        {
            using (gate.EnterScope())
                File.AppendAllText(
                    Path.Combine(AppPaths.Logs, "CuePlayer.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { }
    }
}
