namespace CuePlayer.Core;

/// <summary>
/// Parse matches against Label, which comes from Ext, so changing an extension also changes which
/// strings parse. An unmatched string yields the enum's default value.
/// </summary>
public static class ConvertFormats
{
    /// <summary>내보낼 형식(화면 순서).</summary>
    public static readonly ConvertFormat[] All =
        [ConvertFormat.Mp3, ConvertFormat.Wav, ConvertFormat.Flac, ConvertFormat.M4a];

    /// <summary>파일 확장자(점 없이).</summary>
    public static string Ext(this ConvertFormat f) => f switch
    {
        ConvertFormat.Mp3 => "mp3",
        ConvertFormat.Wav => "wav",
        ConvertFormat.Flac => "flac",
        _ => "m4a",
    };

    /// <summary>화면에 보일 이름.</summary>
    public static string Label(this ConvertFormat f) => f.Ext().ToUpperInvariant();

    /// <summary>손실 압축이면 비트레이트로 고릅니다(kbps), 아니면 비트 깊이.</summary>
    public static bool Lossy(this ConvertFormat f) => f is ConvertFormat.Mp3 or ConvertFormat.M4a;

    /// <summary>고를 수 있는 품질.</summary>
    public static int[] Qualities(this ConvertFormat f) => f switch
    {
        ConvertFormat.Mp3 => [320, 256, 192, 128],
        ConvertFormat.M4a => [192, 128],
        _ => [16, 24],
    };

    /// <summary>품질 칸에 보일 글.</summary>
    public static string QualityLabel(this ConvertFormat f, int q) => f.Lossy() ? $"{q} kbps" : $"{q}비트";

    /// <summary>형식의 한 줄 설명(고르는 창에 보여줘요).</summary>
    public static string Note(this ConvertFormat f) => f switch
    {
        ConvertFormat.Mp3 => "어디서나 틀 수 있어요",
        ConvertFormat.Wav => "원음 그대로 · 영상 · 방송 장비용",
        ConvertFormat.Flac => "원음 그대로 · WAV 의 절반쯤 크기",
        _ => "아이폰 · 애플 기기용",
    };

    /// <summary>"MP3"(대소문자 무시) — 화면 이름으로. 모르면 첫 형식(MP3).</summary>
    public static ConvertFormat Parse(string s) => All.FirstOrDefault(f =>
        string.Equals(f.Label(), s, StringComparison.OrdinalIgnoreCase));
}
