namespace CuePlayer.Core;

/// <summary>
/// 출력 과부하 방지 리미터 (순수 로직).
/// </summary>
public static class Limiter
{
    /// <summary>
    /// 인터리브된 float PCM에 리미터를 적용한다 (in-place).
    /// gain = 볼륨 × 게인.
    /// </summary>
    public static void Apply(float[] samples, int channels, float gain, int rate)
    {
        // Trailing samples that do not fill a whole frame are left untouched; fewer samples than
        // channels means no frames, so nothing is changed.
        var frames = samples.Length / channels;
        if (frames == 0) return;

        var need = new float[frames];

        // 1) 프레임별 제한치 산출
        for (int i = 0; i < frames; i++)
        {
            float peak = 0;
            for (int ch = 0; ch < channels; ch++)
                peak = System.Math.Max(peak, System.Math.Abs(samples[i * channels + ch]));
            peak *= gain;
            // Ceiling is 0.89 of full scale after gain; e.g. a frame peaking at 1.78 gets need
            // 0.5, anything at or below 0.89 keeps 1.
            need[i] = peak > 0.89f ? 0.89f / peak : 1f;
        }

        // 2) 공격 — 5 ms 선행으로 역방향 평활화
        float attack = (float)(1.0 / (0.005 * rate));
        // Walking backwards lets a drop start before the peak: each frame may sit at most one
        // attack step above the next, so gain ramps down over about 5 ms.
        for (int i = frames - 2; i >= 0; i--)
            need[i] = System.Math.Min(need[i], need[i + 1] + attack);

        // 3) 복귀 — 150 ms 지수 평활화. 워밍업 없이 state = need[0]
        float coeff = (float)(1.0 - System.Math.Exp(-1.0 / (0.15 * rate)));
        float state = need[0];

        for (int i = 0; i < frames; i++)
        {
            // Release rises toward 1 exponentially but is always capped by need, so the ceiling is
            // never exceeded on the way back up.
            state = System.Math.Min(need[i], state + (1 - state) * coeff);
            for (int ch = 0; ch < channels; ch++)
                samples[i * channels + ch] *= gain * state;
        }
    }

    /// <summary>
    /// 샘플별 소프트 리미터. |x| &lt;= 0.63 이면 그대로, 위는 0.89에 점근 (tanh).
    /// </summary>
    public static float SoftLimit(float x)
    {
        float a = System.Math.Abs(x);
        // Below 0.63 the curve is identity, so quiet material passes unchanged.
        if (a <= 0.63f) return x;
        float k = 0.26f;
        // Since tanh stays below 1, output stays under 0.63 + 0.26 = 0.89, matching the frame
        // limiter's ceiling; sign is restored afterwards.
        return System.Math.Sign(x) * (0.63f + k * System.MathF.Tanh((a - 0.63f) / k));
    }
}
