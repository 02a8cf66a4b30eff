/*
 * Sums every live input into one interleaved stereo float stream each time the output pulls Read.
 * Calls from other threads change inputs, gains, ramps, pauses and chains under the gate lock.
 * Read holds that same lock for its whole mixing pass, so each change lands between buffers.
 * Within a pass, Read first advances the three duck ramps frame by frame into busGain. Then MixOne
 * adds each input, follows its Next when it runs dry, and reports ends and hand-overs on Events.
 * Master gain, clamping, the tap and the clock are applied after the lock is released.
 */
namespace CuePlayer.Core.Audio;

using System.Collections.Concurrent;
using NAudio.Wave;

/// <summary>
/// 무대 위의 소리를 더해 한 줄의 스테레오 신호로 만드는 믹서.
/// 소리마다 음량 늘림·줄임(<see cref="RampTo"/>), 뒤에 잇기(<see cref="Chain"/>), 멈추기(<see cref="SetPaused"/>)를 맡고,
/// Music 버스에는 덕킹 음량을 곱합니다.
/// </summary>
public sealed class Mixer : ISampleProvider
{
    /// <summary>
    /// Held under gate; entries marked Ended are dropped at the end of each Read or by RemoveAll.
    /// </summary>
    private readonly List<MixInput> inputs = new();
    private readonly Lock gate = new();
    /// <summary>
    /// One buffer is reused for every input, which works only because MixOne runs inside the lock;
    /// it grows to the largest request and never shrinks.
    /// </summary>
    private float[] scratch = new float[4096];
    /// <summary>
    /// Advanced with Interlocked after each Read so Clock can be read from other threads.
    /// </summary>
    private long clock;

    // 프레임마다 Music 버스에 곱할 덕킹 음량 — 세 덕킹 값의 곱입니다.
    private float[] busGain = new float[2048];

    // 덕킹 자리마다의 지금 값·목표·한 프레임 변화량.
    private readonly float[] duckGain = { 1f, 1f, 1f };
    private readonly float[] duckTarget = { 1f, 1f, 1f };
    private readonly float[] duckStep = new float[3];

    // 덕킹 자리마다 목표에 닿기까지 남은 프레임 수.
    private readonly long[] duckLeft = new long[3];

    /// <summary>끝·넘김을 소리 스레드가 알린 것 — 부르는 쪽이 꺼내 갑니다.</summary>
    public ConcurrentQueue<MixEvent> Events { get; } = new();

    /// <summary>믹서가 낸 소리를 받아 두는 곳 — 미터용.</summary>
    public OutputTap? Tap { get; init; }

    /// <summary>마스터 음량 — 1.0=그대로, 0=묵음.</summary>
    public float MasterGain { get; set; } = 1f;
    // 지금까지 낸 프레임 수.
    public long Clock => Interlocked.Read(ref clock);

    public WaveFormat WaveFormat { get; }
    public int Rate => WaveFormat.SampleRate;

    /// <summary>몇 초를 프레임 수로.</summary>
    public long Frames(double seconds) => (long)Math.Round(seconds * Rate);

