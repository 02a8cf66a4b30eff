/*
 * Builds the settings window: a left column with a search box, an account row and a filtered topic
 * list, and a right column whose scroll viewer gets a freshly built page for the topic id held in
 * current. Select sets that id and rebuilds both sides, while BuildTopics can move it when a
 * search hides the selected topic. Changes raised by the account, output routing, player, UI
 * state, announcer and presenter clock redraw the open page. Every subscription made in the
 * constructor and WatchOutside is removed on Closed, and Detach runs the page's cleanup actions
 * before each rebuild and at close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CuePlayer.Core;
using CuePlayer.Core.Audio;
using CuePlayer.Core.Cloud;

namespace CuePlayer.App;

/// <summary>Settings as its own window. The left list filters by the typed search text.</summary>
public sealed partial class SettingsWindow : Window
{
    readonly CueEngine engine;
    readonly UiState ui;
    readonly TextBox search;
    readonly StackPanel topicList = new();
    /// <summary>
    /// One Border kept for the window's life; BuildAccountRow swaps its child and background
    /// instead of replacing it, so the click handler attached in the constructor stays valid.
    /// </summary>
    readonly Border accountRow = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 7, 8, 7), Margin = new Thickness(0, 10, 0, 10), Cursor = Cursors.Hand };
    readonly ScrollViewer content = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(22, 10, 22, 18) };
    /// <summary>
    /// Topic id of the page on screen; Show sends any id it doesn't know to the About page.
    /// </summary>
    string current = "playback";
    /// <summary>
    /// Pack open on the store page; Select clears it and DevPack sets it.
    /// </summary>
    CuePlayer.Core.Cloud.Pack? openPack;
    /// <summary>
    /// Cleanup actions for the current page, run and emptied at the start of every Show and when
    /// the window closes.
    /// </summary>
    readonly List<Action> detach = new();
    const int SetPage = 8;
    string? sheetList;
    string sheetDay = PlayLog.Today;
    readonly OutputTest outputTest = new();
    string? testMessage;
    string packQuery = "";
    string? packScene;
    bool onlyOwned;
    int packLimit = 30;
    bool showToken;

    public SettingsWindow(string? topic)
    {
        engine = App.Engine;
        ui = App.Ui;
        Title = "CuePlayer 설정";
        Width = 760;
        Height = 560;
        MinWidth = 640;
        MinHeight = 420;
        Background = Palette.Brush("BaseBrush");
        Foreground = Palette.Brush("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        Icon = Application.Current.MainWindow?.Icon;
        UseLayoutRounding = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { Margin = new Thickness(14, 14, 10, 14) };
        // Every keystroke in search rebuilds the topic list through BuildTopics.
        search = Ui.Field("", "검색", 0);
        search.TextChanged += (_, _) => BuildTopics();
        left.Children.Add(search);
        left.Children.Add(accountRow);
        left.Children.Add(topicList);
        // The account topic is reached through this row rather than the list, because BuildTopics
        // leaves it out unless a search matches it.
        accountRow.MouseLeftButtonUp += (_, _) => Select("account");
        grid.Children.Add(left);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        Content = grid;

        // The title bar is themed on SourceInitialized, since that is when the native window
        // handle exists.
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);
        engine.Account.PropertyChanged += OnAccountChanged;
        engine.Output.PropertyChanged += OnOutputChanged;
        // Unsubscribing on close stops the long-lived engine objects from calling back into a
        // closed window and keeping it alive.
        Closed += (_, _) => { outputTest.Dispose(); engine.Account.PropertyChanged -= OnAccountChanged; engine.Output.PropertyChanged -= OnOutputChanged; Detach(); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        // External watchers are hooked before the first page is built, so a change during
        // construction still redraws it.
        WatchOutside();
        // A caller-supplied topic replaces the default "playback" before the list and page are
        // built.
        if (topic != null) current = topic;
        BuildAccountRow();
        BuildTopics();
        Show(current);
        engine.Account.Refresh();
        // The catalog is loaded through the window's own search, still empty, so a search left by
        // an earlier window doesn't filter this one's list.
        engine.Account.LoadCatalog(packQuery, onlyOwned);
    }

    // Pages read their values once when shown, so changes made elsewhere (mode, shuffle, always on top…) redraw the open page.
    void WatchOutside()
    {
        // Removal actions for each handler hooked below, all run on Closed.
        var unhook = new List<Action>();
        // Only these three pages are redrawn; both the topic list and the page are rebuilt so
        // highlights and values match.
        void Redo() { if (current is "playback" or "display" or "announce") { BuildTopics(); Show(current); } }
        void Watch(System.ComponentModel.INotifyPropertyChanged source, string topic, string[] names)
        {
            // The handler acts only while its own topic is open and only for the listed names. For
            // example, Shuffle changing while "playback" is open redraws it, but the same change
            // while "output" is open does nothing.
            System.ComponentModel.PropertyChangedEventHandler handler = (_, e) => { if (current == topic && names.Contains(e.PropertyName)) Redo(); };
            source.PropertyChanged += handler;
            unhook.Add(() => source.PropertyChanged -= handler);
        }
        Watch(engine.Player, "playback", new[] { nameof(Player.Mode), nameof(Player.Shuffle), nameof(Player.Crossfade) });
        Watch(App.Ui, "display", new[] { nameof(UiState.FloatOnTop), nameof(UiState.Locked) });
        Watch(engine.Announcer, "announce", new[] { nameof(Announcer.VoiceID), nameof(Announcer.Style), nameof(Announcer.Chime) });
        // One shared delegate serves both clock events, so the same instance can be removed from
        // each on close.
        Action clock = () => { if (current is "display" or "remote") Redo(); };
        PresenterClockWindow.BrightChanged += clock;
        PresenterClockWindow.ScriptSizeChanged += clock;
        Closed += (_, _) =>
        {
            foreach (var u in unhook) u();
            PresenterClockWindow.BrightChanged -= clock;
            PresenterClockWindow.ScriptSizeChanged -= clock;
        };
    }

    void OnAccountChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The account row is rebuilt on every account change, whatever page is open, so name and
        // avatar stay current.
        BuildAccountRow();
        // The page is not redrawn while a profile save is running (nor as it ends) or while a text
        // box other than search has focus, so a rebuild never throws away text being typed.
        if (current == "account" && e.PropertyName != nameof(DrariRiaAccount.SavingProfile) && !engine.Account.SavingProfile && !IsTyping()) Show(current);
        // Announce and remote pages are redrawn only when the link state flips.
        if (current is "announce" or "remote" && e.PropertyName == nameof(DrariRiaAccount.IsLinked)) Show(current);
    }

    void OnOutputChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The output page is redrawn only for the device list, the two selected device ids and the
        // exclusive-mode failure flag; other routing changes leave it as is.
        if (current == "output" && e.PropertyName is nameof(OutputRouting.Devices) or nameof(OutputRouting.PreviewId) or nameof(OutputRouting.MainId) or nameof(OutputRouting.ExclusiveFailed)) Show(current);
    }
    /// <summary>
    /// True when keyboard focus is in a text box other than search; the search box is excluded
    /// because its typing only rebuilds the list.
    /// </summary>
    bool IsTyping() => Keyboard.FocusedElement is TextBox tb && tb != search;

    public void Select(string topic)
    {
        // Clearing openPack means switching topics always leaves the store detail view.
        current = topic; openPack = null;
        BuildTopics(); Show(topic);
    }

    /// <summary>Account box: avatar + name on the top left, looks selectable.</summary>
    void BuildAccountRow()
    {
        var a = engine.Account;
        // An unlinked account shows the login label and gives Avatar a null name, which draws the
        // glyph on a chip-colored circle.
        var name = a.IsLinked ? (a.DisplayName ?? "큐톤 계정") : "로그인";
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Avatar(a.IsLinked ? name : null, 32));
        var text = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(name, 13.5, "TextBrush", bold: true));
        text.Children.Add(Ui.Text("큐톤 계정", 11.5, "SecondaryBrush"));
        row.Children.Add(text);
        accountRow.Child = row;
        // Highlighted like a selected list row when the account page is current.
        accountRow.Background = current == "account" ? Palette.Brush("ChipBrush") : Brushes.Transparent;
    }

    /// <summary>
    /// A linked name shows its first character upper-cased at 45% of the size, so a 32-pixel avatar
    /// uses a 14.4-point letter.
    /// </summary>
    static FrameworkElement Avatar(string? name, double size)
    {
        var grid = new Grid { Width = size, Height = size };
        var circle = new System.Windows.Shapes.Ellipse
        {
            Fill = name == null ? Palette.Brush("ChipBrush")
                : new LinearGradientBrush(Color.FromRgb(0xBF, 0x5A, 0xF2), Color.FromRgb(0x5E, 0x5C, 0xE6), 45)
        };
        grid.Children.Add(circle);
        FrameworkElement inner = name != null
            ? new TextBlock { Text = name[..1].ToUpperInvariant(), FontSize = size * 0.45, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            : Ui.Glyph("\uE77B", size * 0.45, "SecondaryBrush");
        grid.Children.Add(inner);
        return grid;
    }

    void BuildTopics()
    {
        topicList.Children.Clear();
        var q = search.Text.Trim();
        // The account topic is always filtered out here. Names are matched with ordinal,
        // case-sensitive Contains, and keywords ignore case.
        var shown = Topics.Where(t => t.Id != "account" && (q.Length == 0 || t.Name.Contains(q) || t.Keywords.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
        // With a query, the account topic is put back at the top only if it matches, so the search
        // can reach it even though it normally lives in its own row.
        if (q.Length > 0)
        {
            var acc = Topics.First(t => t.Id == "account");
            if (acc.Name.Contains(q) || acc.Keywords.Contains(q)) shown.Insert(0, acc);
        }
        foreach (var t in shown)
        {
            var row = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 0, 1), Cursor = Cursors.Hand,
                Background = t.Id == current ? Palette.Brush("ChipBrush") : Brushes.Transparent };
            var badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6),
                Background = (Brush)new BrushConverter().ConvertFrom(t.Color)!,
                Child = new TextBlock { Text = t.Glyph, Style = Ui.Style("Glyph"), FontSize = 12, Foreground = Brushes.White } };
            row.Child = Ui.Horizontal(10, badge, Ui.Text(t.Name));
            var id = t.Id;
            // Clicking a row goes through Select, which rebuilds this list and the page.
            row.MouseLeftButtonUp += (_, _) => Select(id);
            topicList.Children.Add(row);
        }
        // The selected topic fell away while typing in search: jump to the first item.
        if (q.Length > 0 && shown.Count > 0 && shown.All(t => t.Id != current)) { current = shown[0].Id; Show(current); }
        // The account row is rebuilt last so its highlight follows current, including after the
        // jump above.
        BuildAccountRow();
    }

    /// <summary>Developer switch for checking the store screen: opens a pack by slug, otherwise scrolls to a y offset.</summary>
    public void DevPack(string? slug)
    {
        // A slug found in the loaded catalog opens that pack on the current page and scrolls to
        // the top.
        if (slug != null && engine.Account.Catalog.FirstOrDefault(c => c.Slug == slug) is { } pack)
        {
            openPack = pack;
            Show(current);
            content.ScrollToTop();
            return;
        }
        // Otherwise the argument is read as a vertical offset, so "400" scrolls to 400 while null
        // or any non-number scrolls to 0.
        content.ScrollToVerticalOffset(double.TryParse(slug, out var y) ? y : 0);
    }

    /// <summary>
    /// Redraws the page once, 260 ms later, and only if the window is still loaded and the same
    /// topic is open, so a topic switch in between is not overwritten.
    /// </summary>
    void ShowAfterToggle()
    {
        var topic = current;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        // The timer stops on its first tick, so each call yields at most one redraw.
        t.Tick += (_, _) => { t.Stop(); if (IsLoaded && current == topic) Show(current); };
        t.Start();
    }
    /// <summary>
    /// Clearing after running keeps an action from firing a second time when the next Show or close
    /// runs Detach again.
    /// </summary>
    void Detach() { foreach (var d in detach) d(); detach.Clear(); }

    void Show(string topic)
    {
        // Cleanup for the previous page runs before anything new is built, so its handlers don't
        // outlive the controls they update.
        Detach();
        var p = new StackPanel { MaxWidth = 620 };
        switch (topic)
        {
            case "playback": Playback(p); break;
            case "output": Output(p); break;
            case "pads": Pads(p); break;
            case "announce": Announce(p); break;
            case "cuesheets": CueSheets(p); break;
            case "sets": Sets(p); break;
            case "account": Account(p); break;
            case "display": Display(p); break;
            case "remote": RemoteSection(p); break;
            default: About(p); break;
        }
        // The whole page is replaced, so controls keep no state between redraws; values are read
        // again from the engine each time.
        content.Content = p;
    }

    /// <summary>
    /// Pairs each value with its label, for example [0, 1, 2] with the crossfade label gives the
    /// off label for 0, then "1초" and "2초"; the "0" format drops fractions.
    /// </summary>
    static (T, string)[] Seconds<T>(IEnumerable<T> values, Func<T, string> label) =>
        values.Select(v => (v, label(v))).ToArray();

    /// <summary>
    /// Each control writes straight to the player or UI state property it shows, with no apply
    /// step.
    /// </summary>
    void Playback(StackPanel p)
    {
        var pl = engine.Player;
        p.Children.Add(Ui.Header("재생"));
        p.Children.Add(Ui.Card(new UIElement[]
        {
            Ui.Row("곡이 끝나면", null,
                Ui.Picker<PlayMode>(Enum.GetValues<PlayMode>().Select(m => (m, PlayModeNames.Raw(m))).ToList(), pl.Mode, m => pl.Mode = m, 200, true), false, false),
            Ui.Row("셔플", "다음 곡을 무작위로 (껐다 켜면 꺼져요)",
                Ui.Switch(pl.Shuffle, on => pl.Shuffle = on, true), false, false),
            Ui.Row("곡 넘어갈 때 겹치기", "끔이면 틈 없이 딱 이어서(갭리스)",
                Ui.Picker<double>(Seconds<double>([0, 1, 2, 3, 5, 8], s => s == 0 ? "끔 (딱 이어서)" : $"{s:0}초"), pl.Crossfade, v => pl.Crossfade = v, 140, true), false, false),
            Ui.Row("페이드인", null,
                Ui.Picker<double>(Seconds<double>([0, 1, 2, 3, 5, 8], s => s == 0 ? "끔 (바로 시작)" : $"{s:0}초"), pl.FadeInTime, v => pl.FadeInTime = v, 140, true), false, false),
            Ui.Row("페이드아웃 (F)", "다 줄이면 그 곡 처음 자리에서 기다려요. 줄이는 중에 다시 누르면 취소",
                Ui.Picker<double>(Seconds<double>([2, 3, 4, 6, 8, 12], s => $"{s:0}초"), pl.FadeOutTime, v => pl.FadeOutTime = v, 140, true), false, false),
            Ui.Row("보이스오버 (D)", "덕킹. 사회자가 말할 때 음악을 작게 깔아 두기. 다시 D 를 누르면 원래대로",
                Ui.Picker<double>([(-10.0, "-10 dB"), (-15.0, "-15 dB"), (-20.0, "-20 dB")], pl.BackgroundDb, v => pl.BackgroundDb = v, 140, true), false, false),
            Ui.Row("곡 앞 무음 건너뛰기", "곡 앞에 빈 시간이 있으면 처음 소리 나는 곳부터 시작해요 (시작 지점 I 를 찍은 곡은 그 자리부터)",
                Ui.Switch(pl.SkipLeadSilence, on => pl.SkipLeadSilence = on, true), true, false),
        }));

        Loudness(p);

        p.Children.Add(Ui.Header("곡 끝 알림"));
        p.Children.Add(Ui.Card(new UIElement[]
        {
            Ui.Row("끝나기 전에 알리기", null,
                Ui.Picker<double>(Seconds<double>([0, 5, 10, 15, 20, 30], s => s == 0 ? "끔" : $"{s:0}초"), ui.EndWarn, v => ui.EndWarn = v, 140, true), true, false),
        }));

        p.Children.Add(Ui.Header("플레이리스트"));
        // The PlayOnAdd and CopyOnTabDrop pickers call Show after setting their value, because the
        // row's description text is chosen from that value when the page is built.
        p.Children.Add(Ui.Card(new UIElement[]
        {
            Ui.Row("곡을 넣으면",
                ui.PlayOnAdd ? "아무것도 안 나오고 있으면 넣은 곡부터 바로 재생해요 (나오던 음악은 안 끊어요)" : "넣은 첫 곡을 골라 두고 기다려요. Space · 재생을 눌러야 시작해요",
                Ui.Picker<bool>([(false, "재생 안 함"), (true, "바로 재생")], ui.PlayOnAdd, v => { ui.PlayOnAdd = v; Show(current); }, 170, true), false, false),
            Ui.Row("곡을 다른 플레이리스트에 끌어 놓으면",
                ui.CopyOnTabDrop ? "원래 플레이리스트에도 그대로 남아요" : "원래 플레이리스트에서는 빠져요",
                Ui.Picker<bool>([(false, "옮기기"), (true, "복사")], ui.CopyOnTabDrop, v => { ui.CopyOnTabDrop = v; Show(current); }, 140, true), false, false),
            Ui.Row("곡마다 끝나면 멈춤 (S)", "곡 우클릭 → 끝나면 멈춤. 그 곡이 끝나면 '다음 곡 재생'이어도 멈추고 다음 곡을 대기에 둬요 (Space 로 시작). 곡 목록 아래에 음악이 멈추는 시각이 보여요", null, false, false),
            Ui.Row("곡 메모", "곡 우클릭 → 메모. 곡 목록 제목 아래와 위 카드에 보여요 (큐시트처럼)", null, false, false),
            Ui.Row("구간 반복 ([ · ] · \\)", "재생 중 [ 로 시작, ] 로 끝을 찍으면 그 구간을 이음매 없이 반복해요. Ctrl+[ 로 시작을 지우면 곡 처음부터, Ctrl+] 로 끝을 지우면 곡 끝까지 반복해요. \\ 를 누르면 반복이 없어져요", null, true, false),
        }));

        // Without an update service the app counts as not installed, which disables the settings
        // button and picks the first description text.
        var installed = App.Updates?.IsInstalled ?? false;
        var isDefault = FileAssoc.IsDefault(".mp3");
        p.Children.Add(Ui.Header("곡 파일 열기"));
        p.Children.Add(Ui.Card(new UIElement[]
        {
            Ui.Row("기본 앱으로 쓰기",
                !installed ? "설치한 큐플레이어에서만 돼요"
                : isDefault ? "지금 쓰고 있어요 · 탐색기에서 mp3 · wav 를 두 번 누르면 큐플레이어에서 열려요"
                : "탐색기에서 mp3 · wav 를 두 번 누르면 큐플레이어에서 열리게 해요. 누르면 윈도우 설정이 열려요. " + FileAssoc.SettingsHint,
                Ui.Button("설정 열기…", FileAssoc.OpenSettings, installed, "Outline"), false, true),
            Ui.Row("두 번 눌러 연 곡", "이렇게 연 곡만 따로 모으는 플레이리스트 탭 하나에 들어가요 (지금 행사 목록에 섞이지 않게). 재생은 '플레이리스트 → 곡을 넣으면' 설정대로, 재생 중이면 목록에만 넣고 지금 곡은 그대로예요", null, true, false),
        }));
    }

    void Loudness(StackPanel p)
    {
        var pl = engine.Player;
        p.Children.Add(Ui.Header("소리 크기 맞추기"));
        // The extra loudness rows start hidden when normalizing is off and are shown or hidden by
        // the toggle without a page rebuild.
        var more = new StackPanel { Visibility = pl.Normalize ? Visibility.Visible : Visibility.Collapsed };
        more.Children.Add(Ui.Row("기준 레벨", "-14 크게 · -16 행사 기본 · -18 조용한 식순 · -20 배경 음악. 곡마다 처음 넣을 때 한 번 재고, 재생할 때 기준에 맞춰요",
            Ui.Picker<double>(Player.LoudnessTargets.Select(t => (t, LoudnessLabel(t))).ToList(), pl.LoudnessTarget, v => pl.LoudnessTarget = v, 190, true), false, true));
        more.Children.Add(Ui.Row("작은 곡도 키우기", "켜면 작은 곡을 기준까지 올려요 (최대 +6 dB). 꼭대기는 리미터가 막아서 깨지지 않아요. 끄면 지금처럼 큰 곡만 줄여요",
            Ui.Switch(pl.LoudnessRaise, on => pl.LoudnessRaise = on, true), false, true));
        more.Children.Add(Ui.Row("효과음도 맞추기", "켜면 효과음도 같은 기준으로 맞춰요 (줄이기만). 끄면 효과음은 원래 크기로 나가요",
            Ui.Switch(pl.NormalizePads, on => pl.NormalizePads = on, true), false, true));

        var toggle = Ui.Switch(pl.Normalize, on =>
        {
            pl.Normalize = on;
            more.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Turning normalizing off only collapses the rows; turning it on also fades them in
            // over 0.25 s while sliding down from 8 pixels above.
            if (!on) return;
            more.RenderTransform = new TranslateTransform(0, -8);
            more.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.25)));
            more.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-8, 0, TimeSpan.FromSeconds(0.25)) { EasingFunction = new CubicEase() });
        }, true);

        p.Children.Add(Ui.Card(new UIElement[]
        {
            Ui.Row("소리 크기 맞추기", "곡마다 잰 라우드니스(LUFS)를 기준 레벨에 맞춰요. 곡 사이 크기 차이가 줄어요", toggle, false, true),
            more,
            Ui.Row("곡 목록에 레벨 보이기", "맞추기를 켜면 곡마다 LUFS 와 맞추는 양, 끄면 평균 음량(dB)",
                Ui.Switch(ui.ShowLevels, on => ui.ShowLevels = on, true), true, false),
        }));

        var note = Ui.Text("곡별 게인(우클릭 → 게인 · EQ)은 맞춘 뒤에 더해져요. 목록 오른쪽 칸이 이 곡을 얼마나 올리는지(파랑) 줄이는지(주황) 보여 줘요.", 12, "SecondaryBrush", false, true);
        note.Margin = new Thickness(6, 8, 6, 0);
        p.Children.Add(note);
    }

    /// <summary>
    /// Values other than -14, -16 and -18 all get the last label, so -20 and any other target share
    /// it.
    /// </summary>
    static string LoudnessLabel(double t) => t switch
    {
        -14 => "-14 LUFS (크게)",
        -16 => "-16 LUFS (행사 기본)",
        -18 => "-18 LUFS (조용한 식순)",
        _ => "-20 LUFS (배경 음악)",
    };
}
