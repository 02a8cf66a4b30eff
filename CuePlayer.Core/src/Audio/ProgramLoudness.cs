/*
 * Feeds stereo blocks through a K-weighting filter per channel and keeps a 400 ms sliding sum of
 * the summed channel squares. Every 100 ms, once the window is full, that sum becomes a window
 * loudness. Windows at or above -70 go into a 0.01 dB histogram, and the integrated value is
 * recomputed from the bins above the relative gate. Alongside, a 24-sample history per channel
 * feeds four interpolation phases for the true peak. Process resets all state whenever the rate
 * changes, including on the first call, since rate starts at 0.
 */
namespace CuePlayer.Core.Audio;

/// <summary>
/// K-가중 통합 라우드니스(400ms 창, 100ms 간격, 절대·상대 게이트)와 4배 보간 트루 피크를 잽니다. 측정만 해요.
/// </summary>
public sealed class ProgramLoudness
{
    private double rate;
    /// <summary>
    /// Running sum of energy; each new sample adds its power and subtracts the one it overwrites.
    /// </summary>
    private double rolling;
    private double absoluteSum;
    private double maxPeak;
    private int cursor;
    private int filled;
    private int hop;
    private int absoluteCount;
    private int pos;
    private KWeighting[] k = { new KWeighting(48000), new KWeighting(48000) };
    private double[] energy = Array.Empty<double>();
    // 창 세기를 0.01dB 칸(-70..+50dB)으로 모은 합과 개수.
    private double[] sums = new double[12001];
    private int[] counts = new int[12001];
    /// <summary>
    /// 24 left samples then 24 right, written at pos as a ring.
    /// </summary>
    private double[] history = new double[48];
    private double[] taps = new double[96];

    /// <summary>게이트를 거친 통합 라우드니스(LUFS) — 아직 없으면 null.</summary>
    public float? Integrated { get; private set; }

    /// <summary>지금까지의 트루 피크(dBTP) — 소리가 없었으면 null.</summary>
    public float? TruePeak => maxPeak > 0 ? (float)(20 * Math.Log10(maxPeak)) : null;

    public void Reset(double rate)
    {
        this.rate = rate;
        k = new[] { new KWeighting(rate), new KWeighting(rate) };
        // 400 ms of per-sample power, with at least one slot even at very low rates.
        energy = new double[Math.Max(1, (int)(rate * 0.4))];
        cursor = filled = hop = absoluteCount = 0;
        rolling = absoluteSum = maxPeak = 0;
        Integrated = null;
        sums.AsSpan().Clear(); counts.AsSpan().Clear();
        history.AsSpan().Clear(); pos = 0;
        // 4배 보간 필터 — 위상마다 24탭 sinc에 Blackman 창을 씌워 만듭니다.
        for (int f = 0; f < 4; f++)
        {
            double sum = 0;
            for (int n = 0; n < 24; n++)
            {
                // Phase f sits f/4 sample later, centered near tap 11.
                double x = n - 11 - f / 4.0;
                double sinc = Math.Abs(x) < 1e-12 ? 1 : Math.Sin(Math.PI * x) / (Math.PI * x);
                double w = 0.42 + 0.5 * Math.Cos(Math.PI * x / 12) + 0.08 * Math.Cos(2 * Math.PI * x / 12);
                taps[f * 24 + n] = sinc * w; sum += sinc * w;
            }
            for (int n = 0; n < 24; n++) taps[f * 24 + n] /= sum;   // 정규화 — 직류 이득이 1이 되도록
        }
    }

    public void Process(float[] l, float[] r, int n, double rate)
    {
        if (this.rate != rate) Reset(rate);
        for (int i = 0; i < n; i++)
        {
            double fl = k[0].Run(l[i]), fr = k[1].Run(r[i]);
            double p = fl * fl + fr * fr;
            rolling += p - energy[cursor];
            energy[cursor] = p;
            cursor = (cursor + 1) % energy.Length;
            filled = Math.Min(filled + 1, energy.Length);
            hop++;
            // At 48000 Hz the window is 19200 samples, and a new window is taken every 4800.
            if (filled == energy.Length && hop >= (int)(rate * 0.1))
            {
                hop = 0;
                double m = Math.Max(rolling / energy.Length, 1e-20);
                // 400ms 창의 세기 — 100ms마다 한 번씩.
                double window = -0.691 + 10 * Math.Log10(m);
                if (window >= -70)
                {
                    // A window of -23 LUFS lands in band (-23+70)×100 = 4700.
                    int band = Math.Clamp((int)Math.Round((window + 70) * 100, MidpointRounding.AwayFromZero), 0, 12000);
                    sums[band] += m; counts[band]++;
                    absoluteSum += m; absoluteCount++;
                }
                // 상대 게이트 — 절대 게이트를 넘은 창들의 평균보다 10dB 아래는 뺍니다.
                if (absoluteCount > 0)
                {
                    double mean = absoluteSum / absoluteCount;
                    double relative = Math.Max(-70, -0.691 + 10 * Math.Log10(mean) - 10);
                    // Ceiling keeps only bins at or above the gate: a mean of -20 gives a gate of
                    // -30, which is bin 4000.
                    int gate = Math.Clamp((int)Math.Ceiling((relative + 70) * 100), 0, 12000);
                    double sum = 0; int gated = 0;
                    for (int j = gate; j <= 12000; j++)
                    {
                        sum += sums[j]; gated += counts[j];
                    }
                    Integrated = gated > 0 ? (float)(-0.691 + 10 * Math.Log10(sum / gated)) : null;
                }
            }
            // 트루 피크 — 샘플 피크와 4배 보간 값 중 큰 것.
            history[pos] = l[i]; history[24 + pos] = r[i];
            // The plain sample peak is taken first, so the true peak never reads below it when the
            // filter smooths a sample.
            maxPeak = Math.Max(maxPeak, Math.Max(Math.Abs(l[i]), Math.Abs(r[i])));
            for (int f = 0; f < 4; f++)
            {
                double oL = 0, oR = 0;
                for (int t = 0; t < 24; t++)
                {
                    // Walks back from the newest sample, so tap t meets the sample t steps old.
                    int i2 = (pos - t + 24) % 24;
                    double w = taps[f * 24 + t];
                    oL += history[i2] * w; oR += history[24 + i2] * w;
                }
                maxPeak = Math.Max(maxPeak, Math.Max(Math.Abs(oL), Math.Abs(oR)));
            }
            pos = (pos + 1) % 24;
        }
    }
}
