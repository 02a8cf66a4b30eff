namespace CuePlayer.Core;

/// <summary>출력 경고 창에 보일 줄.</summary>
public sealed record OutputAlert(string Text, bool IsProblem, bool OpensOutput = false);
