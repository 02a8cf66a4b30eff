using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CuePlayer.App.Controls;

/// <summary>
/// The small level bars beside the title: still while nothing plays, moving while music plays.
/// <see cref="Live"/>, on unless a caller turns it off, lets them move (the header turns it off
/// where the card is too small to show it).
/// </summary>
public sealed class EqBars : FrameworkElement
{
    const int Bars = 4;
    readonly DispatcherTimer timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(90) };
    readonly double[] heights = { 0.3, 0.6, 0.45, 0.25 };
    bool playing, live = true;

    public EqBars()
    {
        timer.Tick += (_, _) =>
        {
            for (int i = 0; i < Bars; i++) heights[i] = 0.2 + 0.8 * Random.Shared.NextDouble();
            InvalidateVisual();
        };
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>Music is playing.</summary>
    public bool Playing { get => playing; set { playing = value; Sync(); } }

    /// <summary>The bars may move; otherwise they stand still at their last height.</summary>
    public bool Live { get => live; set { live = value; Sync(); } }

    void Sync()
    {
        if (playing && live) timer.Start(); else timer.Stop();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = RenderSize.Width, h = RenderSize.Height, gap = 2, bar = (w - gap * (Bars - 1)) / Bars;
        if (bar <= 0) return;
        var brush = Palette.Brush(playing ? "AccentBrush" : "TertiaryBrush");
        for (int i = 0; i < Bars; i++)
        {
            double bh = Math.Max(2, h * (playing ? heights[i] : 0.15));
            dc.DrawRoundedRectangle(brush, null, new Rect(i * (bar + gap), h - bh, bar, bh), 1, 1);
        }
    }
}
