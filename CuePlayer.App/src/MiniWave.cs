/*
 * Draws a small waveform as a row of rounded bars for one audio file, or a faint centre line until
 * its peaks are known. Peaks are decoded once per path into a static, process-wide cache, either
 * synchronously through Preload or on a thread-pool task started when an element loads. A static
 * Ready event tells every loaded element that a path finished, and each element repaints only if
 * that path is its own. The loading set stops two tasks from decoding the same path at once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CuePlayer.Core.Audio;

namespace CuePlayer.App;

/// 효과음 행에 그리는 작은 파형. 봉우리는 백그라운드에서 읽어 경로별로 캐시.
public sealed class MiniWave : FrameworkElement
{
    /// <summary>
    /// Number of bars per waveform; Read makes a peak array of this length.
    /// </summary>
    private const int Columns = 40;
    /// <summary>
    /// Keys ignore case, so paths that differ only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, float[]> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set of paths whose decode task is running; the byte value is unused.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> loading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so one event serves all instances. It is raised on the worker thread that finished
    /// decoding.
    /// </summary>
    private static event Action<string>? Ready;

    private readonly string path;
    private readonly Color color;

    public MiniWave(string path, Color color)
    {
        this.path = path;
        this.color = color;
        Action<string> onReady = p =>
        {
            // The event arrives on a thread-pool thread, so the repaint is posted to this
            // element's dispatcher.
            if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        };
        Loaded += (_, _) =>
        {
            // Subscribing on Loaded and removing on Unloaded keeps a static event from holding
            // removed rows alive. Load runs on every Loaded and returns at once if the path is
            // cached or already decoding.
            Ready += onReady;
            Load(path);
        };
        Unloaded += (_, _) => Ready -= onReady;
    }

    /// 화면에 나오기 전에 파형을 미리 읽어 둠.
    internal static void Preload(IEnumerable<string> paths)
    {
        // Runs on the caller's thread and skips the loading guard, so it can decode a path that a
        // Load task is also decoding. An empty result is not cached, so that path is tried again
        // later.
        foreach (var p in paths)
        {
            if (cache.ContainsKey(p) || !File.Exists(p)) continue;
            var peaks = Read(p, Columns);
            if (peaks is { Length: > 0 }) cache[p] = peaks;
        }
    }

    private static void Load(string path)
    {
        // TryAdd comes last, so the guard is claimed only when a task will really start.
        if (cache.ContainsKey(path) || !File.Exists(path) || !loading.TryAdd(path, 0)) return;
        Task.Run(() =>
        {
            var peaks = Read(path, Columns);
            // The cache is filled before the path leaves the loading set and before Ready is
            // raised, so a repaint triggered by Ready finds the peaks. A failed or empty decode
            // caches nothing, and a later Load retries it.
            if (peaks.Length != 0) cache[path] = peaks;
            loading.TryRemove(path, out _);
            if (peaks.Length != 0) Ready?.Invoke(path);
        });
    }

    private static float[] Read(string path, int columns)
    {
        try
        {
            var (samples, format) = Decoders.ReadAll(path);
            var channels = format.Channels;
            // Samples are interleaved; a channel count of zero throws here and the catch returns
            // an empty array.
            var frames = samples.Length / channels;
            if (frames == 0) return [];
            var peaks = new float[columns];
            for (var f = 0; f < frames; f++)
            {
                // Spreads the frames evenly over the columns. With 1000 frames and 40 columns,
                // frame 999 gives 999*40/1000 = 39. The long cast keeps the product from
                // overflowing on long files, and Min clamps to the last column.
                var col = (int)Math.Min((long)f * columns / frames, columns - 1);
                for (var ch = 0; ch < channels; ch++)
                    peaks[col] = Math.Max(peaks[col], Math.Abs(samples[f * channels + ch]));
            }
            // The 0.001 floor avoids dividing by zero when the whole file is silent.
            var max = Math.Max(peaks.Max(), 0.001f);
            // Normalises to 0..1 and then raises quiet parts so they stay visible: a peak at 0.25
            // of the maximum becomes about 0.38.
            for (var i = 0; i < columns; i++) peaks[i] = (float)Math.Pow(peaks[i] / max, 0.7);
            return peaks;
        }
        catch
        {
            // Any failure, including an unreadable or unsupported file, gives an empty array,
            // which OnRender treats as not loaded.
            return [];
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (!cache.TryGetValue(path, out var peaks) || peaks.Length == 0)
        {
            // 아직 못 읽었거나 읽을 수 없으면 가운데 가는 선만.
            var faint = Color.FromArgb((byte)(color.A * 0.4), color.R, color.G, color.B);
            dc.DrawRectangle(new SolidColorBrush(faint), null, new Rect(0, height / 2 - 0.5, width, 1));
            return;
        }
        var brush = new SolidColorBrush(color);
        // Each peak gets an equal slot across the width. Bars fill the middle 60% of the slot,
        // offset by 20%: at width 120 the slot is 3, so bar i starts at 3i+0.6 and is 1.8 wide.
        var step = width / peaks.Length;
        for (var i = 0; i < peaks.Length; i++)
        {
            // A minimum height of 1.5 keeps silent columns visible, and each bar is centred
            // vertically.
            var bar = Math.Max(1.5, peaks[i] * height);
            dc.DrawRoundedRectangle(brush, null, new Rect(i * step + step * 0.2, (height - bar) / 2, Math.Max(step * 0.6, 1), bar), 0.8, 0.8);
        }
    }
}
