using System.Runtime.InteropServices;

namespace CuePlayer.Core;

/// <summary>절전을 막는다. 이유가 하나라도 남아 있으면 유지하고, 모두 사라질 때만 풀린다.</summary>
public static class KeepAwake
{
    /// <summary>
    /// Without ES_CONTINUOUS the request would only reset the idle timer once rather than hold.
    /// </summary>
    const uint ES_CONTINUOUS = 0x80000000;      // 다음 호출까지 상태를 유지
    const uint ES_SYSTEM_REQUIRED = 0x00000001; // 유휴로 인한 잠듦을 막는다(화면 꺼짐은 건드리지 않는다)

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Reasons are a set, so adding the same reason twice counts once and one removal clears it.
    /// </summary>
    static readonly HashSet<string> reasons = new();
    public static bool Active => reasons.Count > 0;

    public static void Set(string reason, bool on)
    {
        bool was = reasons.Count > 0;
        if (on) reasons.Add(reason); else reasons.Remove(reason);
        bool now = reasons.Count > 0;
        // The OS is called only when the set changes between empty and non-empty. Calling with
        // ES_CONTINUOUS alone releases the hold.
        if (was != now)
            SetThreadExecutionState(ES_CONTINUOUS | (now ? ES_SYSTEM_REQUIRED : 0));
    }
}
