using NAudio.Wave;

namespace CuePlayer.Core.Audio;

/// <summary>
/// 장치 앞에 두는 공급기 — 원본이 모자라게 주면 남은 자리를 무음으로 채워, 장치가 "끝"으로 알고
/// 멈추지 않게 한다.
/// </summary>
public sealed class RealtimeWaveProvider(IWaveProvider source) : IWaveProvider
{
    public WaveFormat WaveFormat => source.WaveFormat;

    public int Read(byte[] buffer, int offset, int count)
    {
        int got = Math.Max(source.Read(buffer, offset, count), 0);
        if (got < count) Array.Clear(buffer, offset + got, count - got);
        return count;
    }
}
