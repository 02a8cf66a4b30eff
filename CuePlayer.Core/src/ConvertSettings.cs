namespace CuePlayer.Core;

/// <summary>변환 창에서 고른 것.</summary>
/// <param name="Format">내보낼 형식.</param>
/// <param name="Quality">무손실이면 비트(16·24), 손실이면 kbps(320 …).</param>
/// <param name="Rate">샘플레이트(Hz) — 0 이면 소스 그대로.</param>
/// <param name="BakeTone">톤을 구워 넣을지.</param>
/// <param name="PlayRange">재생 구간으로 자를지.</param>
public sealed record ConvertSettings(ConvertFormat Format = ConvertFormat.Mp3, int Quality = 320, int Rate = 0, bool BakeTone = false, bool PlayRange = false);
