using NAudio.Wave;

namespace CuePlayer.Core;

/// <summary>반복 재생용 래퍼 — 끝까지 가면 맨 앞으로 감아준다. 읽은 양은 그대로 알려 준다.</summary>
internal sealed class LoopWave : WaveStream
{
    private WaveStream source;

    public LoopWave(WaveStream source) => this.source = source;

    public override WaveFormat WaveFormat => source.WaveFormat;

    public override long Length => source.Length;

    public override long Position
    {
        get => source.Position;
        set => source.Position = value;
    }

    /// <summary>
    /// Keeps reading until the buffer is full, rewinding the source at its end; returning less than
    /// count tells the caller playback stopped.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        int done = 0, stuck = 0;
        while (done < count)
        {
            int n = source.Read(buffer, offset + done, count - done);
            if (n > 0) { stuck = 0; done += n; continue; }
            // An empty source would rewind forever, so it returns whatever was read so far,
            // possibly 0.
            if (source.Length == 0) break;             // 빈 파일 — 감아도 소용없다
            // Three zero reads in a row with no data in between means rewinding gives nothing, so
            // it stops.
            if (++stuck > 2) break;                    // 감아도 안 늘어나는 파일 — 헛돌지 않게
            source.Position = 0;                       // 끝 — 맨 앞으로
        }
        return done;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) source.Dispose();
        base.Dispose(disposing);
    }
}
