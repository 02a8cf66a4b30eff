using System.Globalization;
using System.Linq;

namespace CuePlayer.Core;

/// <summary>
/// 현장 안내 문장 만들기 — 받침에 맞춘 조사, 숫자와 차량번호 읽기 같은 한글 규칙.
/// </summary>
public static class KoreanText
{
    static readonly string[] DigitNames = ["영", "일", "이", "삼", "사", "오", "육", "칠", "팔", "구"];

    /// <summary>낱말 끝 글자의 받침 번호(0 = 받침 없음, 8 = ㄹ). 숫자와 영문은 읽는 소리로 보고,
    /// 따옴표·닫는 괄호·공백은 건너뛴다. 판단할 수 없으면 null.</summary>
    public static int? FinalConsonant(string word)
    {
        for (var i = word.Length - 1; i >= 0; i--)
        {
            var c = word[i];
            // A precomposed syllable's final is (code - 0xAC00) mod 28, and 0 means none: '역'
            // gives 1 (ㄱ), '로' gives 0.
            if (c is >= '\uAC00' and <= '\uD7A3') return (c - 0xAC00) % 28;
            // Indexed by digit, each value is the final of the digit's spoken name, so "3" (삼)
            // gives 16 (ㅁ) and "2" (이) gives 0.
            if (c is >= '0' and <= '9') return new[] { 21, 8, 0, 16, 0, 0, 1, 8, 8, 0 }[c - '0'];
            // Among Latin letters only l, m, n and r are read with a final consonant, and all
            // three map to 8.
            if (char.IsLetter(c)) return "lmnrLMNR".Contains(c) ? 8 : 0;
            // Quotes, closing parentheses and spaces are skipped, so the particle follows the word
            // before them.
            if (c is '"' or '\'' or ')' || char.IsWhiteSpace(c)) continue;
            // Any other trailing character makes the final unknown; Josa and Toward then treat it
            // as having no final.
            return null;
        }
        return null;
    }

    /// <summary>받침이 있으면 <paramref name="withFinal"/>, 없으면 <paramref name="without"/>를 붙인다.</summary>
    public static string Josa(string word, string withFinal, string without) =>
        word + ((FinalConsonant(word) ?? 0) != 0 ? withFinal : without);

    /// <summary>방향 조사: 받침이 없거나 ㄹ이면 "로", 그 밖은 "으로".</summary>
    public static string Toward(string word) =>
        word + ((FinalConsonant(word) ?? 0) is 0 or 8 ? "로" : "으로");

    /// <summary>만 단위 이하 한자어 수. 음수는 영.</summary>
    public static string Sino(int n)
    {
        if (n <= 0) return "영";
        // From 10000 up, Arabic numerals are returned unchanged because the unit table stops at 천.
        if (n >= 10000) return n.ToString(CultureInfo.InvariantCulture);
        var s = "";
        foreach (var (unit, name) in new[] { (1000, "천"), (100, "백"), (10, "십") })
        {
            var d = n / unit % 10;
            // A leading 1 drops its digit name, so 110 reads "백십" and not "일백일십".
            if (d > 0) s += (d == 1 ? "" : DigitNames[d]) + name;
        }
        if (n % 10 > 0) s += DigitNames[n % 10];
        return s;
    }

    /// <summary>아라비아 숫자 열을 자릿수대로 한 글자씩 읽는다(1062 → "일공육이")
    /// — 차량 번호처럼 세는 수가 아닌 것.</summary>
    public static string DigitsOneByOne(string s) =>
        string.Concat(s.Where(c => c is >= '0' and <= '9')
            .Select(c => c == '0' ? "공" : DigitNames[c - '0']));

    /// <summary>차량번호(예 "12가3456")를 안내 문장 읽기로 바꾼다:
    /// 앞자리 한자어 + 한글 + 뒷자리 한 글자씩 — 부분 입력도 받는다(공백·하이픈은 건너뛴다).</summary>
    public static string PlateSpoken(string raw)
    {
        // Whitespace and hyphens are stripped only for pattern matching; the fallback below walks
        // the raw string.
        var n = new string(raw.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        static bool Digit(char c) => c is >= '0' and <= '9';
        static bool Hangul(char c) => c is >= '\uAC00' and <= '\uD7A3';
        // 뒷 4자리만 입력한 경우
        if (n.Length == 4 && n.All(Digit)) return "끝자리 " + DigitsOneByOne(n);
        var i = 0; var front = ""; var mid = "";
        while (i < n.Length && i < 2 && Hangul(n[i])) front += n[i++];
        while (i < n.Length && Digit(n[i])) mid += n[i++];
        // The full pattern is an optional one- or two-syllable region, 2 or 3 digits, one syllable
        // and 4 digits: "12가3456" reads "십이가 삼사오육".
        if (mid.Length is 2 or 3 && i < n.Length && Hangul(n[i]))
        {
            var hangul = n[i]; var rest = n[(i + 1)..];
            // A single leading syllable is rejected, so that input goes to the fallback.
            if (rest.Length == 4 && rest.All(Digit) && front.Length != 1)
                return (front.Length > 0 ? front + " " : "")
                    + Sino(int.Parse(mid)) + hangul + " " + DigitsOneByOne(rest);
        }
        // 그 밖의 번호: 숫자 부분만 한 글자씩(나머지 글자는 원문)
        var last = ""; var digits = "";
        foreach (var c in raw)
        {
            if (Digit(c)) digits += c;
            else
            {
                // Each digit run is read one digit at a time while other characters stay as typed:
                // "A-12" gives "A-일이".
                if (digits.Length > 0) { last += DigitsOneByOne(digits); digits = ""; }
                last += c;
            }
        }
        return last + DigitsOneByOne(digits);
    }

    /// <summary>어린이 나이를 고유어 수로 읽는다(4 → 네, 20 → 스무, 25 → 스물다섯).
    /// 1~29만 고유어로, 그 밖은 한자어로 읽는다.</summary>
    public static string NativeAge(int n)
    {
        // Index 0 is empty so that 10 reads "열" and 20 is handled on its own as "스무".
        var native = new[] { "", "한", "두", "세", "네", "다섯", "여섯", "일곱", "여덟", "아홉" };
        return n switch
        {
            >= 1 and <= 9 => native[n],
            >= 10 and <= 19 => "열" + native[n - 10],
            20 => "스무",
            >= 21 and <= 29 => "스물" + native[n - 20],
            _ => Sino(n),
        };
    }
}
