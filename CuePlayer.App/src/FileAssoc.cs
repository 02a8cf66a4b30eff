using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using CuePlayer.Core;

namespace CuePlayer.App;

// 곡 파일 더블클릭으로 CuePlayer 가 열리게 하는 등록 관리.
// • ProgId(CuePlayer.Audio / CuePlayer.Video)와 Applications\CuePlayer.exe의 “연결 프로그램” 항목
// • Software\CuePlayer\Capabilities와 RegisteredApplications — Windows의 기본 앱 목록에 보여요
// • 확장자마다 OpenWithProgids
// 기본 앱 자체는 Windows 10/11가 해시로 보호해서(UserChoice) 앱이 직접 바꿀 수 없어요 — 설정 화면을 열어 줘요.
public static class FileAssoc
{
    public const string AppName = "CuePlayer";
    public const string AudioProgId = "CuePlayer.Audio";   // 설정 앱이 음악 플레이어로 보여주는 종류
    public const string VideoProgId = "CuePlayer.Video";   // 설정 앱이 동영상 플레이어로 보여주는 종류
    const string ExeName = "CuePlayer.exe";
    const string Own = @"Software\CuePlayer";                      // 이 등록의 흔적
    const string Capabilities = @"Software\CuePlayer\Capabilities";
    const string Mark = "FileAssoc";                               // 등록한 내용의 도장
    const int Revision = 1;                                        // 등록 내용을 바꾸면 올려요(도장이 달라 다시 등록해요)

    [DllImport("shell32.dll")] static extern void SHChangeNotify(
        int eventId, uint flags, nint item1, nint item2);

    static string ProgId(string ext) => Formats.VideoExtensions.Contains(ext) ? VideoProgId : AudioProgId;
    // 걸 확장자 — Formats 에서 목록이 바뀌면 도장이 달라져 다음 등록 때 이어받아요
    static List<string> Extensions => Formats.AudioExtensions.Order(StringComparer.OrdinalIgnoreCase).ToList();

