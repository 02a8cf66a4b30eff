namespace CuePlayer.Core;

/// <summary>안내가 들어올 때 음악을 어떻게 할지의 이름.</summary>
public static class ModeNames
{
    /// <summary>
    /// These strings are saved in settings and ParseDuck matches them exactly. Renaming one makes
    /// an existing setting fall back to Lower.
    /// </summary>
    public static string Raw(this MusicDuck m) => m switch
    {
        MusicDuck.Pause => "멈추기",
        MusicDuck.Keep => "그대로",
        _ => "줄이기",
    };

    /// <summary>단추 글자.</summary>
    public static string Label(this MusicDuck m) => m switch
    {
        MusicDuck.Pause => "일시정지",
        MusicDuck.Keep => "그대로",
        _ => "작게",
    };

    /// <summary>저장된 글자에서 — 못 알아보면 줄이기.</summary>
    public static MusicDuck ParseDuck(string raw) =>
        Enum.GetValues<MusicDuck>().FirstOrDefault(m => m.Raw() == raw, MusicDuck.Lower);

    /// <summary>
    /// ParsePad checks for this exact Stop string, so any other text, including the Pause string,
    /// reads as Pause.
    /// </summary>
    public static string Raw(this PadMusic m) =>
        m == PadMusic.Stop ? "멈추기 (안 이어감)" : "멈췄다 이어서";

    /// <summary>단추에 그대로 놓는 짧은 글자. '멈추기 (안 이어감)'은 설정에 저장하는 긴 글자다.</summary>
    public static string Label(this PadMusic m) => m == PadMusic.Stop ? "정지" : "일시정지";

    /// <summary>저장된 글자에서 — 못 알아보면 일시정지.</summary>
    public static PadMusic ParsePad(string raw) =>
        raw == "멈추기 (안 이어감)" ? PadMusic.Stop : PadMusic.Pause;
}
