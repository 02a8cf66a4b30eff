/*
 * Resolves the app's data folders and file paths, split into a roaming tree and a local tree. Both
 * trees sit under CUEPLAYER_DATA_DIR or a root passed to UseRoot, or else under the user's
 * application-data folders. Each access to Roaming, Local, Cache or Logs creates the directory
 * first, so the file paths built on them always have an existing parent.
 */
using System.IO;

namespace CuePlayer.Core;

/// <summary>
/// 데이터 폴더 규약 — roaming(백업 대상: 설정·재생목록) / local(분석 결과·캐시·로그).
/// </summary>
public static class AppPaths
{
    /// <summary>테스트·특수 경로용. 환경 변수 <c>CUEPLAYER_DATA_DIR</c>로도 정한다.</summary>
    static string? overrideRoot = Environment.GetEnvironmentVariable("CUEPLAYER_DATA_DIR");
    /// <summary>
    /// Every path property is recomputed on each access, so a new root affects later reads but not
    /// strings already handed out.
    /// </summary>
    public static void UseRoot(string root) => overrideRoot = root;

    public static string Roaming => Ensure(overrideRoot is { } r
        ? Path.Combine(r, "Roaming")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CuePlayer"));

    public static string Local => Ensure(overrideRoot is { } r
        ? Path.Combine(r, "Local")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CuePlayer"));

    public static string Settings => Path.Combine(Roaming, "settings.json");
    public static string Playlists => Path.Combine(Roaming, "playlists.json");
    public static string Analysis => Path.Combine(Local, "analysis.json");
    /// <summary>
    /// Creates Local/Cache/name on each call, with one subfolder per cache name.
    /// </summary>
    public static string Cache(string name) => Ensure(Path.Combine(Local, "Cache", name));
    public static string Logs => Ensure(Path.Combine(Local, "Logs"));

    /// <summary>배포물의 사운드 팩 — 실행 파일 곁의 Resources/ 폴더.</summary>
    public static string Resources => Path.Combine(AppContext.BaseDirectory, "Resources");

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so repeated access is
    /// cheap and raises no error.
    /// </summary>
    static string Ensure(string dir) { Directory.CreateDirectory(dir); return dir; }
}
