/*
 * Maps a sound-effect category name to the icon glyph and colour used to draw it, with a grey
 * fallback for names not in the table.
 */
using System.Windows.Media;

namespace CuePlayer.App;

/// 효과음 분류별 아이콘 글리프와 색.
public readonly record struct CategoryStyle(string Glyph, Color Color)
{
    /// <summary>
    /// Matching is on the exact string, so spelling and the middle dot must match a case to be
    /// chosen. Some pairs of categories share a glyph but not always a colour: "팡파레·시상" and
    /// "팡파레·축하" use the same glyph with different colours. Any unlisted name, including null (the
    /// discard arm matches it), gets the last glyph with Colors.Gray.
    /// </summary>
    public static CategoryStyle Of(string category) => category switch
    {
        "기본 효과음" => new("\uE735", MonitorColors.Rgb(0x4C8DFF)),
        "팡파레·시상" => new("\uE7C1", MonitorColors.Rgb(0xF5B400)),
        "박수·환호" => new("\uE8E1", MonitorColors.Rgb(0xFF9F0A)),
        "벨·전화" => new("\uE717", MonitorColors.Rgb(0x40C8E0)),
        "게임·퀴즈" => new("\uE7FC", MonitorColors.Rgb(0x32D27A)),
        "코믹" => new("\uE76E", MonitorColors.Rgb(0xFFD60A)),
        "등장·전환" => new("\uE945", MonitorColors.PurpleLight),
        "스포츠" => new("\uE805", MonitorColors.Rgb(0xFF6B3D)),
        "생활·자연" => new("\uE909", MonitorColors.Rgb(0x4CD7A5)),
        "음악 스팅" => new("\uE8D6", MonitorColors.Rgb(0x7D8BFF)),
        "연극·무대" => new("\uE714", MonitorColors.Rgb(0xE85D9A)),
        "팡파레·축하" => new("\uE7C1", MonitorColors.Rgb(0xFF9F0A)),
        "정답·오답·게임" => new("\uE7FC", MonitorColors.Rgb(0x32D27A)),
        "등장·공개" => new("\uE945", MonitorColors.PurpleLight),
        "웃음·코믹" => new("\uE76E", MonitorColors.Rgb(0xFFD60A)),
        "전환·알림" => new("\uEA8F", MonitorColors.Rgb(0x40C8E0)),
        "국악" => new("\uEC4F", MonitorColors.Rgb(0xFF6B6B)),
        "밈" => new("\uE8BD", MonitorColors.Rgb(0xEC6CF0)),
        "사람·동작" => new("\uE77B", MonitorColors.Rgb(0xD9A066)),
        "교통·기계" => new("\uE804", MonitorColors.Rgb(0x8FA3BF)),
        "동물" => new("\uEBE8", MonitorColors.Rgb(0xA6D65A)),
        "긴장·대기" => new("\uE823", MonitorColors.Rgb(0x7D8BFF)),
        _ => new("\uE8D6", Colors.Gray),
    };
}
