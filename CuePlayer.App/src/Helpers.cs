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
    public const string Warning = "\uE7BA";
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

/// <summary>Starts renaming an item in a list the user just added to: the index-th name box
/// (a text box tagged "name") under the host is focused and its text selected.</summary>
public static class LocalNames
{
    public static void Begin(UIElement host, int index)
    {
        var boxes = new List<TextBox>();
        void Walk(DependencyObject d)
        {
            if (d is TextBox { Tag: "name" } t) boxes.Add(t);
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

/// <summary>Where a file or song drag lands among the playlist pills and the new-list plus.</summary>
public static class PlaylistDrop
{
    public static bool AcceptsFiles(bool hasFiles, bool locked) => hasFiles && !locked;

    /// <summary>The plus button's area, cut to the part the strip's viewport shows.</summary>
    public static Rect PlusArea(Rect plus, Rect? viewport = null)
    {
        if (plus.IsEmpty || viewport is not { } v) return plus;
        return Rect.Intersect(plus, v);
    }

    /// <summary>The playlist under the point, <see cref="UiState.NewListKey"/> over a plus, or
    /// null; the list being shown is never a target of its own drag.</summary>
    public static string? Target(Point at, List<(string Id, Rect Bounds)> hits, Rect viewport, Rect[] plus,
        string? current, double slop, double plusSlop)
    {
        foreach (var p in plus)
            if (!p.IsEmpty && Grown(p, plusSlop).Contains(at)) return UiState.NewListKey;
        if (!viewport.IsEmpty && !Grown(viewport, slop).Contains(at)) return null;
        foreach (var (id, bounds) in hits)
            if (!bounds.IsEmpty && Grown(bounds, slop).Contains(at)) return id == current ? null : id;
        return null;
    }

    static Rect Grown(Rect r, double by) { r.Inflate(by, by); return r; }
}

/// <summary>The cover picture a song file carries in its tags.</summary>
public static class Artwork
{
    public static async Task<(ImageSource? Image, bool Found)> LoadAsync(CuePlayer.Core.Track track)
    {
        var data = await Task.Run(() => ConvertEngine.ReadTags(track.Path).Artwork);
        if (data is not { Length: > 0 }) return (null, false);
        try { return (Decode(data), true); }
        catch (NotSupportedException) { return (null, false); }
    }

    /// <summary>A picture file's bytes as a frozen image; NotSupportedException when they are
    /// not a picture.</summary>
    public static System.Windows.Media.Imaging.BitmapImage Decode(byte[] data)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(data);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
