namespace CuePlayer.Core.Audio;

/// <summary>믹서가 낸 소리의 최근 <see cref="Capacity"/> 프레임을 쌓아 두는 링 버퍼 — 미터가 꼬리를 읽어요.</summary>
public sealed class OutputTap
{
    /// <summary>쌓아 두는 프레임 수(2의 거듭제곱).</summary>
    public const int Capacity = 1 << 16;

    private readonly float[] left = new float[Capacity], right = new float[Capacity];
    private long written;
    public volatile bool Active;

    public long Written => Interlocked.Read(ref written);

    /// <summary>스테레오 인터리브 샘플을 쌓습니다 — 꺼져 있으면 아무것도 하지 않아요.</summary>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        if (!Active) return;
        int frames = interleaved.Length / 2;
        long w = written;
        for (int i = 0; i < frames; i++)
        {
            // Capacity is a power of two, so the mask acts as a modulo.
            int at = (int)((w + i) & (Capacity - 1));
            left[at] = interleaved[i * 2]; right[at] = interleaved[i * 2 + 1];
        }
        // Samples are written before written is published, so readers up to Written see complete
        // frames.
        Interlocked.Exchange(ref written, w + frames);
    }

    /// <summary><c>end</c> 바로 앞 <c>count</c> 프레임을 꺼냅니다 — 이미 덮였거나 없는 곳은 0.</summary>
    public void Read(long end, int count, float[] l, float[] r)
    {
        long start = end - count;
        for (int i = 0; i < count; i++)
        {
            long p = start + i;
            // Positions before the start or older than Capacity frames are returned as zeros.
            if (p < 0 || p < end - Capacity) { l[i] = 0; r[i] = 0; continue; }
            int at = (int)(p & (Capacity - 1));
            l[i] = left[at]; r[i] = right[at];
        }
    }
}
