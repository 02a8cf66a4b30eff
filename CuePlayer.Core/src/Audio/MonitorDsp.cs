namespace CuePlayer.Core.Audio;

/// <summary>One pass over a block of audio: both peak meters, an 8k-sample FFT spectrum for the band
/// display, a running stereo phase correlation and the loudness readings. This runs on a worker
/// thread, but the cost still matters on a large FFT.</summary>
public sealed class MonitorDsp
{
    /// <summary>8192 samples ≈ 5.4 Hz resolution at 44.1k.</summary>
    public const int Log2N = 13;
    /// <summary>
    /// Size must stay a power of two: the history ring and the FFT wrap indices with "&amp; (Size -
    /// 1)", and the bit-reversal table assumes exactly Log2N bits.
    /// </summary>
    public const int Size = 1 << Log2N;
    readonly bool includeProgram;

    /// <summary>1/3-octave centers (ISO R10: the 10th root of ten) from 20 Hz to 20 kHz.</summary>
    public static readonly double[] Centers =
        Enumerable.Range(-17, BandCount).Select(n => 1000.0 * Math.Pow(10, n / 10.0)).ToArray();

    /// <summary>1/6-octave centers (the 20th root of ten), 20 Hz to 20 kHz inclusive.</summary>
    public static readonly double[] SixthCenters =
        Enumerable.Range(-34, 61).Select(i => 1000.0 * Math.Pow(10, i / 20.0)).ToArray();

    /// <summary>
    /// Selects 31 third-octave or 61 sixth-octave bands; shown, peaks and peakAge are sized from
    /// this choice, not from BandCount.
    /// </summary>
    readonly bool sixthOctave;
    double[] Frequencies => sixthOctave ? SixthCenters : Centers;
    // Engineering rounding of the 1/3-octave centers — band names and tap digits.
    public static readonly string[] Labels =
    [
        "20", "25", "31.5", "40", "50", "63", "80", "100", "125", "160", "200", "250", "315", "400",
        "500", "630", "800", "1k", "1.25k", "1.6k", "2k", "2.5k", "3.15k", "4k", "5k", "6.3k", "8k",
        "10k", "12.5k", "16k", "20k"
    ];
    public const int BandCount = 31;
    public const int ScopeCount = 400;

    readonly ProgramLoudness program = new ProgramLoudness();
    /// <summary>
    /// Two meters per source, index 0 left and 1 right, each carrying its own hold and clip state
    /// between blocks.
    /// </summary>
    MeterBallistics[] meters = [MeterBallistics.New(), MeterBallistics.New()];
    MeterBallistics[] lobbyMeters = [MeterBallistics.New(), MeterBallistics.New()];
    MeterBallistics[] previewMeters = [MeterBallistics.New(), MeterBallistics.New()];
    readonly float[] window = new float[Size];
    readonly float[] history = new float[Size];
    (int Bin, float Weight)[][] weights = [];
    double rate;
    readonly float[] shown = Enumerable.Repeat(-90f, BandCount).ToArray();
    readonly float[] peaks = Enumerable.Repeat(-90f, BandCount).ToArray();
    float[] instant = [];
    readonly double[] peakAge = new double[BandCount];
    readonly double[] re = new double[Size], im = new double[Size];
    readonly int[] bitrev = new int[Size];
    readonly double[] cos = new double[Size / 2], sin = new double[Size / 2];
    readonly float windowPower;
    int historyPos;
    double corrLR, corrLL, corrRR;

    KWeighting[] kf = [new KWeighting(48000), new KWeighting(48000)];

    // Per-block K-weighted energies for loudness, kept over the trailing 3 s.
    readonly Queue<(double energy, int frames)> blocks = new();
    double blockEnergy;
    int blockFrames;

