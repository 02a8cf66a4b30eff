using System.Linq;
using System.Windows;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

public static class PadEditPopup
{
    // Rendering-only call builds the page and hands it back — the caller's work window
    // embeds it instead of a floating popup.
    internal static FrameworkElement? RenderedContent;

    /// <summary>
    /// Creates the page before checking renderOnly, so an embedding caller gets the same view that
    /// the side popup would show.
    /// </summary>
    public static void Show(FrameworkElement target, int slotId, bool renderOnly = false)
    {
        var pads = App.Engine.Pads;
        var page = new PadEditView(slotId, pads.Page.Id);
        if (renderOnly) { RenderedContent = page; return; }
        var slot = pads.Slots.FirstOrDefault(s => s.Id == slotId);
        // Falls back to a blank placeholder track titled 칸 편집 when the slot is missing or has no
        // preview track.
        var track = (slot == null ? null : pads.PreviewTrack(slot)) ?? new Track("", "칸 편집", "");
        GainPopup.ShowSide(target, track, "칸 편집", page, null, page.Detach);
    }
}
