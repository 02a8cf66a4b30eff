namespace CuePlayer.Core.Audio;

/// <summary>
/// 계기 바늘의 움직임 — 피크 하강 속도(<c>Fall</c> dB/s), 피크 홀드, RMS 평균, 클립 표시.
/// </summary>
public struct MeterBallistics
{
    public float Level;
    public float HoldDb;
    private float peakNow;
    private float meanSquare;
    private double holdAge;
    private double clipAge;
    private const float Fall = 20;
    private const double RmsTime = 0.2;

    /// <summary>
    /// A large clipAge starts the meter with no clip shown.
    /// </summary>
    public static MeterBallistics New() => new MeterBallistics { Level = MonitorFrame.Floor, HoldDb = MonitorFrame.Floor, peakNow = MonitorFrame.Floor, clipAge = 99 };

    /// <summary>
    /// 한 틱(<c>dt</c>초)만큼 나아갑니다 — 평균 제곱을 주면 레벨은 RMS와 피크 중 작은 쪽이에요.
    /// </summary>
    public void Step(float peak, double dt, float? meanSquare = null, bool? over = null)
    {
        // Fall is 20, so this doubles as 20·log10 for amplitude. Example: a peak of 0.5 gives
        // about -6 dB.
        float dbNow = peak > 1e-6f ? MathF.Max(Fall * MathF.Log10(peak), MonitorFrame.Floor) : MonitorFrame.Floor;
        peakNow = MathF.Max(dbNow, peakNow - Fall * (float)dt);
        if (meanSquare != null)
        {
            // One-pole smoothing with a 0.2 s time constant that does not depend on tick length.
            this.meanSquare += (meanSquare.Value - this.meanSquare) * (float)(1 - Math.Exp(-dt / RmsTime));
            // The ×2 puts a full-scale sine's RMS at 0 dB, matching the peak reading.
            float rmsDb = this.meanSquare > 1e-12f ? MathF.Max(10 * MathF.Log10(2 * this.meanSquare), MonitorFrame.Floor) : MonitorFrame.Floor;
            Level = MathF.Min(rmsDb, peakNow);
        }
        else Level = peakNow;
        if (dbNow >= HoldDb) { HoldDb = dbNow; holdAge = 0; }
        else if ((holdAge += dt) > 1.5) HoldDb = MathF.Max(peakNow, HoldDb - Fall * (float)dt);
        // An explicit over flag takes precedence. Otherwise a peak of 0.999 or more counts as a
        // clip.
        clipAge = (over ?? peak >= 0.999f) ? 0 : clipAge + dt;
    }

    /// <summary>
    /// 최근 2초 안에 클립이 있었는지.
    /// </summary>
    public readonly bool Clipped => clipAge < 2;

    /// <summary>풀스케일 샘플이 3개 이상 잇달아 나오면 넘침으로 봅니다.</summary>
    public static bool Overs(float[] x, int n)
    {
        int run = 0;
        for (int i = 0; i < Math.Min(n, x.Length); i++)
            if (Math.Abs(x[i]) >= 0.9999f) { if (++run >= 3) return true; }
            else run = 0;
        return false;
    }
}
