using NAudio.Wave;

namespace CuePlayer.Core.Audio;

/// <summary>재생 스레드와 제어 스레드가 함께 쓰는 루프 상태.</summary>
public sealed class LoopState
{
    public volatile bool Active;
    public double Start, End;
    public volatile ISampleProvider? Pending;  // 루프 시작점 쪽에서 이어 재생할 소스 (끝에서 크로스페이드로 넘어감)
    public double Shift;                       // 점프마다 누적된 위치 차이 — 표시용 곡 위치 보정
    public volatile int Jumps;                 // 루프 점프 횟수 (표시용)
    public volatile bool Fading;               // 크로스페이드 진행 중
    public const double Fade = 0.06;           // 크로스페이드 반 길이(초)
}

/// <summary>끊김 없는 루프 — 루프 끝에서 시작점 쪽 소스로 크로스페이드해 넘어간다.</summary>
public sealed class LoopProvider : ISampleProvider
{
    private readonly LoopState state;
    private ISampleProvider current, next;
    private double pos;      // current 재생 위치(초)
    private double nextPos; // next 재생 위치(초)
    private long fadeDone, fadeLen;
    private float[] other;

    /// <param name="source">재생 소스</param>
    /// <param name="startPos">source의 현재 재생 위치(초)</param>
    public LoopProvider(ISampleProvider source, LoopState state, double startPos)
    {
        this.state = state;
        current = source;
        pos = startPos;
        other = new float[4096];
    }

    public WaveFormat WaveFormat => current.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        var rate = WaveFormat.SampleRate;
        var ch = WaveFormat.Channels;
        var written = 0;
        while (written < count)
        {
            int want = count - written;

            if (next == null)
            {
                // 크로스페이드 시작 지점에서 읽기를 끊는다
                var fadeStart = state.End - LoopState.Fade;
                // When this read would cross the fade start, it is shortened so that it ends
                // there; at least one frame is always requested.
                if (state.Active && state.Pending != null && pos < fadeStart && pos + (double)want / ch / rate >= fadeStart)
                    want = Math.Max(ch, (int)Math.Round((fadeStart - pos) * rate) * ch);   // 프레임 단위로 맞춤

                var got = current.Read(buffer, offset + written, want);
                if (got <= 0) return written;
                written += got;
                pos += (double)got / ch / rate;

                if (state.Active)
                {
                    var p = state.Pending;
                    // 페이드 시작 지점에 닿았고 아직 루프 끝 전이면 교차를 시작한다.
                    if (p != null && pos >= fadeStart - 0.5 / rate && pos < state.End)
                    {
                        next = p;
                        // Pending is taken once, so the control thread must set it again for the
                        // next jump.
                        state.Pending = null;
                        state.Fading = true;
                        // The incoming source begins Fade seconds before Start, clamped at 0, so
                        // its midpoint lines up with Start.
                        nextPos = Math.Max(state.Start - LoopState.Fade, 0);  // 시작점보다 Fade초 앞
                        fadeDone = 0;
                        // The fade lasts twice Fade, for example 0.12 s × 48000 = 5760 frames.
                        fadeLen = (long)(LoopState.Fade * 2 * rate);
                    }
                }

                // A short read outside a fade is treated as the end of the source.
                if (got < want) return written;  // 소스가 끝났다
            }
            else
            {
                // 크로스페이드 — current는 줄이고 next는 키운다
                var n = (int)Math.Min(want / ch, fadeLen - fadeDone);
                var need = n * ch;
                if (other.Length < need) other = new float[need];
                var gotA = current.Read(buffer, offset + written, need);
                // A source that runs out during the fade is padded with silence so the mix stays
                // full length.
                if (gotA < need) Array.Clear(buffer, offset + written + Math.Max(gotA, 0), need - Math.Max(gotA, 0));
                var gotB = next.Read(other, 0, need);
                if (gotB < need) Array.Clear(other, Math.Max(gotB, 0), need - Math.Max(gotB, 0));
                for (var i = 0; i < n; i++)
                {
                    // The gain is linear in frames, from 0 up to just under 1, and the swap
                    // happens after the last frame.
                    var a = (float)(fadeDone + i) / fadeLen;
                    for (var c = 0; c < ch; c++)
                    {
                        var k = i * ch + c;
                        buffer[offset + written + k] = buffer[offset + written + k] * (1 - a) + other[k] * a;
                    }
                }
                written += need;
                fadeDone += n;
                pos += (double)n / rate;
                nextPos += (double)n / rate;

                if (fadeDone >= fadeLen)   // 교차 끝 → next로 교체
                {
                    // Shift accumulates the position lost per jump, for example fading out at End
                    // and continuing at Start adds End − Start.
                    state.Shift += pos - nextPos;   // 표시 위치 보정
                    current = next;
                    next = null;
                    pos = nextPos;
                    state.Fading = false;
                    state.Jumps++;                 // 점프 알림
                }
            }
        }
        return written;
    }
}
