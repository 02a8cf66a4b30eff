namespace CuePlayer.Core.Audio;

/// <summary>
/// 재생· 캡처 스트림의 코덱· 비트· 샘플레이트.
/// </summary>
public sealed record AudioFormatInfo(string Codec, int SampleRate, int Bits, int Channels)
{
    /// <summary>예: "PCM 24bit/96kHz", "ALAC 16bit/44.1kHz", "MP3 44.1kHz".</summary>
    public string Label => Bits > 0
        ? $"{Codec} {Bits}bit/{SampleRate / 1000.0:0.#}kHz"
        : $"{Codec} {SampleRate / 1000.0:0.#}kHz";
}
