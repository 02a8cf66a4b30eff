/*
 * Builds every per-user storage path the program uses from one root folder, which is
 * Library/Application Support/CuePlayer under the home folder on macOS and a CuePlayer folder
 * under the roaming application-data folder elsewhere. The path methods only combine strings and
 * neither create nor check anything. Only HasPlayerBackground reads the disk.
 */
namespace CuePlayer.Core;

public static class AppFolders
{
    /// <summary>
    /// The root is worked out again on each call, so every path follows the current environment.
    /// </summary>
    public static string AppDataRoot() =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "CuePlayer")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CuePlayer");

    public static string State() => Path.Combine(AppDataRoot(), "state.json");
    public static string Themes() => Path.Combine(AppDataRoot(), "themes.json");
    public static string Theme(string id) => Path.Combine(AppDataRoot(), "theme.json");
    public static string Sfx() => Path.Combine(AppDataRoot(), "sfx.json");
    public static string Pads() => Path.Combine(AppDataRoot(), "pads.json");
    public static string Preferences() => Path.Combine(AppDataRoot(), "preferences.json");
    public static string Playlists() => Path.Combine(AppDataRoot(), "playlists.json");
    /// <summary>
    /// Unlike its neighbours, this returns a folder rather than a JSON file.
    /// </summary>
    public static string Customs() => Path.Combine(AppDataRoot(), "sfx");

    /// <summary>기본 대상 기능 설정 파일.</summary>
    public static string SelectiveTargets() => Path.Combine(AppDataRoot(), "selective-targets.json");

    /// <summary>프로그램 데이터 JSON을 담는 폴더.</summary>
    public static string Json() => Path.Combine(AppDataRoot(), "json");

    /// <summary>PLAYER 화면 배경 이미지 파일.</summary>
    public static string PlayerBackground() => Path.Combine(AppDataRoot(), "player-background.png");

    /// <summary>PLAYER 화면 배경 이미지 파일을 읽을 수 있는지.</summary>
    public static bool HasPlayerBackground()
    {
        try
        {
            var file = new FileInfo(PlayerBackground());
            // A zero-length file counts as missing, so an empty leftover file is not treated as a
            // background.
            return file.Exists && file.Length > 0;
        }
        catch (Exception ex)
        {
            // Any failure to read the file's details is logged and reported as no background, so
            // callers never see the exception.
            AppLog.Error(nameof(AppFolders), "PLAYER 백그라운드 이미지 확인 실패", ex);
            return false;
        }
    }
}
