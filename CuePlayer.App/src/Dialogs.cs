using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>A small modal window in the app's look: a title line, a message, content and buttons.</summary>
public class SmallDialog : Window
{
    protected readonly StackPanel Body = new() { Margin = new Thickness(20, 16, 20, 16) };

    protected SmallDialog(Window? owner, string title)
    {
        Title = title;
        Owner = owner;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        Background = Palette.Brush("BaseBrush");
        Foreground = Palette.Brush("TextBrush");
        FontFamily = Ui.Font;
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
        Content = Body;
    }

    /// <summary>OK and cancel at the bottom right; OK is the default button.</summary>
    protected void Buttons(string ok, Func<bool> accept)
    {
        var cancel = Ui.Button("취소", () => DialogResult = false);
        cancel.IsCancel = true;
        var okButton = Ui.Button(ok, () => { if (accept()) DialogResult = true; });
        okButton.IsDefault = true;
        var row = Ui.Horizontal(8, cancel, okButton);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 16, 0, 0);
        Body.Children.Add(row);
    }
}

/// <summary>Asks for one line of text.</summary>
public sealed class Prompt : SmallDialog
{
    readonly TextBox box;

    Prompt(Window owner, string title, string message, string? initial) : base(owner, title)
    {
        Body.Children.Add(Ui.Text(message, 13.5, wrap: true));
        box = Ui.Field(initial ?? "", "", 280);
        box.Margin = new Thickness(0, 10, 0, 0);
        Body.Children.Add(box);
        Buttons("확인", () => true);
        Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    /// <summary>The text given, or null when cancelled.</summary>
    public static string? Ask(Window owner, string title, string message, string? initial)
    {
        var p = new Prompt(owner, title, message, initial);
        return p.ShowDialog() == true ? p.box.Text : null;
    }
}

/// <summary>Puts, changes or removes the divider before a track: its name, and whether the show
/// stops before it.</summary>
public sealed class SectionDialog : SmallDialog
{
    readonly TextBox name;
    readonly CheckBox stop;

    SectionDialog(Window owner, ListSection? current, bool allowStop) : base(owner, current == null ? "구분선 넣기" : "구분선 고치기")
    {
        Body.Children.Add(Ui.Text("구분선 이름 (비우면 구분선을 지워요)", 13.5));
        name = Ui.Field(current?.Name ?? "", "예: 2부 시상식", 280);
        name.Margin = new Thickness(0, 8, 0, 0);
        Body.Children.Add(name);
        stop = new CheckBox
        {
            Content = Ui.Text("여기서 멈춤 — 앞 곡이 끝나면 이 구분선 앞에서 멈춰요", 13), IsChecked = current?.Stop ?? false,
            IsEnabled = allowStop, Margin = new Thickness(0, 12, 0, 0), Foreground = Palette.Brush("TextBrush"),
        };
        Body.Children.Add(stop);
        Buttons("확인", () => true);
        Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
    }

    /// <summary>The divider as edited: a blank name removes it. Cancelling gives null.</summary>
    public static ListSection? Ask(Window owner, ListSection? current, bool allowStop)
    {
        var d = new SectionDialog(owner, current, allowStop);
        if (d.ShowDialog() != true) return null;
        return new ListSection(d.name.Text.Trim(), allowStop && d.stop.IsChecked == true);
    }
}

/// <summary>The CuePlayer mark: a small cue lamp, drawn in the foreground colour.</summary>
public sealed class CueMark : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(CueMark),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override Size MeasureOverride(Size available) => new(double.IsNaN(Height) ? 13 : Height, double.IsNaN(Height) ? 13 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        double s = Math.Min(RenderSize.Width, RenderSize.Height);
        if (s <= 0) return;
        var c = new Point(s / 2, s / 2);
        dc.DrawEllipse(null, new Pen(Foreground, s * 0.12), c, s * 0.44, s * 0.44);
        var play = new StreamGeometry();
        using (var g = play.Open())
        {
            g.BeginFigure(new Point(s * 0.40, s * 0.28), true, true);
            g.LineTo(new Point(s * 0.72, s * 0.5), true, false);
            g.LineTo(new Point(s * 0.40, s * 0.72), true, false);
        }
        play.Freeze();
        dc.DrawGeometry(Foreground, null, play);
    }
}

/// <summary>One song of a pack on its detail page: the play/stop toggle, its title and length,
/// and a note line; a hairline follows all but the last.</summary>
public sealed class TrackItem : Border
{
    readonly CuePlayer.Core.Cloud.PackTrack track;

    /// <summary>The toggle was pressed while not playing: the preview address to play.</summary>
    public event Action<string>? Activated;
    /// <summary>The toggle was pressed while playing.</summary>
    public event Action? Stopped;
    public TextBlock Toggle { get; }
    public TextBlock Note { get; }

    public TrackItem(CuePlayer.Core.Cloud.PackTrack track, bool notLast)
    {
        this.track = track;
        Toggle = Ui.Glyph(Glyphs.Play, 13, "AccentBrush");
        Note = Ui.Text("", 12, "SecondaryBrush");
        var title = Ui.Text(track.Title, 13.5);
        var length = Ui.Text(track.Duration is { } d ? TextUtil.Clock(d) : "", 12, "SecondaryBrush");
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        Toggle.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(Toggle, Dock.Left);
        DockPanel.SetDock(length, Dock.Right);
        row.Children.Add(Toggle);
        row.Children.Add(length);
        var text = new StackPanel();
        text.Children.Add(title);
        text.Children.Add(Note);
        row.Children.Add(text);
        Child = row;
        BorderBrush = Palette.Brush("StrokeBrush");
        BorderThickness = new Thickness(0, 0, 0, notLast ? 1 : 0);
        Background = Brushes.Transparent;
        Cursor = track.PreviewUrl != null ? Cursors.Hand : null;
        MouseLeftButtonUp += (_, _) =>
        {
            if (track.PreviewUrl is not { } url) return;
            if (Toggle.Text == Glyphs.Stop) Stopped?.Invoke();
            else Activated?.Invoke(url);
        };
    }
}
