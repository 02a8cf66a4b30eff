namespace CuePlayer.Core.Audio;

// Per-track dynamics with a gate and a compressor as one stage. The gate acts ahead of the
// compressor's detector, so the compressor watches the gated signal. Both states are
// decibels of gain reduction; detection is at the post-gate peak envelope.
public struct ToneDynamics {
    public double CompGR;
    public double GateGR;

    public double InputDB;
    public double CompInputDB;

    double peak;
    double makeup;
    int peakHold;
    int hold;
    double kRate, kGA, kGR, kCA, kCR, cGA, cGR, cCA, cCR, c20;

    // Soft-knee reduction in decibels for an input relative to threshold.
    public static double Reduction(double input, double threshold, double ratio, double knee) {
        var over = input - threshold;
        var slope = 1 - 1 / ratio;
        if (knee > 0 && Math.Abs(over) < knee / 2) {
            // The quadratic knee is 0 at over = -knee/2 and meets the linear slope at +knee/2. For
            // example, ratio 4 and knee 6 give slope 0.75, and over = 3 gives 0.75*36/12 = 2.25,
            // which equals 0.75*3.
            return slope * Math.Pow(over + knee / 2, 2) / (2 * knee);
        }
        return over > 0 ? slope * over : 0;
    }

    // Per-sample exponential smoothing toward a target with the given time constant.
    public static double Smooth(double value, double target, double ms, double rate) => Step(value, target, Coef(ms, rate));

    /// <summary>
    /// ms = 10 at 48000 Hz gives exp(-1/480) ≈ 0.99792 per sample.
    /// </summary>
    static double Coef(double ms, double rate) => Math.Exp(-1 / (ms * 0.001 * rate));

    static double Step(double value, double target, double coef) {
        var next = target + (value - target) * coef;
        // Snapping to the target within 1e-9 lets the states reach exactly zero, so Idle can turn
        // true again after a stage is switched off.
        return Math.Abs(next - target) < 1e-9 ? target : next;
    }

    void Coefs(TrackTone t, double rate) {
        // Skips the Math.Exp calls unless the rate or a time constant has changed.
        if (rate == kRate && t.GateAttack == kGA && t.GateRelease == kGR && t.CompAttack == kCA && t.CompRelease == kCR) return;
        kRate = rate;
        kGA = t.GateAttack;
        kGR = t.GateRelease;
        kCA = t.CompAttack;
        kCR = t.CompRelease;
        cGA = Coef(kGA, rate);
        cGR = Coef(kGR, rate);
        cCA = Coef(kCA, rate);
        cCR = Coef(kCR, rate);
        c20 = Coef(20, rate);
    }

    // True when neither stage is active nor carrying residual reduction.
    public readonly bool Idle(TrackTone t) => !t.CompEnabled && !t.GateEnabled && CompGR == 0 && GateGR == 0 && makeup == 0;

    public float Run(float amplitude, TrackTone t, double rate) {
        if (!t.CompEnabled && !t.GateEnabled && CompGR == 0 && GateGR == 0 && makeup == 0) {
            // The 1e-12 floor keeps Log10 away from zero, and meters clamp at -90 dB.
            InputDB = Math.Max(-90, 20 * Math.Log10(Math.Max(amplitude, 1e-12)));
            CompInputDB = InputDB;
            return 1;
        }
        Coefs(t, rate);
        var mag = 20 * Math.Log10(Math.Max(amplitude, 1e-12));
        InputDB = Math.Max(-90, mag);
        var gateTarget = 0.0;
        if (t.GateEnabled) {
            // Hold is counted in samples and restarts on every sample at or above threshold.
            if (mag >= t.GateThreshold) hold = (int)(rate * t.GateHold / 1000);
            else if (hold > 0) hold--;
            else gateTarget = -t.GateRange;
        }
        // A disabled gate still releases toward zero at the fixed 20 ms rate.
        GateGR = Step(GateGR, gateTarget, t.GateEnabled ? gateTarget < GateGR ? cGA : cGR : c20);
        var post = amplitude * Math.Pow(10, -GateGR / 20);
        if (post >= peak) {
            peak = post;
            // The peak is held for 10 ms, which is 480 samples at 48 kHz, then follows the signal
            // directly.
            peakHold = (int)(rate * 0.01);
        } else if (peakHold > 0) {
            peakHold--;
        } else {
            peak = post;
        }
        CompInputDB = Math.Max(-90, 20 * Math.Log10(Math.Max(peak, 1e-12)));
        var compTarget = t.CompEnabled ? Reduction(CompInputDB, t.CompThreshold, t.CompRatio, t.CompKnee) : 0.0;
        CompGR = Step(CompGR, compTarget, t.CompEnabled ? compTarget > CompGR ? cCA : cCR : c20);
        makeup = Step(makeup, t.CompEnabled ? t.CompMakeup : 0, c20);
        return (float)Math.Pow(10, (makeup - CompGR - GateGR) / 20);
    }
}
