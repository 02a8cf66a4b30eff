using System.Globalization;

namespace CuePlayer.Core;

/// <summary>재생할 수 있는 형식.</summary>
public static class Formats
{
    /// <summary>
    /// Video extensions are listed here too, so a video file also counts as playable audio.
    /// </summary>
    public static readonly HashSet<string> AudioExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".wav", ".aif", ".aiff", ".flac", ".mp4", ".mov", ".m4v", ".wma" };

    /// <summary>영상 형식.</summary>
    public static readonly HashSet<string> VideoExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".m4v" };

    public static bool IsAudio(string path) => AudioExtensions.Contains(Path.GetExtension(path));
    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));

    /// <summary>라우드니스 글자. 마이너스는 하이픈 대신 긴 부호로 쓴다.</summary>
    public static string Lufs(double lufs) => $"{lufs:0.0} LUFS".Replace("-", "−");

    /// <summary>볼륨 조언 글자 — 부호를 붙이고, 0에 가까우면 ±0.</summary>
    public static string GainChip(double db) =>
        Math.Abs(db) < 0.05 ? "±0" : db.ToString("+0.0;−0.0", CultureInfo.InvariantCulture);

    /// <summary>재생 위치·길이 글자(분:초). 알 수 없는 값은 0으로 본다.</summary>
    public static string Time(double seconds)
    {
        // NaN, infinity and negative values all show as 0:00.
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        // The cast truncates toward zero. For example, 125.9 seconds is 125 seconds, shown as
        // "2:05".
        int s = (int)seconds;
        // Minutes are not wrapped into hours, so 3700 seconds shows as "61:40".
        return $"{s / 60}:{s % 60:00}";
    }
}
