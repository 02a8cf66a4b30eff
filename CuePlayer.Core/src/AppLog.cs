namespace CuePlayer.Core;

/// <summary>오류 기록 — 어디서, 무엇이, 어떤 예외로.</summary>
public static class AppLog
{
    public static void Error(string source, string message, Exception ex) =>
        Log.Write($"[{source}] {message}: {ex.GetType().Name} {ex.Message}");
}
