/*
 * Classifies an audio output device as headphone-like, built-in speaker or digital output, using
 * its form-factor code, its USB and Bluetooth flags and its name.
 */
namespace CuePlayer.Core.Audio;

/// <summary>출력 장치 정보</summary>
public sealed record OutputDevice(string Id, string Name, bool IsUsb, bool IsBluetooth, int FormFactor)
{
    private static readonly string[] HeadphoneWords = ["headphone", "헤드폰", "airpods", "buds", "earphone", "이어폰", "headset", "헤드셋"];
    private const int Speakers = 1, Headphones = 3, Headset = 5, Spdif = 8, Hdmi = 9;

    /// <summary>
    /// Any Bluetooth device counts as a headphone, as does any name containing one of the listed
    /// words in any letter case.
    /// </summary>
    public bool IsHeadphone => FormFactor is Headphones or Headset || IsBluetooth ||
        HeadphoneWords.Any(w => Name.Contains(w, StringComparison.OrdinalIgnoreCase));
    // 내장 스피커만 (USB·블루투스 스피커 제외)
    public bool IsBuiltInSpeaker => FormFactor == Speakers && !IsUsb && !IsBluetooth;
    public bool IsDigitalOut => FormFactor is Spdif or Hdmi;
}
