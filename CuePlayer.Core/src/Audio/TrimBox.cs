namespace CuePlayer.Core.Audio;

using System;

/// <summary>
/// The track's trim gain and tone, read by <see cref="TrimProvider"/>. Tone changes are ramped there,
/// so live changes never click.
/// </summary>
public sealed class TrimBox
{
    /// <summary>The single immutable descriptor consumed by the audio callback.</summary>
    public sealed record Parameters(TrackTone Tone, float Gain);

    /// <summary>
    /// Each change replaces the whole immutable record, so the audio thread always reads a gain and
    /// tone that belong together.
    /// </summary>
    volatile Parameters parameters = new(TrackTone.Flat, 1);
    public Parameters Snapshot => parameters;

    public float Gain
    {
        get => parameters.Gain;
        // NaN or infinity falls back to unity, and negative gains are clamped to silence.
        set => parameters = new(parameters.Tone, float.IsFinite(value) ? Math.Max(0, value) : 1);
    }

    public TrackTone Tone
    {
        get => parameters.Tone;
        set
        {
            var sanitised = value.Sanitized();
            // An equal tone keeps the old reference, because the provider detects changes by
            // reference and would otherwise restart its 20 ms ramp.
            if (sanitised != parameters.Tone) parameters = new(sanitised, parameters.Gain);
        }
    }

    public static float Linear(double db) => (float)Math.Pow(10, db / 20);

    /// <summary>The lock-free instruments the audio callback publishes.</summary>
    public readonly ToneTelemetry Telemetry = new();
}
