namespace CuePlayer.Core;

/// <summary>
/// 앱을 닫기 전 상태 — 어떤 곡의 몇 초, 재생목록, 몇 번째
/// </summary>
public sealed record ResumeState(string? Path, double Position, List<string> Queue, int Index, string? ListID);
