namespace CuePlayer.Core.Cloud;

/// <summary>로그인한 큐톤(valritia) 계정 — 연결 여부와 방송 음성 잔액.</summary>
public sealed class DrariRiaAccount : Observable
{
    readonly string storePath;

    public DrariRiaAccount(string? storePath)
    {
        this.storePath = storePath ?? Path.Combine(AppPaths.Roaming, "drariria-account.json");
    }

    bool isLinked;
    public bool IsLinked { get => isLinked; private set => Set(ref isLinked, value); }

    int? balance;
    public int? Balance { get => balance; private set => Set(ref balance, value); }

    /// <summary>로그인을 다시 확인한다.</summary>
    public void Refresh() => IsLinked = Announcer.CloudToken != null;
}
