/*
 * Holds one mixer input: its source, a gain that ramps toward Target by Step while RampLeft counts
 * down, a start Delay, the played-frame count and state flags. Next links to the input that
 * follows. MixEnded and MixAdvanced report those transitions.
 */
using NAudio.Wave;

namespace CuePlayer.Core.Audio;

/// <summary>믹서에 걸린 입력 하나 — 소스와 게인 램프· 지연· 재생 프레임 수.</summary>
public sealed class MixInput
{
    internal ISampleProvider Source;
    internal float Gain;
    internal float Target;
    internal float Step;
    internal long RampLeft;
    internal long Delay;
    internal long Frames;
    internal bool Paused;
    internal bool Ended;
    internal MixInput? Next;

    public bool Failed { get; internal set; }

    public Bus Bus { get; }

    public object? Tag { get; set; }

    /// <summary>
    /// Interlocked.Read lets another thread read the 64-bit count atomically.
    /// </summary>
    public long FramesPlayed => Interlocked.Read(ref Frames);

    internal MixInput(ISampleProvider source, Bus bus, float gain, long delay)
    {
        Source = source;
        Bus = bus;
        Gain = Target = gain;
        Delay = delay;
    }
}

public abstract record MixEvent(MixInput Input);

public sealed record MixEnded(MixInput Input) : MixEvent(Input);

public sealed record MixAdvanced(MixInput Input, MixInput NextInput) : MixEvent(Input);