    // 이 실행 파일 + 확장자 묶음으로 등록돼 있으면 아무것도 하지 않아요(시작 때마다 레지스트리를 다시 쓰지 않으려고).
    // 확장자 묶음이나 Revision 이 바뀌면 다시 등록해요
    public static bool Register(string exe, RegistryKey? root = null)
    {
        root ??= Registry.CurrentUser;
        var exts = Extensions;
        // The mark string joins revision, exe path and sorted extensions, e.g.
        // "1|C:\\x\\CuePlayer.exe|.flac,.mp3", so a change to any of them forces a rewrite.
        var v = $"{Revision}|{exe}|{string.Join(',', exts)}";
        var open = $"\"{exe}\" \"%1\"";
        var icon = $"{exe},0";
        using (var n = root.OpenSubKey(Own))
        using (var cmd = root.OpenSubKey(@"Software\Classes\CuePlayer.Audio\shell\open\command"))
        {
            // Skips only when both the mark and the audio open command match; a command deleted by
            // hand triggers a full rewrite.
            if (n?.GetValue(Mark) as string == v && cmd?.GetValue("") as string == open) return false;
        }

        using (var classes = root.CreateSubKey(@"Software\Classes")!)
        {
            // 종류마다 이름을 따로 — 음악과 영상
            WriteProgId(classes, AudioProgId, "CuePlayer 음악", icon, open);
            WriteProgId(classes, VideoProgId, "CuePlayer 영상", icon, open);
            foreach (var ext in exts)
                using (var owp = classes.CreateSubKey($@"{ext}\OpenWithProgids")!)
                    owp.SetValue(ProgId(ext), Array.Empty<byte>(), RegistryValueKind.None);  // 빈 값이면 돼요

            // '연결 프로그램'용 — OpenWithList 에 넣지는 않아요
            using (var app = classes.CreateSubKey(@"Applications\" + ExeName)!)
            {
                app.SetValue("FriendlyAppName", AppName);
                using (var ic = app.CreateSubKey("DefaultIcon")!) ic.SetValue("", icon);
                using (var cmd = app.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", open);
                using var typed = app.CreateSubKey("SupportedTypes")!;
                foreach (var ext in exts) typed.SetValue(ext, "");
            }
        }

        using (var caps = root.CreateSubKey(Capabilities)!)
        {
            caps.SetValue("ApplicationName", AppName);
            caps.SetValue("ApplicationDescription", "행사용 음악 플레이어");
            caps.SetValue("ApplicationIcon", icon);
            using var map = caps.CreateSubKey("FileAssociations")!;
            foreach (var ext in exts) map.SetValue(ext, ProgId(ext));
        }
        using (var reg = root.CreateSubKey(@"Software\RegisteredApplications")!)
            reg.SetValue(AppName, Capabilities);
        // The mark is written last, so a failure partway through leaves it stale and the next call
        // retries.
        using (var mark = root.CreateSubKey(Own)!) mark.SetValue(Mark, v);
        return true;
    }

    static void WriteProgId(RegistryKey classes, string id, string name, string icon, string open)
    {
        using var pid = classes.CreateSubKey(id)!;
        pid.SetValue("", name);
        using (var ic = pid.CreateSubKey("DefaultIcon")!) ic.SetValue("", icon);
        using var cmd = pid.CreateSubKey(@"shell\open\command")!;
        cmd.SetValue("", open);
    }

    // 등록한 것을 모두 지워요(ProgId · Applications\CuePlayer.exe · OpenWithProgids · 기본 앱 목록 · 도장)
    public static void Unregister(RegistryKey? root = null)
    {
        root ??= Registry.CurrentUser;
        using (var classes = root.OpenSubKey(@"Software\Classes", true))
        {
            if (classes != null)
            {
                classes.DeleteSubKeyTree(AudioProgId, false);
                classes.DeleteSubKeyTree(VideoProgId, false);
                classes.DeleteSubKeyTree(@"Applications\" + ExeName, false);
                foreach (var ext in Extensions)
                    using (var owp = classes.OpenSubKey($@"{ext}\OpenWithProgids", true))
                    { owp?.DeleteValue(AudioProgId, false); owp?.DeleteValue(VideoProgId, false); }
            }
        }
        using (var reg = root.OpenSubKey(@"Software\RegisteredApplications", true))
            reg?.DeleteValue(AppName, false);
        root.DeleteSubKeyTree(Capabilities, false);
        using (var own = root.OpenSubKey(Own, true))
        {
            own?.DeleteValue(Mark, false);
            // Removes the app's own key only when nothing else remains under it, keeping any other
            // settings stored there.
            if (own != null && own.SubKeyCount == 0 && own.ValueCount == 0)
                root.DeleteSubKey(Own, false);
        }
    }

    // 이 실행 파일로 등록해요 — 쓰기 실패는 조용히 넘어가요
    public static void RegisterSelf()
    {
        var exe = Environment.ProcessPath;   // 단일 파일(publishSingleFile)이어도 실행 파일 경로를 줘요
        if (exe == null) return;
        try { if (Register(exe)) Notify(); }
        catch { }
    }

    // 시작할 때 설치본이면 백그라운드에서 등록을 맞춰 둬요.
    // 이미 등록돼 있으면 아무것도 하지 않아요(검사만 해요).
    public static void RegisterIfInstalled()
    {
        // Only installed builds register; a build running from a portable folder would point
        // associations at a path that may move.
        if (App.Updates?.IsInstalled != true || Environment.ProcessPath is not { } exe) return;
        Task.Run(() =>
        {
            try
            {
                if (Register(exe))
                {
                    Notify();
                    Log.Write("곡 파일 열기 등록 (연결 프로그램 · 기본 앱 목록)");
                }
            }
            catch (Exception e) { Log.Write("곡 파일 열기 등록 실패: " + e.Message); }
        });
    }

    public static void UnregisterSelf()
    {
        try { Unregister(); Notify(); } catch { }
    }

    // 확장자의 현재 기본 앱이 CuePlayer인가
    public static bool IsDefault(string ext = ".mp3")
    {
        try
        {
            // UserChoiceLatest is checked first; the first key found with a ProgId decides the
            // result and later keys are not consulted.
            foreach (var choice in new[] { "UserChoiceLatest", "UserChoice" })
            {
                using var c = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\" + choice);
                if (c == null) continue;
                // UserChoiceLatest는 "ProgId" 값인 대신 같은 이름의 하위 키를 쓰기도 해요
                var id = c.GetValue("ProgId") as string
                         ?? c.OpenSubKey("ProgId")?.GetValue("ProgId") as string;
                if (id == null) continue;
                return id.Equals(AudioProgId, StringComparison.OrdinalIgnoreCase)
                    || id.Equals(VideoProgId, StringComparison.OrdinalIgnoreCase)
                    || id.Equals(@"Applications\" + ExeName, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Build 22000 is the first Windows 11 build; this selects both the settings URI and the hint
    /// text.
    /// </summary>
    public static bool Windows11 => Environment.OSVersion.Version.Build >= 22000;

    // 윈도우 설정의 기본 앱 화면을 열어요
    public static void OpenSettings()
    {
        var uri = Windows11
            ? "ms-settings:defaultapps?registeredAppUser=CuePlayer"   // 11: 우리 앱만 바로 보여요
            : "ms-settings:defaultapps";                              // 10: 목록에서 직접 골라요
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("기본 앱 설정 열기 실패: " + e.Message); }
    }

    public static string SettingsHint => Windows11
        ? "열린 화면에서 .mp3 · .wav 처럼 바꿀 확장자를 눌러 CuePlayer 를 고르면 돼요"
        : "열린 화면에서 '음악 플레이어'를 눌러 CuePlayer 를 고르면 돼요";

    public static void Notify()
    {
        // A flags value of 0 sends the event with no item paths, asking the shell to refresh
        // association data and icons.
        try { SHChangeNotify(0x08000000, 0, 0, 0); }   // SHCNE_ASSOCCHANGED
        catch { }
    }
}
