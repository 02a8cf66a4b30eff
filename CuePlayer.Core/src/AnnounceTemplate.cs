/*
 * Builds spoken Korean announcement sentences from a fixed catalog of templates, each pairing
 * input-field descriptions with a Build function over a key-to-text dictionary. Build functions
 * read inputs through Val and Num and take particles and number readings from KoreanText. A
 * missing required value makes Build return null. An empty place falls back to 본부석.
 */
namespace CuePlayer.Core;

/// <summary>
/// 현장 안내 템플릿: 입력 필드 → 안내 문장. 필수 입력이 비면 <see cref="Build"/>는 null을 돌려준다.
/// </summary>
public sealed record AnnounceTemplate(
    string Id, string Name,
    IReadOnlyList<AnnounceTemplate.Field> Fields,
    Func<IReadOnlyDictionary<string, string>, string?> Build)
{
    /// <summary>마지막으로 쓴 장소를 담는 키.</summary>
    public const string LastPlaceKey = "templatePlace";

    /// <summary>템플릿 id → 화면 심벌 이름(SF Symbol). 모르는 id는 기본 아이콘.</summary>
    public static string Icon(string id) => id switch
    {
        "car" => "car.fill",
        "child" => "figure.and.child.holdinghands",
        "lost" => "bag.fill",
        "call" => "person.wave.2.fill",
        "start" => "bell.fill",
        "break" => "cup.and.saucer.fill",
        _ => "text.bubble",
    };

    /// <summary>장소 입력칸 — 비우면 본부석으로 안내한다.</summary>
    static readonly Field Place = new("place", "장소", "본부석");

    /// <summary>
    /// Yields the trimmed value, or null when the key is absent or the value is blank; "  김민수 "
    /// gives "김민수", "   " gives null.
    /// </summary>
    static string? Val(IReadOnlyDictionary<string, string> v, string key) =>
        v.TryGetValue(key, out var x) && x.Trim() is { Length: > 0 } t ? t : null;

    /// <summary>
    /// Parses the trimmed value as an int and yields null when Val is null or the text is not a
    /// number, so "5" gives 5 and "다섯" gives null. Negative numbers parse, which is why callers
    /// that need a count also test &gt; 0.
    /// </summary>
    static int? Num(IReadOnlyDictionary<string, string> v, string key) =>
        int.TryParse(Val(v, key), out var n) ? n : null;

    /// <summary>
    /// The start and child templates always return a sentence because every input has a default.
    /// Car, lost, call and break return null when their required value is missing, or, for break,
    /// when minutes is not above zero.
    /// </summary>
    public static readonly IReadOnlyList<AnnounceTemplate> All = new[]
    {
        new AnnounceTemplate("car", "차량 이동",
            new[] { new Field("plate", "차량번호", "12가 3456 또는 끝 4자리", Required: true) },
            v => Val(v, "plate") is { } p && KoreanText.PlateSpoken(p) is var t
                ? $"차량번호 {t}, {t} 차량 차주분께서는 지금 바로 차량을 이동해 주시기 바랍니다."
                : null),
        new AnnounceTemplate("child", "미아 보호",
            new[] { new Field("age", "나이", "5", Numeric: true),
                    new Field("clothes", "옷차림", "노란 티셔츠"),
                    Place },
            v =>
            {
                // The fallback matches the placeholder of the shared Place field.
                var place = Val(v, "place") ?? "본부석";
                var desc = "";
                // Clothes come first, then age. For clothes "노란 티셔츠" and age "5" the text becomes
                // "노란 티셔츠를 입은 다섯 살 ", with 를 chosen because 츠 has no final consonant.
                if (Val(v, "clothes") is { } cl) desc += $"{KoreanText.Josa(cl, "을", "를")} 입은 ";
                // An age of zero, a negative age or a non-numeric age is left out of the sentence
                // rather than read aloud.
                if (Num(v, "age") is > 0 and var age) desc += $"{KoreanText.NativeAge(age)} 살 ";
                // With both fields empty, desc stays "" and the sentence starts at "어린이를". With
                // the default place, Toward gives "본부석으로" because 석 ends in a consonant other than
                // ㄹ.
                return $"{desc}어린이를 {place}에서 보호하고 있습니다. "
                    + $"보호자께서는 {KoreanText.Toward(place)} 와 주시기 바랍니다.";
            }),
        new AnnounceTemplate("lost", "분실물",
            new[] { new Field("item", "물건", "검은색 지갑", Required: true), Place },
            v => Val(v, "item") is { } item
                ? (Val(v, "place") ?? "본부석") is var place
                    ? $"{KoreanText.Josa(item, "을", "를")} {place}에서 보관하고 있습니다. "
                      + $"잃어버리신 분은 {KoreanText.Toward(place)} 와 주시기 바랍니다."
                    : null
                : null),
        new AnnounceTemplate("call", "사람 호출",
            new[] { new Field("name", "이름", "김민수", Required: true), Place },
            v => Val(v, "name") is { } name
                ? (Val(v, "place") ?? "본부석") is var place
                    ? $"{name} 님, {name} 님. {KoreanText.Toward(place)} 와 주시기 바랍니다."
                    : null
                : null),
        new AnnounceTemplate("start", "시작 안내",
            new[] { new Field("minutes", "몇 분 뒤", "비우면 '잠시 후'", Numeric: true),
                    new Field("what", "무엇이", "2부 시상식") },
            v => $"{(Num(v, "minutes") is { } m ? $"{m}분 뒤" : "잠시 후")}"
                 + $" {KoreanText.Josa(Val(v, "what") ?? "행사", "이", "가")} 시작됩니다. "
                 + "참석자 여러분께서는 자리에 앉아 주시기 바랍니다."),
        new AnnounceTemplate("break", "쉬는 시간",
            new[] { new Field("minutes", "몇 분", "10", Numeric: true, Required: true),
                    new Field("back", "돌아올 시각", "2시 30분 (비워도 돼요)") },
            v => Num(v, "minutes") is > 0 and var n
                ? (Val(v, "back") is { } b ? $"{b}까지" : "시간에 맞춰") is var returnTo
                  ? $"지금부터 {n}분간 쉬는 시간입니다. {returnTo} 자리로 돌아와 주시기 바랍니다."
                  : null
                : null),
    };

    /// <summary>
    /// Key is the dictionary key that Build reads. Build enforces required values itself, so the
    /// Numeric and Required flags only describe the input.
    /// </summary>
    public sealed record Field(string Key, string Label, string Placeholder,
        bool Numeric = false, bool Required = false);
}
