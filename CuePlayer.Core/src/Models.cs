namespace CuePlayer.Core;

public sealed record CueBlock(string Title, double Start, double Length,
    string? Section = null, bool Current = false, bool AfterStop = false,
    bool StopsAfter = false, bool Endless = false);

/// The strip the board draws: the selected song, what comes after it, and every
/// clock stop in between on its own.
public sealed class CueTimeline
{
    /// Time shown along the strip.
    public const double Horizon = 1800;

    /// <summary>
    /// The Korean state strings are compared literally in Summary, so they have to match exactly.
    /// </summary>
    public string State { get; set; } = "";   // 진행 | 일시정지 | 대기 | 종료
    public List<CueBlock> Blocks { get; } = new();
    /// Seconds from now to the next stop, for the countdown.
    public double? StopIn { get; set; }
    public string StopLabel { get; set; } = "";

    /// The next stop in words — label · 15:04 · 8분 뒤.
    public string Summary(DateTime now)
    {
        if (Blocks.Count == 0) return "";
        if (State == "대기") return "대기 · Space 로 시작";
        if (Blocks[0].Endless) return "반복 중 · 끝나는 시각 없음";
        // No StopIn means no stop falls within the Horizon of 1800 s.
        if (StopIn is not { } s) return "30분 넘게 이어져요";
        // 90 s rounds to 2분 뒤; anything under 30 s rounds to 0 and reads as 1분 안.
        var min = (int)Math.Round(s / 60);
        var rel = min < 1 ? "1분 안" : $"{min}분 뒤";
        return $"{StopLabel} {now.AddSeconds(s):HH:mm} · {rel}" + (State == "일시정지" ? " (일시정지 중)" : "");
    }

    /// What was drawn, so a tick that changes nothing can be dropped.
    public string Key => State + "|" + string.Join(";", Blocks.Select(b =>
        $"{b.Title}{(int)b.Start}{(int)b.Length}{b.AfterStop}{b.StopsAfter}{b.Section}"));
}
