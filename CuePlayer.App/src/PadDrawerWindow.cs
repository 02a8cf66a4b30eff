using CuePlayer.Core;

namespace CuePlayer.App;

/// <summary>
/// 효과음 서랍: the sound library for the pads — the bundled sounds and the free sound effects
/// (<see cref="SfxLibrary"/>) by category. A row plays a preview and puts its sound into the pad
/// chosen with "서랍에서 고르기" (<see cref="EffectPads.DrawerTarget"/>), else into the first empty
/// pad. Sounds that need a login say so; the others download when used.
/// </summary>
public sealed class PadDrawerWindow : ToolWindow
{
    static PadDrawerWindow? open;
    readonly CueEngine engine = App.Engine;
    EffectPads Pads => engine.Pads;
    readonly ListBox list;
    readonly StackPanel categories = new() { Orientation = Orientation.Horizontal };
    readonly TextBlock banner = Ui.Text("", 12.5, "OrangeBrush", wrap: true);
    string? category;

    /// <summary>The rows on screen, told when their sound's state changes.</summary>
    internal readonly List<DrawerRowHost> hosts = new();
    /// <summary>The pad the next chosen sound goes into (as set when the drawer opened).</summary>
    internal int? target;

    PadDrawerWindow(string? category) : base("효과음 서랍", 470, 560)
    {
        this.category = category;
        // The target is taken once here. It is read again only when Library or DrawerTarget
        // changes, or when Open is called again.
        target = Pads.DrawerTarget;
        list = new ListBox
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(DrawerRowHost)) },
        };
        // Only the rows in view are built, so a long library stays quick to show.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        var refresh = Ui.Button("목록 새로 받기", () => Pads.Sfx.Refresh(true));
        var getAll = Ui.Button("모두 받기", () => _ = Pads.Sfx.DownloadAll());
        var top = new StackPanel { Margin = new Thickness(14, 10, 14, 6) };
        top.Children.Add(new ScrollViewer { Content = categories, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        banner.Margin = new Thickness(0, 6, 0, 0);
        top.Children.Add(banner);
        var buttons = Ui.Horizontal(8, refresh, getAll);
        buttons.Margin = new Thickness(14, 6, 14, 12);
        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(buttons, Dock.Bottom);
        dock.Children.Add(top); dock.Children.Add(buttons); dock.Children.Add(list);
        Content = dock;

        void Changed(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // "" is the name sent when every property changed, so it refills the list just as a
            // Library change does. Any other change rebuilds the rows already shown, looping over
            // a copy of hosts.
            if (e.PropertyName is nameof(EffectPads.Library) or nameof(EffectPads.DrawerTarget) or "") { target = Pads.DrawerTarget; Fill(); }
            else foreach (var h in hosts.ToList()) h.Build();
        }
        // Changes from the sound library are passed to this window's dispatcher before any row is
        // touched.
        void SfxChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e) => Dispatcher.BeginInvoke(() =>
        {
            if (e.PropertyName == nameof(SfxLibrary.Entries)) Fill();
            else foreach (var h in hosts.ToList()) h.Build();
        });
        Pads.PropertyChanged += Changed;
        Pads.Sfx.PropertyChanged += SfxChanged;
        Closed += (_, _) =>
        {
            Pads.PropertyChanged -= Changed;
            Pads.Sfx.PropertyChanged -= SfxChanged;
            // Closing drops the chosen pad, so the next drawer puts sounds into the first empty
            // pad unless a pad is chosen again.
            Pads.DrawerTarget = null;
            engine.Previewer.Stop();
            if (open == this) open = null;
        };
        Fill();
        _ = Pads.Sfx.Refresh();
    }

    void Fill()
    {
        var all = Pads.Library;
        categories.Children.Clear();
        // The null entry comes first and stands for every category. It is shown as "전부".
        foreach (var c in new string?[] { null }.Concat(all.Select(s => s.Category).Distinct()))
        {
            var chosen = c == category;
            var chip = Ui.Button(c ?? "전부", () => { category = c; Fill(); });
            chip.Margin = new Thickness(0, 0, 6, 0);
            if (chosen) chip.Background = Palette.Brush("AccentSoftBrush");
            categories.Children.Add(chip);
        }
        // The login banner wins when downloads are off and some sounds are remote. After it come
        // the library's error, then the no-list message.
        banner.Text = !Pads.Sfx.CanDownload && all.Any(s => s.Remote != null) ? SfxLibrary.LoginBanner
            : Pads.Sfx.Error ?? (Pads.Sfx.HasList ? "" : SfxLibrary.NoListMessage);
        banner.Visibility = banner.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        list.ItemsSource = all.Where(s => category == null || s.Category == category).Select(s => new DrawerItem(this, s)).ToList();
    }

    /// <summary>One sound's row: its category mark, name and length, preview, and the put button.</summary>
    internal UIElement Row(PadSound sound, int? target)
    {
        var style = CategoryStyle.Of(sound.Category);
        var mark = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(7), Margin = new Thickness(0, 0, 10, 0),
            Background = new SolidColorBrush(style.Color),
            Child = new TextBlock { Text = style.Glyph, Style = Ui.Style("Glyph"), FontSize = 13, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
        };
        // A row counts as previewing only while the previewer plays this sound's own file, matched
        // through its "file:" kind.
        var previewing = engine.Previewer.IsPlaying && Equals(engine.Previewer.Kind, "file:" + sound.Path);
        var blocked = Pads.IsBlocked(sound);
        var downloading = Pads.IsDownloading(sound);
        var listen = Ui.Button(previewing ? "멈춤" : "듣기", () =>
        {
            if (previewing) engine.Previewer.Stop();
            else if (Pads.IsReady(sound)) engine.Previewer.PlayFile(sound.Path, sound.Name);
            else _ = Pads.EnsureReady(sound).ContinueWith(t => { if (t.Result) Dispatcher.BeginInvoke(() => engine.Previewer.PlayFile(sound.Path, sound.Name)); });
        }, !blocked && !downloading);
        var put = Ui.Button(target is { } t ? $"{Pads.PositionOf(t)}번 칸에 넣기" : "빈 칸에 넣기", () => Put(sound, target), !blocked && !Pads.IsLocked());
        if (blocked) put.ToolTip = listen.ToolTip = SfxLibrary.LoginToUse;
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Ui.Text(sound.Name, 13.5));
        name.Children.Add(Ui.Text(downloading ? "받는 중…" : blocked ? SfxLibrary.LoginToUse
            : sound.Duration is { } d ? TextUtil.Clock(d) + (sound.Loop ? " · 반복" : "") : sound.Category, 11.5, "SecondaryBrush"));
        var row = new DockPanel { Margin = new Thickness(6, 4, 6, 4) };
        var buttons = Ui.Horizontal(6, listen, put);
        DockPanel.SetDock(mark, Dock.Left); DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(mark); row.Children.Add(buttons); row.Children.Add(name);
        return row;
    }

    /// <summary>Into the chosen pad, else the first empty one of this bank.</summary>
    void Put(PadSound sound, int? target)
    {
        // Without a chosen pad, the first empty slot is used. With neither, the message below
        // explains how to choose one.
        var id = target ?? Pads.Slots.FirstOrDefault(s => s.IsEmpty)?.Id;
        if (id is not { } slot)
        {
            MessageBox.Show(this, "빈 칸이 없어요 · 칸 메뉴의 '서랍에서 고르기'로 바꿀 칸을 골라 주세요", "효과음 서랍");
            return;
        }
        Pads.Assign(slot, sound);
        // The chosen pad is used once, then cleared.
        Pads.DrawerTarget = null;
    }

    public static void Open()
    {
        // An open drawer is refreshed with the current target and brought forward, so a second
        // drawer is never opened.
        if (open != null) { open.target = App.Engine.Pads.DrawerTarget; open.Fill(); open.Activate(); return; }
        open = new PadDrawerWindow(null);
        open.Show();
    }

    public static void Toggle()
    {
        if (open != null) open.Close(); else Open();
    }

    /// <summary>A drawer built to be drawn, on one category or all.</summary>
    public static PadDrawerWindow ForPreview(string? category) => new(category);
}
