namespace CuePlayer.Core;

/// <summary>재생 방식의 이름.</summary>
public static class PlayModeNames
{
    /// <summary>
    /// These strings are what settings store, and Parse matches them exactly, so changing one makes
    /// a saved mode read back as Continuous.
    /// </summary>
    public static string Raw(this PlayMode m) => m switch
    {
        PlayMode.StopAfterEach => "한 곡씩 (끝나면 대기)",
        PlayMode.RepeatOne => "한 곡 반복",
        PlayMode.RepeatAll => "목록 반복",
        _ => "다음 곡 재생",
    };

    /// <summary>단추 글자. "(끝나면 대기)"는 설정에 남겨 두는 긴 이름이라 단추로는 흘러넘친다.</summary>
    public static string Short(this PlayMode m) => m.Raw().Split(" (")[0];

    /// <summary>저장된 글자에서 — 못 알아보면 이어서 재생.</summary>
    public static PlayMode Parse(string raw) =>
        Enum.GetValues<PlayMode>().FirstOrDefault(m => m.Raw() == raw, PlayMode.Continuous);
}
