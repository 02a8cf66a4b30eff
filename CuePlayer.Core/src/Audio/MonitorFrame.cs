/*
 * Holds one tick's meter values: per-channel level, hold and clip for main, lobby and preview, 31
 * band values, loudness readings and the rate.
 */
namespace CuePlayer.Core.Audio;

/// <summary>
/// 한 틱의 계기 값 묶음 — 레벨·홀드·클립, 대역, 라우드니스.</summary>
public sealed class MonitorFrame
{
    /// <summary>표시 바닥(dB) — 이 아래는 소리 없음으로 봅니다.</summary>
    public const float Floor = -90;

    /// <summary>
    /// One entry per channel, in dB, starting at Floor.
    /// </summary>
    public float[] Level = { Floor, Floor }, Hold = { Floor, Floor };
    public bool[] Clip = new bool[2];
    public float[] LobbyLevel = { Floor, Floor }, LobbyHold = { Floor, Floor };
    public bool[] LobbyClip = new bool[2];
    public float[] PreviewLevel = { Floor, Floor }, PreviewHold = { Floor, Floor };
    public bool[] PreviewClip = new bool[2];
    public float[] Bands = Enumerable.Repeat(Floor, 31).ToArray();
    public float[] BandPeaks = Enumerable.Repeat(Floor, 31).ToArray();
    public float[] Instant = Array.Empty<float>();
    public float[] Scope = Array.Empty<float>();
    public bool Lobby, Preview;
    public float? Lufs, Integrated, TruePeak, Correlation;
    public double Rate;
}
