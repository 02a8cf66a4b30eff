namespace CuePlayer.Core;

/// <summary>재생 위치를 전한다. 아주 작은 변화는 알리지 않는다.</summary>
public sealed class PlaybackClock : Observable
{
    public double Position
    {
        get => position;
        // Changes under 0.005 seconds do not raise an event. For example, going from 1.000 to
        // 1.004 stays silent.
        set { if (Math.Abs(position - value) < 0.005) return; position = value; Raise(); } // 0.005 미만의 변화는 무시한다
    }
    double position;
}
