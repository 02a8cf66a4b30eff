/*
 * Plays a decoded video alongside the audio player. The UI thread reports the play position
 * through SetClock; a background thread reads frames into the back buffer and swaps it to the
 * front once the clock reaches that frame's time, bumping a version number. The UI polls
 * CopyLatest with its last seen version and copies only new frames. Open starts the worker;
 * Dispose only raises a flag, and the worker disposes the decoder when it exits.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CuePlayer.Core;

/// <summary>再生中の曲の動画の出力:プレイヤーから再生位置を渡し、別スレッドで読んだ絵を
/// その時刻が来たら出す。大きく飛んだ時は読み直す。</summary>
public sealed class VideoFeed : IDisposable
{
    private readonly VideoDecoder dec;
    private readonly Thread worker;
    // ダブルバッファ
    private byte[] front, back;
    private long version;
    private readonly object gate = new();
    private double frontTime = double.NaN;   // いまの絵の時刻

    private volatile bool disposed;
    // UIスレッドから更新する再生位置(ロック内で使う)
    private double clockPos;
    private long clockStamp;
    private bool clockRunning;
    public volatile bool Active;
    private string problem;

    public int Width => dec.Width;
    public int Height => dec.Height;
    public int Stride => dec.Width * 4;
    public int Rotation => dec.Rotation;
    /// <summary>回転後の縦横比(見た目の幅÷高さ)。</summary>
    public double Aspect => Rotation % 180 == 0 ? (double)Width / Height : (double)Height / Width;
    public double Duration => dec.Duration;
    public string Problem => problem ?? dec.Problem;

    public double FrameTime
    {
        get { lock (gate) return frontTime; }
    }

    /// <summary>
    /// Both buffers hold 4 bytes per pixel at the decoder's size; the thread starts only in Open.
    /// </summary>
    private VideoFeed(VideoDecoder d)
    {
        dec = d;
        front = new byte[d.Width * d.Height * 4];
        back = new byte[front.Length];
        worker = new Thread(Run) { IsBackground = true, Name = "VideoFeed", Priority = ThreadPriority.BelowNormal };
        worker.SetApartmentState(ApartmentState.MTA);
    }

    public static VideoFeed Open(string path, int maxSide = 480)
    {
        var d = VideoDecoder.Open(path, maxSide);
        if (d == null) return null;
        var f = new VideoFeed(d);
        f.worker.Start();
        return f;
    }

    /// <summary>再生位置を渡す(UIスレッドから毎回。実際の描画はこちらが遅れても画像が動くようにする)。</summary>
    public void SetClock(double position, bool running)
    {
        lock (gate) { clockPos = position; clockStamp = Stopwatch.GetTimestamp(); clockRunning = running; }
    }

    private double Target()
    {
        lock (gate)
        {
            if (!clockRunning) return clockPos;
            // 再生中は最後に受け取った位置から経過時間ぶん進める(0.2 秒まで)
            return clockPos + Math.Min(Stopwatch.GetElapsedTime(clockStamp).TotalSeconds, 0.2);
        }
    }

    /// <summary>描画スレッド(UIスレッド)から。<paramref name="seen"/>の後に新しい絵があれば写して true。</summary>
    public bool CopyLatest(ref long seen, byte[] into)
    {
        lock (gate)
        {
            if (version == seen) return false;
            seen = version;
            // Copies only as much as both buffers hold.
            Buffer.BlockCopy(front, 0, into, 0, Math.Min(front.Length, into.Length));
            return true;
        }
    }

    /// <summary>描く先へ直接渡す版。
    /// <paramref name="write"/>はロック内で走る(読む最中に書き込みスレッドが入れ替えない)。</summary>
    public bool CopyLatest(ref long seen, Action<byte[]> write)
    {
        lock (gate)
        {
            if (version == seen) return false;
            seen = version;
            write(front);
            return true;
        }
    }

    private void Publish(double time)
    {
        // Only the worker writes to back, outside the lock; swapping under gate keeps readers of
        // front from seeing a half-written frame.
        lock (gate) { (front, back) = (back, front); frontTime = time; version++; }
    }

    private void Run()
    {
        double firstTime = double.NaN;    // 最後に読み直した位置
        double pending = double.NaN;      // 読み込んであってまだ出す時刻でない絵
        double lastTarget = double.NaN;
        double lastFrame = double.NaN;    // いまの絵の時刻
        var exhausted = false;
        try
        {
            while (!disposed)
            {
                // Clearing lastTarget makes the first active pass afterwards run the first-look
                // seek test.
                if (!Active) { lastTarget = double.NaN; Thread.Sleep(30); continue; }                // 表示対象の無い間は何もしない
                var target = Target();
                // Seeks on the first active pass when no frame is held or head is over 0.3 s off,
                // when the target jumps back more than 0.25 s behind both the last target and
                // head, or when it runs over 1.5 s ahead before the end; while head is still
                // earlier than the last seek point, reading continues forward instead.
                var head = double.IsNaN(pending) ? lastFrame : pending;
                // 戻った・大きく進んだ時はそこから読み直す
                if (double.IsNaN(lastTarget) && (double.IsNaN(head) || Math.Abs(target - head) > 0.3) ||
                    target < lastTarget - 0.25 && target < head - 0.25 ||
                    target > head + 1.5 && !exhausted && !(head < firstTime))
                { dec.Seek(target); firstTime = target; pending = double.NaN; exhausted = false; lastFrame = double.NaN; }
                lastTarget = target;

                if (double.IsNaN(pending))
                {
                    // At end of stream, waits until a seek clears the flag.
                    if (exhausted) { Thread.Sleep(20); continue; }
                    var t = dec.Read(back);
                    if (t == null) { exhausted = true; continue; }
                    pending = t.Value;
                    // After a seek, the first frame counts as shown up to the earlier of its time
                    // and the target.
                    if (double.IsNaN(lastFrame)) lastFrame = Math.Min(pending, target);   // 新しい位置の先頭
                }
                if (pending <= target + 0.005)
                { Publish(pending); lastFrame = pending; pending = double.NaN; }           // 時刻が来た絵を出す
                else Thread.Sleep(Math.Clamp((int)((pending - target) * 1000), 1, 15));    // まだ先の絵:時刻が来るまで待つ
            }
        }
        catch (Exception e) { problem = e.GetType().Name + ": " + e.Message; }
        finally { dec.Dispose(); }
    }

    /// <summary>
    /// The worker leaves its loop within one sleep and disposes the decoder in its finally block;
    /// an exception there ends the worker and shows up through Problem.
    /// </summary>
    public void Dispose() => disposed = true;
}
