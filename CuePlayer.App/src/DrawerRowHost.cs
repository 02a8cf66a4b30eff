using System.Windows;
using System.Windows.Controls;

namespace CuePlayer.App;

/// 서랍 목록의 DataTemplate이 쓰는 틀. 캐시한 행을 DataTemplate로 넘으면 두 번째에 비워지므로 행을 코드로 만들고, 화면에 있는 틀을 모아 두고 알려야 해서 틀까지 코드로 만든다. 서랍 창 맡이지만 몸통은 창과 무관함.
internal sealed class DrawerRowHost : Decorator
{
    private PadDrawerWindow? owner;

    public DrawerRowHost()
    {
        DataContextChanged += (_, _) => Build();
        Loaded += (_, _) =>
        {
            // Owner is still null if Loaded fires before a DrawerItem arrives, so registration
            // waits for Build.
            if (owner is not null) owner.hosts.Add(this);
        };
        Unloaded += (_, _) => owner?.hosts.Remove(this);
    }

    internal void Build()
    {
        if (DataContext is not DrawerItem item)
        {
            Child = null;
            return;
        }
        // When a host is reused for another window's item, it leaves the old window's list and
        // joins the new one, but only if it is already loaded. Otherwise the Loaded handler adds
        // it, and adding it here too would register it twice.
        if (!ReferenceEquals(owner, item.Owner))
        {
            owner?.hosts.Remove(this);
            owner = item.Owner;
            if (IsLoaded) owner.hosts.Add(this);
        }
        // The row is rebuilt on every DataContext change, using the owner's current target.
        Child = item.Owner.Row(item.Sound, item.Owner.target);
    }
}
