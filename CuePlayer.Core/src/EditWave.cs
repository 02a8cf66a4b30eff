/*
 * Reduces an audio file to 1600 peak columns scaled to 0–1 and keeps up to six results in memory.
 * Entries are keyed by path without regard to case and checked against the file's last write time.
 * Load returns the cached entry when that time still matches; otherwise Read runs on the thread
 * pool and the result is stored, dropping the oldest entry once there are more than six.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace CuePlayer.Core;

/// <summary>編集シートの波形用:ファイルを1600柱の振幅(0…1)へ。別スレッドで読む前提。</summary>
public static class EditWave
{
    public const int Columns = 1600;
    // 最近読んだ 6 曲まで覚える(古い順に捨てる)
    private static readonly Dictionary<string, (float[] Col, double Dur, DateTime Mtime)> cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> order = [];
    private static readonly Lock gate = new();

    /// <summary>覚えた後に書き換わった曲は古い波形のまま出さない。</summary>
    public static (float[] Col, double Dur)? Cached(string path)
    {
        // Modified gives default when the time can't be read.
        lock (gate) return cache.TryGetValue(path, out var e) && e.Mtime == Modified(path) ? (e.Col, e.Dur) : null;
    }

    /// <summary>別スレッドで読んで覚える。</summary>
    public static Task<(float[] Col, double Dur)?> Load(string path)
    {
        if (Cached(path) is { } q) return Task.FromResult<(float[] Col, double Dur)?>(q);
        return Task.Run<(float[] Col, double Dur)?>(() =>
        {
            var r = Read(path);
            // Re-adding moves the path to the end of order, so eviction follows load order; hits
            // through Cached don't reorder.
            if (r is { } v) lock (gate) { cache[path] = (v.Col, v.Dur, Modified(path)); order.Remove(path); order.Add(path); if (order.Count > 6) { cache.Remove(order[0]); order.RemoveAt(0); } }
            return r;
        });
    }

    private static DateTime Modified(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); } catch { return default; }
    }

    public static (float[] Col, double Dur)? Read(string path)
    {
        try
        {
            using var reader = Audio.Decoders.Open(path);
            var dur = reader.TotalTime.TotalSeconds;
            var sp = reader.ToSampleProvider();
            var ch = sp.WaveFormat.Channels;
            var rate = sp.WaveFormat.SampleRate;
            if (ch < 1 || rate <= 0 || dur <= 0) return null;
            var frames = dur * rate;
            var cols = new float[Columns];
            // The buffer holds a tenth of a second of interleaved samples.
            var buf = new float[rate / 10 * ch];
            long frame = 0;
            int got;
            while ((got = sp.Read(buf, 0, buf.Length)) > 0)
            {
                for (var i = 0; i + ch <= got; i += ch)
                {
                    float peak = 0;
                    for (var c = 0; c < ch; c++) peak = Math.Max(peak, Math.Abs(buf[i + c]));
                    // The frame count comes from TotalTime, so frames past that estimate all land
                    // in the last column.
                    var col = (int)Math.Min(frame / frames * Columns, Columns - 1);
                    if (peak > cols[col]) cols[col] = peak;
                    frame++;
                }
            }
            if (frame == 0) return null;
            // The 0.001 floor avoids dividing by zero for silent files.
            var max = Math.Max(cols.Max(), 0.001f);
            // The 0.7 exponent lifts quiet parts: half the peak shows as about 0.62.
            for (var i = 0; i < cols.Length; i++) cols[i] = (float)Math.Min(Math.Pow(cols[i] / max, 0.7), 1);
            // Duration comes from the frames actually decoded, not from TotalTime.
            return (cols, frame / (double)rate);
        }
        catch { return null; }
    }
}
