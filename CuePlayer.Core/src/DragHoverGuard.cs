namespace CuePlayer.Core;

/// A drag can end somewhere no file-drop event is raised — over an empty part of
/// the window, or off it. Adornment state therefore belongs to hover events and
/// is timed out, instead of trusting the drag-end event alone.
public sealed class DragHoverGuard
{
    public event Action? Cleared;
    DateTime lastSeen;

    public TimeSpan Timeout { get; init; } = TimeSpan.FromMilliseconds(500);
    public bool Active { get; private set; }

    /// <summary>
    /// Each hover event pushes the timeout back.
    /// </summary>
    public void Seen()
    {
        lastSeen = now();
        Active = true;
    }

    public void Clear()
    {
        // Cleared fires only once for each stretch of being active.
        if (!Active) return;
        Active = false;
        Cleared?.Invoke();
    }

    /// To be called by the host's tick.
    public void Check()
    {
        // With the default 500 ms, adornments go away half a second after the last hover event.
        if (Active && now() - lastSeen >= Timeout) Clear();
    }

    readonly Func<DateTime> now = () => DateTime.Now;
}