    /// <summary>
    /// Stereo IEEE float at the given rate; Check rejects any source that differs.
    /// </summary>
    public Mixer(int rate) => WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);

    /// <summary>소리 하나를 무대 위에 올립니다 — 첫 버퍼부터 주어진 음량으로.</summary>
    public MixInput Add(ISampleProvider source, Bus bus, float gain = 1f, double delaySeconds = 0)
    {
        // Check runs first, so a mismatched source throws before anything is listed; a negative
        // delay becomes zero.
        var input = new MixInput(Check(source), bus, gain, Frames(Math.Max(0, delaySeconds)));
        lock (gate) inputs.Add(input);
        return input;
    }

    /// <summary>늦춤이 매겨진 소리들을 한꺼번에 올립니다.</summary>
    public List<MixInput> AddScheduled(IEnumerable<(ISampleProvider, double)> items, Bus bus, float gain = 1)
    {
        // ToList builds and checks every item before the lock, so one bad source throws and none
        // are added.
        var made = items.Select(i => new MixInput(Check(i.Item1), bus, gain, Frames(Math.Max(0, i.Item2)))).ToList();
        lock (gate) inputs.AddRange(made);
        return made;
    }

    /// <summary>지금 것 뒤에 잇습니다 — 지금 것이 끝나면 그 자리에서 넘어가요.
    /// 넘어갈 때 줄이던 중이면 그 줄임을 이어받습니다.</summary>
    public MixInput Chain(MixInput current, ISampleProvider source, float gain)
    {
        // The next input is not put in the list; MixOne swaps it in when the current source
        // returns no frames.
        var next = new MixInput(Check(source), current.Bus, gain, 0);
        lock (gate)
        {
            current.Next = next;
        }
        return next;
    }

    /// <summary>이어 둔 것을 뗍니다 — 이미 넘어갔으면 false.</summary>
    public bool Unchain(MixInput current)
    {
        lock (gate)
        {
            // Ended with a Next still set means MixOne already handed over, so detaching now would
            // change nothing.
            if (current.Ended && current.Next != null) return false;
            current.Next = null;
            return true;
        }
    }

    public void Remove(MixInput input)
    {
        if (input == null) return;
        lock (gate)
        {
            inputs.Remove(input);
            input.Ended = true;
        }
    }

    public void RemoveAll(Func<MixInput, bool> match)
    {
        lock (gate)
        {
            foreach (var e in inputs.Where(match)) e.Ended = true;
            // Also sweeps inputs that ended on their own but are still listed.
            inputs.RemoveAll(i => i.Ended);
        }
    }

    /// <summary>원본을 새로 만들어 갈아 끼웁니다 — 처음부터, 이음 없이.</summary>
    public void Replace(MixInput input, Func<ISampleProvider> rebuild)
    {
        lock (gate)
        {
            input.Source = Check(rebuild());
            // MixOne updates Frames with Interlocked, so the reset uses it too.
            Interlocked.Exchange(ref input.Frames, 0);
            input.Next = null;
        }
    }

    /// <summary>지금 음량에서 목표까지 몇 초에 걸쳐 늘리거나 줄입니다.</summary>
    public void RampTo(MixInput input, float target, double seconds)
    {
        lock (gate) SetRamp(ref input.Gain, ref input.Target, ref input.Step, ref input.RampLeft, target, seconds);
    }

    /// <summary>진행 중인 늘림·줄임의 목표만 바꿉니다 — 남은 시간은 그대로. 진행 중이 아니면 false.</summary>
    public bool Retarget(MixInput input, float target)
    {
        lock (gate)
        {
            if (input.RampLeft <= 0) return false;
            input.Target = target;
            // Keeps the remaining frame count: gain 0.5 with 1000 frames left, retargeted to 0,
            // now moves by -0.0005 per frame.
            input.Step = (target - input.Gain) / input.RampLeft;
            return true;
        }
    }

    public float GainOf(MixInput input)
    {
        lock (gate) return input.Gain;
    }

    public bool Ramping(MixInput input)
    {
        lock (gate) return input.RampLeft > 0;
    }

    public bool RampingUp(MixInput input)
    {
        lock (gate) return input.RampLeft > 0 && input.Step > 0f;
    }

    public void SetPaused(MixInput input, bool paused)
    {
        lock (gate) input.Paused = paused;
    }

    public void RampDuck(Duck which, float target, double seconds)
    {
        int d = (int)which;
        lock (gate) SetRamp(ref duckGain[d], ref duckTarget[d], ref duckStep[d], ref duckLeft[d], target, seconds);
    }

    public float DuckGain(Duck which)
    {
        lock (gate) return duckGain[(int)which];
    }

    public float DuckTarget(Duck which)
    {
        lock (gate) return duckTarget[(int)which];
    }

    /// <summary>끝나지 않고 멈추지 않은 소리가 있는지 — 조건을 주면 그 조건에 맞는 것만.</summary>
    public bool HasSound(Func<MixInput, bool>? match = null)
    {
        lock (gate) return inputs.Any(i => !i.Ended && !i.Paused && (match?.Invoke(i) ?? true));
    }

    public int Count
    {
        get { lock (gate) return inputs.Count; }
    }

    private void SetRamp(ref float gain, ref float target, ref float step, ref long left, float to, double seconds)
    {
        // At 48000 Hz, 0.5 s is 24000 frames, so a fade from 1 to 0 steps -1/24000 per frame; a
        // zero or negative length jumps straight to the target.
        long frames = Frames(seconds);
        target = to;
        if (frames <= 0)
        {
            gain = to;
            left = 0;
            step = 0f;
            return;
        }
        step = (to - gain) / frames;
        left = frames;
    }

    private ISampleProvider Check(ISampleProvider source)
    {
        var format = source.WaveFormat;
        if (format.SampleRate != Rate || format.Channels != 2 || format.Encoding != WaveFormatEncoding.IeeeFloat)
            throw new ArgumentException($"믹서 형식과 다름: {format} (믹서 {WaveFormat})");
        return source;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var output = buffer.AsSpan(offset, count);
        output.Clear();
        // count is in interleaved samples, so 2048 samples make 1024 frames.
        int frames = count / 2;
        lock (gate)
        {
            if (busGain.Length < frames) busGain = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                for (int d = 0; d < 3; d++)
                {
                    if (duckLeft[d] > 0)
                    {
                        duckGain[d] += duckStep[d];
                        // On the last frame the gain is snapped to the target so summed float
                        // steps cannot drift past it.
                        if (--duckLeft[d] == 0) duckGain[d] = duckTarget[d];
                    }
                }
                busGain[i] = duckGain[0] * duckGain[1] * duckGain[2];
            }
            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input.Ended || input.Paused) continue;
                MixOne(ref input, buffer, offset, frames);
                // MixOne may replace input with its chained next, so the slot is written back.
                inputs[i] = input;
            }
            inputs.RemoveAll(i => i.Ended);
        }
        float master = MasterGain;
        for (int i = 0; i < output.Length; i++)
        {
            float v = output[i] * master;
            // Each sample is clamped to -1..1 after master gain, and NaN becomes 0.
            output[i] = v > 1f ? 1f : v < -1f ? -1f : float.IsNaN(v) ? 0f : v;
        }
        Tap?.Write(output);
        Interlocked.Add(ref clock, frames);
        return count;
    }

    // 한 소리를 buffer에 더합니다 — 끝나면 이어 둔 것으로 넘어가고 input이 그것으로 바뀝니다.
    private void MixOne(ref MixInput input, float[] buffer, int offset, int frames)
    {
        int at = 0;
        if (input.Delay > 0)
        {
            // Delay is spent as leading silence: a delay of 3000 frames over a 1024-frame buffer
            // skips it all and leaves 1976.
            int skip = (int)Math.Min(input.Delay, frames);
            input.Delay -= skip;
            at = skip;
        }
        bool music = input.Bus == Bus.Music;
        while (at < frames)
        {
            int want = frames - at;
            if (scratch.Length < want * 2) scratch = new float[want * 2];
            int got;
            // After a short read the loop reads again, until the buffer is full or the source
            // returns nothing.
            try { got = input.Source.Read(scratch, 0, want * 2) / 2; }
            catch (Exception e)
            {
                Log.Write("소리 읽기 실패: " + e.GetType().Name + " " + e.Message);
                // A failing source drops its chain, so it ends with MixEnded instead of handing
                // over.
                input.Next = null;
                input.Failed = true;
                got = 0;
            }
            for (int i = 0; i < got; i++)
            {
                // Ramps advance only on frames actually read, so a delayed or paused input holds
                // its ramp.
                if (input.RampLeft > 0)
                {
                    input.Gain += input.Step;
                    if (--input.RampLeft == 0) input.Gain = input.Target;
                }
                float g = music ? input.Gain * busGain[at + i] : input.Gain;
                int k = offset + (at + i) * 2;
                buffer[k] += scratch[i * 2] * g;
                buffer[k + 1] += scratch[i * 2 + 1] * g;
            }
            Interlocked.Add(ref input.Frames, got);
            at += got;
            if (got <= 0)
            {
                var next = input.Next;
                if (next == null)
                {
                    input.Ended = true;
                    Events.Enqueue(new MixEnded(input));
                    return;
                }
                // Only a fade toward a lower target carries into the next input; otherwise the
                // next starts at its own gain.
                if (input.RampLeft > 0 && input.Target < input.Gain)
                {
                    next.Gain = input.Gain;
                    next.Target = input.Target;
                    next.Step = input.Step;
                    next.RampLeft = input.RampLeft;
                }
                input.Ended = true;
                Events.Enqueue(new MixAdvanced(input, next));
                // The loop goes on filling the rest of this buffer from next, so the hand-over
                // leaves no gap.
                input = next;
            }
        }
    }
}
