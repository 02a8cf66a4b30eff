/*
 * Draws a small peak waveform for one track path beside a list row. It redraws when the path
 * changes and whenever the engine's analyzer raises Updated, and it never takes mouse input.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CuePlayer.App.Controls;

/// <summary>목록 한 줄에 곁붙이는 미니파형(그리기만).</summary>
public sealed class MiniWave : FrameworkElement
{
    private string path;
    private readonly Core.CueEngine engine = App.Engine;

    public MiniWave()
    {
        engine.Analyzer.Updated += OnAnalyzerUpdated;
        // 비가림(클릭 통과)
        IsHitTestVisible = false;
    }

    /// <summary>곡 경로. null=숨김.</summary>
    public string Path
    {
        get => path;
        set
        {
            if (path == value)
            {
                return;
            }
            path = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn when no path is set or the analyzer has no peaks for it, so an
        // unanalysed track leaves the row blank.
        if (path == null || engine.Analyzer.Result(path)?.Peaks is not { Length: > 0 } peaks)
        {
            return;
        }
        double W = RenderSize.Width, H = RenderSize.Height;
        var c = Palette.ColorOf("SecondaryBrush");
        var brush = new SolidColorBrush(Color.FromArgb(0x66, c.R, c.G, c.B));
        // Each bar is spaced W / peaks.Length apart and filled to 60% of that slot. For example,
        // 100 peaks across 200 px gives a 2 px step and 1.2 px bars.
        double n = W / peaks.Length;
        double w = Math.Max(0.6, n * 0.6);
        for (int i = 0; i < peaks.Length; i++)
        {
            // Peaks are read as 0–255 and scaled to the control height, with a 1.5 px floor. At
            // H=20, a peak of 128 gives about 10 px, centred vertically.
            double bh = Math.Max(1.5, peaks[i] / 255.0 * H);
            dc.DrawRectangle(brush, null, new Rect(i * n, (H - bh) / 2, w, bh));
        }
    }

    /// <summary>
    /// Any analyzer update repaints this control, whatever path it names. BeginInvoke queues the
    /// repaint on this control's dispatcher.
    /// </summary>
    private void OnAnalyzerUpdated(string p) => Dispatcher.BeginInvoke(InvalidateVisual);
}
