using System.Collections.Concurrent;
using System.Diagnostics;
using CuePlayer.Core;
using NAudio.Wave;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CuePlayer.Core.Tests;

/// <summary>
/// The engine as the program's start builds it: its own data folder, its own settings store, no
/// output device, the play log on, made on a UI thread whose posts run as Tick is called, as the
/// program's timer calls it.
/// </summary>
sealed class Show : IDisposable
{
    /// <summary>The program's UI thread: what is posted to it runs when it pumps.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback Call, object? State)> queue = new();
        public override void Post(SendOrPostCallback d, object? state) => queue.Enqueue((d, state));
        public void Pump() { while (queue.TryDequeue(out var w)) w.Call(w.State); }
    }

    public UiThread Ui { get; } = new();
    public string Root { get; }
    public SettingsStore Settings { get; }
    public CueEngine Engine { get; }
    public Player Player => Engine.Player;

    public Show()
    {
        Root = Directory.CreateTempSubdirectory("cueplayer-").FullName;
        AppPaths.UseRoot(Root);
        Settings = new SettingsStore(AppPaths.Settings);
        // The engine's parts post back to the thread they are made on, as in the program; the test's
        // own awaits run free of it.
        var before = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(Ui);
        Engine = new CueEngine(Settings, nullOutput: true);
        SynchronizationContext.SetSynchronizationContext(before);
        Engine.PlayLog.Enabled = true;
    }

    /// <summary>A sine WAV of the given length and peak level, with optional silence at its head.</summary>
    public string Wav(string name, double seconds, double level = 0.5, double hz = 440, int rate = 44100,
        double silentHead = 0, string? folder = null)
    {
        var dir = folder ?? Path.Combine(Root, "music");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2));
        int frames = (int)(seconds * rate), head = (int)(silentHead * rate);
        var buffer = new float[frames * 2];
        for (int i = head; i < frames; i++)
            buffer[i * 2] = buffer[i * 2 + 1] = (float)(level * Math.Sin(2 * Math.PI * hz * i / rate));
        w.WriteSamples(buffer, 0, buffer.Length);
        return path;
    }

    /// <summary>Ticks the engine until the condition holds; false when the time runs out.</summary>
    public bool Until(Func<bool> done, double seconds = 10)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            Ui.Pump();
            Engine.Tick();
            if (done()) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>Ticks the engine for a while.</summary>
    public void Run(double seconds) => Until(() => false, seconds);

    /// <summary>The loudest sample the output put out over its last <paramref name="seconds"/>.</summary>
    public float OutputPeak(double seconds = 0.2)
    {
        var tap = Engine.Audio.Tap;
        int n = (int)(seconds * Engine.Audio.Mixer.Rate);
        float[] l = new float[n], r = new float[n];
        tap.Read(tap.Written, n, l, r);
        return Math.Max(l.Max(Math.Abs), r.Max(Math.Abs));
    }

    public void Dispose()
    {
        Engine.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }
}
