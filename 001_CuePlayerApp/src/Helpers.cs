using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>Labels used by more than one screen.</summary>
public static class Strings
{
    public const string OptionMusicDuck = "방송할 때 음악";
    public const string OptionSpeechStyle = "말투";
    public const string OptionSpeed = "빠르기";
}

/// <summary>Icon-font glyphs (Segoe Fluent Icons).</summary>
public static class Glyphs
{
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string Sync = "\uE895";
    public const string Warning = "\uE7BA";
    public const string CheckMark = "\uE73E";
}

public static class TextUtil
{
    /// <summary>Seconds as m:ss (h:mm:ss from an hour up).</summary>
    public static string Clock(double seconds) => CueSheet.LongTime(Math.Max(seconds, 0));
}

/// <summary>Typing settles before anything runs: the last text under a key is handed on once
/// the keys have been still for a moment; an earlier run still going is cancelled.</summary>
public static class FieldHold
{
    const int SettleMs = 350;
    static readonly Dictionary<string, (DispatcherTimer Timer, CancellationTokenSource? Running)> held = new();

    public static void Settle(string key, string text, Func<CancellationToken, Task> run)
    {
        if (held.TryGetValue(key, out var h)) { h.Timer.Stop(); h.Running?.Cancel(); }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SettleMs) };
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            var cts = new CancellationTokenSource();
            held[key] = (timer, cts);
            try { await run(cts.Token); } catch (OperationCanceledException) { }
        };
        held[key] = (timer, null);
        timer.Start();
    }
}

/// <summary>Runs an action once, after the layout that is pending now.</summary>
public static class RunOnce
{
    public static void Defer(Action action) =>
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, action);
}

/// <summary>Starts renaming an item in a list the user just added to: the item's name turns
/// into a text box, focused and selected.</summary>
public static class LocalNames
{
    public static void Begin(UIElement host, int index)
    {
        var boxes = new List<TextBox>();
        void Walk(DependencyObject d)
        {
            if (d is TextBox t) boxes.Add(t);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++) Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(host);
        if (index < 0 || index >= boxes.Count) return;
        boxes[index].Focus();
        boxes[index].SelectAll();
    }
}

/// <summary>The pill that follows the pointer while something is dragged.</summary>
public static class DragGhost
{
    static Popup? popup;

    public static void Show(string text)
    {
        Hide();
        var label = TextSize.Fs(new TextBlock { Text = text, Foreground = Brushes.White }, 12.5);
        popup = new Popup
        {
            AllowsTransparency = true, IsHitTestVisible = false, Placement = PlacementMode.Mouse,
            HorizontalOffset = 14, VerticalOffset = 10,
            Child = new Border { Child = label, Background = Palette.Brush("AccentBrush"), CornerRadius = new(10), Padding = new(10, 3, 10, 3) },
        };
        popup.IsOpen = true;
    }

    /// <summary>Moves the pill to where the pointer is now.</summary>
    public static void Follow()
    {
        if (popup == null) return;
        popup.HorizontalOffset += 0.01;
        popup.HorizontalOffset -= 0.01;
    }

    public static void Hide()
    {
        if (popup != null) popup.IsOpen = false;
        popup = null;
    }
}

/// <summary>The line that shows where a dragged item will land: before or after the target.</summary>
public static class DropBar
{
    static Popup? popup;

    public static void Show(FrameworkElement target, bool after, bool vertical)
    {
        Hide();
        var bar = new Border
        {
            Background = Palette.Brush("AccentBrush"), CornerRadius = new(1.5),
            Width = vertical ? target.ActualWidth : 3, Height = vertical ? 3 : target.ActualHeight,
        };
        popup = new Popup
        {
            AllowsTransparency = true, IsHitTestVisible = false, PlacementTarget = target, Child = bar,
            Placement = vertical ? (after ? PlacementMode.Bottom : PlacementMode.Top) : (after ? PlacementMode.Right : PlacementMode.Left),
        };
        popup.IsOpen = true;
    }

    public static void Hide()
    {
        if (popup != null) popup.IsOpen = false;
        popup = null;
    }
}

/// <summary>What a playlist chip in the tab line or side list stands for.</summary>
public sealed record ListChip(Playlist? Node)
{
    /// <summary>The playlist behind a chip, by the id kept in its Tag.</summary>
    public static ListChip Of(Border chip) =>
        new(chip.Tag is string id ? App.Engine.Library.Playlist(id) : null);
}
