using System.Runtime.InteropServices;

namespace CuePlayer.Core;

/// <summary>짧은 알림음.</summary>
public static class Sound
{
    /// <summary>기본 경고음을 낸다.</summary>
    public static void Beep() => MessageBeep(0xFFFFFFFF); // 0xFFFFFFFF = 단순 경고음

    /// <summary>
    /// MessageBeep lives in user32, so this works only on Windows.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);
}
