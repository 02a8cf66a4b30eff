/*
 * On each Read, pulls samples from the source. Frame by frame it then folds stereo toward mono,
 * runs six biquad stages per channel, and applies the dynamics gain, a smoothed trim gain and a
 * peak limiter, and publishes telemetry. A new TrackTone instance in the TrimBox, detected by
 * reference, sets new target coefficients and starts a 20 ms ramp; the first tone seen applies at
 * once. Filter state, the envelope and the mono levels persist between calls, so an instance
 * serves one stream. At unity settings the buffer passes through untouched.
 */
namespace CuePlayer.Core.Audio;

using System;
using System.Threading;
using NAudio.Wave;

/// <summary>
/// The engine's trim stage: applies a source's trim gain, the track's tone EQ, mono fold-down and dynamics,
/// with a peak limiter whenever the chain can boost. The parameter snapshot is read once per Read, so the
/// audio thread never blocks.
/// </summary>
public sealed class TrimProvider : ISampleProvider
{
    ISampleProvider source;
    TrimBox box;

    public TrimProvider(ISampleProvider source, TrimBox box)
    {
        this.source = source;
        this.box = box;
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    /// <summary>
    /// filters are the coefficients in use; targets are those of the latest tone, and filters move
    /// toward them during a ramp.
    /// </summary>
    readonly global::CuePlayer.Core.Audio.Biquad[] filters = new global::CuePlayer.Core.Audio.Biquad[6];
    readonly global::CuePlayer.Core.Audio.Biquad[] targets = new global::CuePlayer.Core.Audio.Biquad[6];
    /// <summary>
    /// Transposed direct-form II delays, indexed channel × 6 + stage, with room for 32 channels to
    /// match the guard in Read.
    /// </summary>
    readonly float[] z1 = new float[32 * 6], z2 = new float[32 * 6];
    TrackTone? active;
    /// <summary>
    /// monoMix crossfades 0..1 from original to folded stereo; monoL and monoR are smoothed channel
    /// energies; monoW weights the fold.
    /// </summary>
    int ramp; bool rampCanBoost; double currentGain = 1; float monoMix, monoL, monoR, monoW = 0.5f;
    /// <summary>
    /// env is the limiter gain (1 means no reduction); hold counts frames before it may release.
    /// </summary>
    float env = 1; int hold; ToneDynamics dynamics;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        int ch = WaveFormat.Channels, rate = WaveFormat.SampleRate;
        // Empty reads and channel counts outside 1..32 pass through, since the state arrays only
        // hold 32 channels.
        if (read <= 0 || ch < 1 || ch > 32) return read;
        var parameters = box.Snapshot;
        var tone = parameters.Tone;
        // Setting Gain keeps the same Tone reference, so only a tone change retriggers this.
        if (!ReferenceEquals(active, tone))
        {
            // The limiter stays armed during the ramp if either the old or the new tone boosts.
            rampCanBoost = (active?.Boosts ?? false) || tone.Boosts;
            for (int i = 0; i < 6; i++)
            {
                targets[i] = Biquad.Section(i, tone, rate);
                if (active is null) filters[i] = targets[i];
            }
            // 20 ms of frames, e.g. 960 at 48 kHz, and at least 1.
            ramp = active is null ? 0 : Math.Max(1, (int)(rate * .02));
            if (active is null) { currentGain = parameters.Gain; monoMix = tone.Mono ? 1 : 0; }
            active = tone;
        }
        Volatile.Write(ref box.Telemetry.Rate, rate);
        if (ramp == 0 && monoMix == 0 && !tone.Mono && env == 1 && hold == 0 && currentGain == 1 &&
            parameters.Gain == 1 && !tone.Boosts && !box.Telemetry.Enabled && dynamics.Idle(tone) && AllBypass())
            return read;
        int frames = read / ch;
        if (ch == 2 && (tone.Mono || monoMix > 0))
            if (frames > 0)
            {
                float sl = 0, sr = 0;
                for (int i = 0; i < frames; i++)
                {
                    float l = buffer[offset + i * 2], r = buffer[offset + i * 2 + 1];
                    sl += l * l; sr += r * r;
                }
                // Mean-square per block, smoothed 0.8/0.2 across calls.
                monoL = monoL * .8f + sl / frames * .2f; monoR = monoR * .8f + sr / frames * .2f;
            }
        float hi = MathF.Max(monoL, monoR), lo = MathF.Min(monoL, monoR);
        // If one channel is near silent (under 1% of the other's energy), the weight is 1 so the
        // lone channel keeps its level; otherwise 0.5 averages both.
        float monoTarget = hi > 1e-8f && lo < hi * .01f ? 1 : .5f;
        // monoW moves over about 50 ms, and the mono on/off crossfade over about 20 ms.
        float monoStep = (float)(1.0 / Math.Max(rate * .05, 1));
        float crossStep = (float)(1.0 / Math.Max(rate * .02, 1));
        for (int frame = 0; frame < frames; frame++)
        {
            int at = offset + frame * ch;
            if (ramp > 0)
            {
                for (int i = 0; i < 6; i++) filters[i] = filters[i].Approach(targets[i], ramp);
                // When the ramp ends, coefficients snap to the targets, and stages now bypassed
                // get their delays cleared so stale memory is not replayed on re-enable.
                if (--ramp == 0) for (int s = 0; s < 6; s++)
                    {
                        filters[s] = targets[s];
                        if (targets[s] == Biquad.Bypass) for (int i = 0; i < ch; i++) { z1[i * 6 + s] = z2[i * 6 + s] = 0; }
                    }
            }
            monoMix += MathF.Max(-crossStep, MathF.Min(crossStep, (tone.Mono ? 1 : 0) - monoMix));
            if (ch == 2 && monoMix > 0)
            {
                monoW += MathF.Max(-monoStep, MathF.Min(monoStep, monoTarget - monoW));
                float m = (buffer[at] + buffer[at + 1]) * monoW;
                if (monoMix == 1) buffer[at] = buffer[at + 1] = m;
                else { buffer[at] += (m - buffer[at]) * monoMix; buffer[at + 1] += (m - buffer[at + 1]) * monoMix; }
            }

            float rawPeak = 0, rawLeft = 0, rawRight = 0;
            for (int item = 0; item < ch; item++)
            {
                float x = buffer[at + item];
                for (int i = 0; i < 6; i++)
                {
                    var f = filters[i];
                    if (f == Biquad.Bypass) continue;
                    int z = item * 6 + i;
                    // TDF-II recurrence: output from the first delay, then both delays are
                    // updated.
                    float y = f.B0 * x + z1[z];
                    z1[z] = f.B1 * x - f.A1 * y + z2[z];
                    z2[z] = f.B2 * x - f.A2 * y;
                    x = y;
                }
                buffer[at + item] = x;
                if (item == 0) rawLeft = x;
                if (item == 1) rawRight = x;
                rawPeak = MathF.Max(rawPeak, MathF.Abs(x));
            }

            var processedGain = dynamics.Run(rawPeak, tone, rate);
            if (currentGain != parameters.Gain)
                currentGain = ToneDynamics.Smooth(currentGain, parameters.Gain, 20, rate);
            // Snapping to the exact value lets the unity fast path's equality test pass again.
            if (Math.Abs(currentGain - parameters.Gain) < 1e-9) currentGain = parameters.Gain;

            float g = (float)currentGain * processedGain;
            // The limiter runs only when the output may exceed unity or the envelope is still
            // recovering.
            if (currentGain > 1 || tone.Boosts || (ramp > 0 && rampCanBoost) || env < .999999f)
            {
                // Ceiling 0.944, about −0.5 dBFS; a peak of 1.2 gives target ≈ 0.787.
                float peak = rawPeak * g, target = peak > 0.944f ? 0.944f / peak : 1;
                // Instant attack, a 30 ms hold (1440 frames at 48 kHz), then release by 0.02% of
                // the remaining gap per frame.
                if (target <= env) { env = target; hold = (int)(rate * .03); }
                else if (hold > 0) hold--;
                else env = Math.Min(target, env + (1 - env) * .0002f);
                if (env > .999999f) env = 1;
            }
            else { env = 1; hold = 0; }
            float output = g * env;
            if (output != 1) for (int item = 0; item < ch; item++) buffer[at + item] *= output;
            // Mono sources report the left sample for both sides.
            box.Telemetry.Write(new ToneSample(rawLeft, ch == 1 ? rawLeft : rawRight,
                (float)dynamics.InputDB, (float)dynamics.CompGR, (float)dynamics.GateGR, (float)dynamics.CompInputDB));
        }
        return read;
    }

    bool AllBypass()
    {
        for (int i = 0; i < 6; i++) if (filters[i] != Biquad.Bypass) return false;
        return true;
    }
}
