namespace CuePlayer.Core;

/// <summary>
/// 원격 제어가 앱 쪽 상태와 동작에 닿는 통로. 앱이 채워 넣고, 채우지 않은 항목은 아무 일도 하지 않는다.
/// </summary>
public sealed class RemoteHost
{
    /// <summary>원격 제어가 잠겨 있는가</summary>
    public Func<bool> Locked { get; init; } = () => false;
    /// <summary>선택된 트랙이 있는가</summary>
    public Func<bool> HasSelection { get; init; } = () => false;
    /// <summary>선택된 트랙을 재생</summary>
    public Action PlaySelected { get; init; } = () => { };
    /// <summary>GO 버튼을 누름</summary>
    public Action GoPress { get; init; } = () => { };
    /// <summary>GO 버튼을 길게 누름</summary>
    public Action GoHold { get; init; } = () => { };
    /// <summary>지금 보이는 재생목록 이름</summary>
    public Func<string?> ShownPlaylist { get; init; } = () => null;
    /// <summary>앱 버전</summary>
    public Func<string> AppVersion { get; init; } = () => "dev";
    /// <summary>현재 테마</summary>
    public Func<string> Theme { get; init; } = () => "dark";
}
