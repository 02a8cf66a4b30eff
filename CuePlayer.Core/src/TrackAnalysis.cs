namespace CuePlayer.Core;

/// <summary>
/// 한 파일의 측정값(analysis.json) — 파형 300칸(30..255), RMS(dBFS), 파일 수정 시각(유닉스 초),
/// 분석 버전, 앞 무음 길이(초), 통합 음량(LUFS, 없으면 null).
/// </summary>
public sealed record TrackAnalysis(byte[] Peaks, double RmsDB, double Modified, int V, double Lead, double? Lufs);
