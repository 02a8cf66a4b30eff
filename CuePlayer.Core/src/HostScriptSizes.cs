namespace CuePlayer.Core;

/// <summary>호스트 스크립트의 글씨 크기 — 세 가지.</summary>
public static class HostScriptSizes
{
    /// <summary>고르는 창에 쓰는 것 — 작게 → 보통 → 크게 순서.</summary>
    public static readonly HostScriptSize[] All = [HostScriptSize.Small, HostScriptSize.Normal, HostScriptSize.Large];

    /// <summary>꺼내 놓는 자리에 적는 것.</summary>
    public static string Raw(this HostScriptSize s) => s switch
    {
        HostScriptSize.Small => "small",
        HostScriptSize.Large => "large",
        _ => "normal",
    };

    /// <summary><see cref="Raw"/> 의 역 — 알 수 없는 글씨를 읽으면 “보통”.</summary>
    public static HostScriptSize Parse(string raw) => raw switch
    {
        "small" => HostScriptSize.Small,
        "large" => HostScriptSize.Large,
        _ => HostScriptSize.Normal,
    };

    /// <summary>고르는 창·알림에 부르는 것.</summary>
    public static string Label(this HostScriptSize s) => s switch
    {
        HostScriptSize.Small => "작게",
        HostScriptSize.Large => "크게",
        _ => "보통",
    };

    /// <summary>글씨 높이 = 너비의 이 비율 — “보통”은 7.5%.</summary>
    public static double Scale(this HostScriptSize s) => s switch
    {
        HostScriptSize.Small => 0.055,
        HostScriptSize.Large => 0.10,
        _ => 0.075,
    };
}
