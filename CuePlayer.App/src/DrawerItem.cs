using CuePlayer.Core;

namespace CuePlayer.App;

/// 서랍 목록의 한 행: 행을 만드는 서랍 창과 그 행의 효과음.
internal sealed class DrawerItem
{
    /// <summary>
    /// Owner is fixed for the row's lifetime, and the row host uses it both to build the row and to
    /// register itself with that drawer window.
    /// </summary>
    public DrawerItem(PadDrawerWindow owner, PadSound sound)
    {
        Owner = owner;
        Sound = sound;
    }

    public PadDrawerWindow Owner { get; }

    /// 바뀌어도 변경 알림은 없음.
    public PadSound Sound { get; set; }
}