    /// <summary>
    /// Builds the Hann window, bit-reversal table and twiddles once; the band weights wait for
    /// Configure because they depend on the sample rate.
    /// </summary>
    public MonitorDsp(bool includeProgram = true, bool sixthOctave = false)
    {
        this.includeProgram = includeProgram;
        this.sixthOctave = sixthOctave;
        // Re-sized here because the field initialisers assume 31 bands, while sixth-octave mode
        // needs 61.
        shown = Enumerable.Repeat(-90f, Frequencies.Length).ToArray();
        peaks = (float[])shown.Clone();
        peakAge = new double[shown.Length];
        for (int n = 0; n < Size; n++)
            window[n] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / Size));
        // Sum of squared window values, used to normalise band power so a full-scale sine reads
        // near 0 dB whatever the window costs.
        windowPower = window.Sum(w => w * w);
        for (int n = 0; n < Size; n++)
        {
            int r = 0, m = n;
            for (int b = 0; b < Log2N; b++)
            {
                r = (r << 1) | (m & 1);
                m >>= 1;
            }
            bitrev[n] = r;
        }
        for (int k = 0; k < Size / 2; k++)
        {
            cos[k] = Math.Cos(2 * Math.PI * k / Size);
            // Negated sine gives the forward-transform twiddle exp(-2πik/N).
            sin[k] = -Math.Sin(2 * Math.PI * k / Size);
        }
    }

    /// <summary>The meters and the spectrum carry state measured in seconds — at a new rate the
    /// old state has a different meaning, so everything starts over.</summary>
    public void Reset()
    {
        // Zeroing the rate makes the next Process call see a rate change and run Configure again.
        rate = 0;
        meters = [MeterBallistics.New(), MeterBallistics.New()];
        lobbyMeters = [MeterBallistics.New(), MeterBallistics.New()];
        previewMeters = [MeterBallistics.New(), MeterBallistics.New()];
        Array.Clear(history);
        historyPos = 0;
        Array.Fill(shown, -90f);
        Array.Fill(peaks, -90f);
        Array.Clear(peakAge);
        corrLR = corrLL = corrRR = 0;
        blocks.Clear();
        blockEnergy = 0;
        blockFrames = 0;
    }

    /// <summary>
    /// Called only from Process, always right after Reset, whenever the sample rate differs from
    /// the last one seen.
    /// </summary>
    void Configure(double r)
    {
        this.rate = r;
        program.Reset(r);
        // Each band integrates the FFT bins its frequency range covers, weighted by
        // the fraction of each bin inside it.
        double df = r / Size;
        // Band edges sit at fc / ratio and fc * ratio; for third octaves ratio = 10^0.05 ≈ 1.122,
        // so the 1 kHz band spans about 891 to 1122 Hz.
        double ratio = Math.Pow(10, sixthOctave ? 0.025 : 0.05);
        weights = Frequencies.Select(fc =>
        {
            double lo = fc / ratio, hi = fc * ratio;
            var bins = new List<(int, float)>();
            // Bin 0 (DC) and the Nyquist bin are never assigned to a band.
            for (int k = 1; k < Size / 2; k++)
            {
                double a = (k - 0.5) * df, b = (k + 0.5) * df;
                double overlap = Math.Min(hi, b) - Math.Max(lo, a);
                // Partial bins count in proportion: at 48 kHz df ≈ 5.86 Hz, and a bin half inside
                // a band gets weight 0.5.
                if (overlap > 0) bins.Add((k, (float)(overlap / df)));
            }
            return bins.ToArray();
        }).ToArray();
        // The K-weighting coefficients depend on the rate, so both filters are rebuilt, which also
        // clears their state.
        kf = [new KWeighting(r), new KWeighting(r)];
        blocks.Clear();
        blockEnergy = 0;
        blockFrames = 0;
    }

    public MonitorFrame Process(float[] l, float[] r, int n, double sampleRate, double dt,
        (float L, float R)? lobbyPeak, bool spectrum = true,
        (float L, float R)? previewPeak = null,
        (float L, float R)? lobbyMs = null, (float L, float R)? previewMs = null)
    {
        // Comparing rates exactly means any change, even a small one, restarts every meter and
        // loudness window.
        if (sampleRate != rate)
        {
            Reset();
            Configure(sampleRate);
        }
        float peakL = 0, peakR = 0;
        double energyL = 0, energyR = 0;
        for (int i = 0; i < n; i++)
        {
            peakL = Math.Max(peakL, Math.Abs(l[i]));
            peakR = Math.Max(peakR, Math.Abs(r[i]));
            energyL += l[i] * l[i];
            energyR += r[i] * r[i];
        }
        // Guards against dividing by zero on an empty block; with n = 0 the mean energy is simply
        // 0.
        int num = Math.Max(n, 1);
        meters[0].Step(peakL, dt, (float)(energyL / num), MeterBallistics.Overs(l, n));
        meters[1].Step(peakR, dt, (float)(energyR / num), MeterBallistics.Overs(r, n));
        var f = new MonitorFrame
        {
            Rate = sampleRate,
            Level = [meters[0].Level, meters[1].Level],
            Hold = [meters[0].HoldDb, meters[1].HoldDb],
            Clip = [meters[0].Clipped, meters[1].Clipped]
        };
        if (lobbyPeak is { } lp)
        {
            lobbyMeters[0].Step(lp.L, dt, lobbyMs?.L);
            lobbyMeters[1].Step(lp.R, dt, lobbyMs?.R);
            f.Lobby = true;
            f.LobbyLevel = [lobbyMeters[0].Level, lobbyMeters[1].Level];
            f.LobbyHold = [lobbyMeters[0].HoldDb, lobbyMeters[1].HoldDb];
            f.LobbyClip = [lobbyMeters[0].Clipped, lobbyMeters[1].Clipped];
        }
        if (previewPeak is { } pp)
        {
            previewMeters[0].Step(pp.L, dt, previewMs?.L);
            previewMeters[1].Step(pp.R, dt, previewMs?.R);
            f.Preview = true;
            f.PreviewLevel = [previewMeters[0].Level, previewMeters[1].Level];
            f.PreviewHold = [previewMeters[0].HoldDb, previewMeters[1].HoldDb];
            f.PreviewClip = [previewMeters[0].Clipped, previewMeters[1].Clipped];
        }

        // The history is kept up to date every block, but the FFT and the Lissajous pass are the
        // expensive part of a small block — compute them when the display will actually see them.
        for (int i = 0; i < n; i++)
        {
            // The spectrum is of the mono sum, so content in antiphase between channels cancels
            // and drops out of the band display.
            history[historyPos] = (l[i] + r[i]) * 0.5f;
            historyPos = (historyPos + 1) & (Size - 1);
        }
        if (spectrum)
        {
            f.Bands = Rta(dt);
            // Cloned because instant is reused on every spectrum pass while the frame is handed to
            // another thread.
            f.Instant = (float[])instant.Clone();
            f.Scope = ScopePoints(l, r, n);
        }

        f.Correlation = Correlation(l, r, n, dt);
        // Band peaks are always copied out, so when the spectrum is skipped the frame keeps the
        // last held peaks.
        f.BandPeaks = (float[])peaks.Clone();
        f.Lufs = Loudness(l, r, n);
        if (includeProgram) program.Process(l, r, n, rate);
        f.Integrated = program.Integrated;
        f.TruePeak = program.TruePeak;
        return f;
    }

    float[] Rta(double dt)
    {
        // Hann-windowed radix-2 FFT over the most recent Size samples of the mono history.
        for (int i = 0; i < Size; i++)
        {
            int r = bitrev[i];
            // Reading from historyPos onwards puts the oldest sample first, and the input is
            // stored already in bit-reversed order for the in-place butterflies.
            re[r] = history[(historyPos + i) & (Size - 1)] * window[i];
            im[r] = 0;
        }
        for (int len = 2; len <= Size; len <<= 1)
        {
            int half = len >> 1, step = Size / len;
            for (int start = 0; start < Size; start += len)
                for (int j = 0; j < half; j++)
                {
                    double c = cos[j * step], s = sin[j * step];
                    int a = start + j, b = a + half;
                    double tr = re[b] * c - im[b] * s, ti = re[b] * s + im[b] * c;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
        }

        // One-sided spectrum (×2), normalised by window power; the final / 0.5 scales a sine's
        // mean power of A²/2 so amplitude 1 reads 0 dB.
        double refPower = 2.0 / (Size * windowPower) / 0.5;
        var bands = new float[Frequencies.Length];
        for (int i = 0; i < Frequencies.Length; i++)
        {
            double power = 0;
            foreach (var (k, weight) in weights[i])
                power += (re[k] * re[k] + im[k] * im[k]) * weight;
            // A 1/6-octave band narrower than one FFT bin is read by interpolating between the two
            // nearest bins on a log-frequency axis, in the log-power domain — the linear value
            // swings visibly as the centers cross the spectral main lobe. Wider bands integrate
            // several bins and take the path above.
            double s = rate / Size;
            double fc = Frequencies[i];
            double ratio = Math.Pow(10, 1.0 / 40.0);   // half-width ratio of a 1/6-octave band
            double width = fc * (ratio - 1 / ratio);
            double pos = fc / s;
            // pos < Size / 2 - 1 keeps lo + 1 inside the positive-frequency half; pos >= 1 keeps
            // lo off DC, so the logarithm of pos / lo is defined.
            if (sixthOctave && width < s && pos >= 1 && pos < Size / 2 - 1)
            {
                int lo = (int)pos;
                double f = Math.Log(pos / lo) / Math.Log((lo + 1.0) / lo);
                double l0 = Math.Log(Math.Max(re[lo] * re[lo] + im[lo] * im[lo], 1e-30));
                double l1 = Math.Log(Math.Max(re[lo + 1] * re[lo + 1] + im[lo + 1] * im[lo + 1], 1e-30));
                // The interpolated per-bin power is scaled by the band's width in bins, which
                // keeps narrow bands comparable with the integrated ones.
                power = Math.Exp(l0 + (l1 - l0) * f) * width / s;
            }
            float v = power > 0 ? (float)Math.Max(10 * Math.Log10(power * refPower), -90) : -90;
            // Sized lazily because instant starts empty and the band count is fixed only by the
            // mode.
            if (instant.Length != bands.Length) instant = new float[bands.Length];
            instant[i] = v;
            // Rise instantly, then fall at 20 dB/s.
            shown[i] = Math.Max(v, shown[i] - 20 * (float)dt);
            // Peak hold: the peak stays put for 1 s and
            // then descends at 12 dB/s rather than chasing the level down.
            if (shown[i] >= peaks[i])
            {
                peaks[i] = shown[i];
                peakAge[i] = 0;
            }
            else if ((peakAge[i] += dt) > 1.0)
                peaks[i] = Math.Max(shown[i], peaks[i] - 12 * (float)dt);
            bands[i] = shown[i];
        }
        return bands;
    }

    /// <summary>Interleaved x/y points for the phase scope: mid on the vertical axis, side on
    /// the horizontal, each pair scaled down in proportion to how far it lies from the origin
    /// (log response over a 40 dB range, the usual goniometer law). Decimated to at most
    /// <see cref="ScopeCount"/> buckets so the poll carries a bounded payload.</summary>
    public static float[] ScopePoints(float[] l, float[] r, int n)
    {
        n = Math.Min(n, Math.Min(l.Length, r.Length));
        if (n <= 0) return [];
        // Integer stride, so a block of 1000 frames with ScopeCount 400 gives step 2 and up to 500
        // points, not exactly 400.
        int step = Math.Max(1, n / ScopeCount);
        var points = new List<float>(2 * (n / step + 1));
        for (int i = 0; i < n; i += step)
        {
            float side = (r[i] - l[i]) * 0.70710677f;
            float mid = (l[i] + r[i]) * 0.70710677f;
            float mag = MathF.Sqrt(side * side + mid * mid);
            // Near-silent samples are skipped; besides dropping noise this avoids Log10 of zero
            // and dividing by mag.
            if (mag <= 1e-4f) continue;
            // Maps -40 dBFS to the centre and 0 dBFS to radius 1; a magnitude of 0.1 (-20 dB)
            // lands at radius 0.5.
            float scale = Math.Clamp((20 * MathF.Log10(mag) + 40) / 40, 0, 1) / mag;
            points.Add(side * scale);
            points.Add(mid * scale);
        }
        return points.ToArray();
    }

    float? Correlation(float[] l, float[] r, int n, double dt)
    {
        double xy = 0, xx = 0, yy = 0;
        for (int i = 0; i < n; i++)
        {
            xy += l[i] * r[i];
            xx += l[i] * l[i];
            yy += r[i] * r[i];
        }
        // ~300 ms integration: fast enough to follow the stereo image, slow enough to read.
        double a = 1 - Math.Exp(-dt / 0.3), num = Math.Max(n, 1);
        corrLR += (xy / num - corrLR) * a;
        corrLL += (xx / num - corrLL) * a;
        corrRR += (yy / num - corrRR) * a;
        double denom = corrLL * corrRR;
        // Returns null during silence, so the display can tell no signal apart from zero
        // correlation.
        return denom > 1e-12 ? (float?)Math.Clamp(corrLR / Math.Sqrt(denom), -1, 1) : null;
    }

    float? Loudness(float[] l, float[] r, int n)
    {
        double energy = 0;
        for (int i = 0; i < n; i++)
        {
            double a = kf[0].Run(l[i]), b = kf[1].Run(r[i]);
            energy += a * a + b * b;
        }
        blocks.Enqueue((energy, n));
        blockEnergy += energy;
        blockFrames += n;
        // Whole blocks are dropped only while the remainder still covers 3 s, so the window always
        // holds slightly more than 3 s.
        int window = (int)(rate * 3); // trailing 3 s; a reading needs at least 400 ms
        while (blocks.Count > 0 && blockFrames - blocks.Peek().frames >= window)
        {
            var old = blocks.Dequeue();
            blockEnergy -= old.energy;
            blockFrames -= old.frames;
        }
        // At 48 kHz a reading needs at least 19200 frames (400 ms) in the window.
        if (blockFrames < (int)(rate * 0.4) || blockEnergy <= 0) return null;
        // -0.691 is the BS.1770 offset; the left and right K-weighted energies are summed, each
        // with weight 1.
        double lufs = -0.691 + 10 * Math.Log10(blockEnergy / blockFrames);
        return lufs > -70 ? (float?)lufs : null;
    }
}

