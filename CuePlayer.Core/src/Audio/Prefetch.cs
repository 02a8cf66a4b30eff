namespace CuePlayer.Core.Audio;

using NAudio.Wave;

/// <summary>
/// 원본 읽기를 소리 스레드에서 빼 냅니다 — 별도 스레드가 링 버퍼를 미리 채우고,
/// 소리 스레드는 거기서 꺼내 읽기만 해요. 멈추기는 파일 읽기가 끝나기를 오래 기다리지 않습니다.
/// </summary>
public sealed class Prefetch : ISampleProvider, IDisposable
{
    /// <summary>
    /// Ahead is the ring size and Prime is the amount filled before starting, both in seconds.
    /// </summary>
    private const double Ahead = 1.5, Prime = 0.1;
    private readonly ISampleProvider source;
    private readonly IDisposable? owned;
    private readonly float[] ring;
    private readonly float[] chunk;
    private readonly Thread? worker;
    private readonly AutoResetEvent space = new(false), data = new(false);
    private readonly Lock exitGate = new();
    private long written, read;
    private bool exited;
    private List<IDisposable>? onExit;
    // 멈추기가 2초 안에 안 돌아온 횟수.
    public static int StuckStops;
    private volatile bool ended, stopping, stopped;
    private bool disposeCalled;
    // 소리 스레드가 읽을 것이 없어 기다린 횟수, 그리고 빈칸으로 채운 프레임 수.
    public int Starved { get; private set; }
    public long SilentFrames { get; private set; }
    private Exception? error;
    public WaveFormat WaveFormat { get; }
    public bool Stopped => stopped;

    public Prefetch(ISampleProvider source, IDisposable? owned = null)
    {
        this.source = source;
        this.owned = owned;
        WaveFormat = source.WaveFormat;
        int ch = WaveFormat.Channels;
        // Example: 48000 Hz stereo gives 144000 floats. Each chunk is 1/50 s, which is 1920
        // floats.
        ring = new float[(int)(WaveFormat.SampleRate * Ahead) * ch];
        chunk = new float[Math.Max(1, WaveFormat.SampleRate / 50) * ch];
        int prime = (int)(WaveFormat.SampleRate * Prime) * ch;

        // 처음 조각은 여기서 채워 둡니다 — STA 스레드에서는 풀 스레드에서 채우고 기다려요.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            using var h = HangWatch.Mark("처음 0.1초 풀기");
            // Filling is done off the STA thread and then waited on, so file reading does not
            // block that thread's message pump directly.
            Task.Run(() => { while (written < prime && !ended) Fill(); }).GetAwaiter().GetResult();
        }
        else while (written < prime && !ended) Fill();
        // A source that is empty or fails during priming never starts a worker.
        if (ended) return;
        worker = new Thread(Run) { IsBackground = true, Name = "CuePlayer 곡 미리 풀기",
            Priority = ThreadPriority.AboveNormal };
        worker.Start();
    }

    private void Fill()
    {
        int got;
        try { got = source.Read(chunk, 0, chunk.Length); }
        catch (Exception e) { error = e; ended = true; data.Set(); return; }
        if (got <= 0) { ended = true; data.Set(); return; }
        // written is only ever increased and is mapped into the ring with a modulo. A chunk that
        // runs past the end wraps around to the start.
        int at = (int)(written % ring.Length);
        int a = Math.Min(got, ring.Length - at);
        Array.Copy(chunk, 0, ring, at, a);
        if (got > a) Array.Copy(chunk, a, ring, 0, got - a);
        // Data is copied before written is published, so the reader never sees a position whose
        // samples are not there yet.
        Volatile.Write(ref written, written + got);
        data.Set();
    }

    private void Run()
    {
        try
        {
            while (!stopping && !ended)
            {
                // Waits while less than one free chunk of space remains, so the worker never
                // overwrites unread data.
                if (ring.Length - (written - Volatile.Read(ref read)) < chunk.Length)
                    space.WaitOne(250);   // 칸이 거의 참 — 비워지거나 멈추기. 250ms는 안전망
                else Fill();
            }
        }
        finally
        {
            // 작업자가 섰으니 미뤄 둔 닫기를 여기서 합니다.
            List<IDisposable>? rest;
            lock (exitGate) { exited = true; rest = onExit; onExit = null; }
            if (rest != null) foreach (var x in rest) { try { x.Dispose(); } catch { /* 닫을 것은 그만큼 */ } }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int done = 0, waited = 0;
        while (done < count)
        {
            long avail = Volatile.Read(ref written) - read;
            if (avail <= 0)
            {
                // 원본이 끝났으면 가진 것만 냅니다 — 처음부터 아무것도 없고 읽기가 실패했으면 그 오류를 던져요.
                if (ended)
                {
                    // Data may have arrived between the first check and the ended flag being seen,
                    // so check again.
                    if (Volatile.Read(ref written) - read > 0) continue;
                    var e = error;
                    if (done == 0 && e != null) throw new IOException(e.Message, e);
                    return done;
                }
                // The wait is bounded at about 10 ms so the audio thread is not held up. The rest
                // is filled with silence.
                if (stopping || waited >= 10) break;
                if (waited == 0) Starved++;
                data.WaitOne(5);
                waited += 5;
                continue;
            }
            int n = (int)Math.Min(avail, count - done);
            int at = (int)(read % ring.Length);
            int a = Math.Min(n, ring.Length - at);
            Array.Copy(ring, at, buffer, offset + done, a);
            if (n > a) Array.Copy(ring, 0, buffer, offset + done + a, n - a);
            Volatile.Write(ref read, read + n);
            done += n;
            space.Set();
        }
        // 늦어서 못 채운 만큼은 빈칸으로 냅니다.
        if (done < count) { Array.Clear(buffer, offset + done, count - done); SilentFrames += (count - done) / WaveFormat.Channels; done = count; }
        return done;
    }

    public void Dispose()
    {
        lock (exitGate)
        {
            // A repeated Dispose only refreshes the stopped flag.
            if (disposeCalled) { if (worker == null || exited) stopped = true; return; }
            disposeCalled = true;
        }
        stopping = true;
        space.Set();
        bool joined;
        // Join waits up to 2 seconds. A source still stuck in a file read is not closed under the
        // worker.
        using (var h = HangWatch.Mark("미리 풀기 멈추기")) joined = worker == null || worker.Join(2000);
        IDisposable? first = null;
        lock (exitGate)
        {
            // 작업자가 아직 읽는 중이면 원본은 작업자가 설 때 닫습니다.
            if (joined || exited) { stopped = true; first = owned; }
            else if (owned != null) (onExit ??= new()).Add(owned);
        }
        if (stopped)
        { try { first?.Dispose(); } catch (Exception e) { Log.Write("미리 풀기 원본 닫기 실패: " + e.Message); } }
        else { Interlocked.Increment(ref StuckStops); Log.Write("미리 풀기가 2초 안에 안 멈춤 (파일 읽기가 걸림) — 그 원본은 읽기가 끝나면 닫음"); }
    }

    /// <summary>작업자가 서 있으면 바로, 아니면 작업자가 설 때 닫습니다.</summary>
    public void DisposeWhenStopped(IDisposable x)
    {
        lock (exitGate)
        {
            // The exited check and the list add share exitGate, so an item added just as the
            // worker exits is never lost.
            if (worker != null && !exited) { (onExit ??= new()).Add(x); return; }
        }
        x.Dispose();
    }
}