/// <summary>ITU-R BS.1770 K-weighting: a high-shelf head stage followed by a high-pass. Bilinear
/// transform of the analog prototypes, coefficients derived from the sample rate rather than
/// tabulated, so any rate the device offers is handled.</summary>
internal struct KWeighting
{
    readonly double b0, b1, b2, a1, a2, c1, c2;
    double s1, s2, t1, t2;

    public KWeighting(double rate)
    {
        // The shelf and high-pass prototype constants are computed per rate here rather than taken
        // from the 48 kHz coefficient table.
        const double f0 = 1681.974450955533, G = 3.999843853973347, Q0 = 0.7071752369554196;
        double K = Math.Tan(Math.PI * f0 / rate);
        double Vh = Math.Pow(10, G / 20), Vb = Math.Pow(Vh, 0.4996667741545416);
        double den = 1 + K / Q0 + K * K;
        b0 = (Vh + Vb * K / Q0 + K * K) / den;
        b1 = 2 * (K * K - Vh) / den;
        b2 = (Vh - Vb * K / Q0 + K * K) / den;
        a1 = 2 * (K * K - 1) / den;
        a2 = (1 - K / Q0 + K * K) / den;
        const double f1 = 38.13547087602444, Q1 = 0.5003270373238773;
        K = Math.Tan(Math.PI * f1 / rate);
        den = 1 + K / Q1 + K * K;
        c1 = 2 * (K * K - 1) / den;
        c2 = (1 - K / Q1 + K * K) / den;
        s1 = s2 = t1 = t2 = 0;
    }

    /// <summary>
    /// Two transposed direct-form II biquads in series: the shelf output y feeds the high-pass,
    /// whose zeros are fixed at 1, -2, 1.
    /// </summary>
    public double Run(double x)
    {
        double y = b0 * x + s1;
        s1 = b1 * x - a1 * y + s2;
        s2 = b2 * x - a2 * y;
        double z = y + t1;
        t1 = -2 * y - c1 * z + t2;
        t2 = y - c2 * z;
        return z;
    }
}
