/*
 * Builds the announcement window in code and keeps it in step with the engine's announcer and
 * account through their PropertyChanged events. The constructor stacks a header, a swappable body,
 * a status line and a footer. Changes to the tab, the lists or the account link rebuild the header
 * and body, while status changes only relabel or enable controls that already exist. Each body
 * build recreates the input box and broadcast button and stores them in fields, which UpdateButton
 * and the event handlers read later. The window subscribes in the constructor and unsubscribes
 * when it closes.
 */
using CuePlayer.App.Controls;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CuePlayer.App;

/// <summary>
/// 방송 창 — 음성 안내방송.
/// 탭이 셋이다 — 즉시(적어서 바로 / 즐겨찾기 / 최근) · 예약(몇 시에 말할 것) · 기록(무슨 일이 있었나).
/// </summary>
public sealed class AnnounceWindow : Window
{
    /// <summary>
    /// Expression-bodied, so each use reads engine.Announcer afresh; the subscribe in the
    /// constructor and the unsubscribe in Closed both go through it.
    /// </summary>
    private Announcer A => engine.Announcer;
    private DrariRiaAccount Account => engine.Account;
    private readonly CueEngine engine;

    private readonly StackPanel root;
    private readonly ContentControl body;
    private readonly TextBlock statusLine;
    private readonly DockPanel footer;
    /// <summary>
    /// These three are set by BuildInput and BuildButtons during BuildBody. The log tab builds
    /// neither, so there they still refer to the last ones built.
    /// </summary>
    private TextBox? input;
    private Button? broadcastButton;
    private TextBlock? broadcastLabel;
    /// <summary>
    /// Cleared at the start of every BuildBody and refilled only by BuildInstant, so on the other
    /// tabs UpdateQuickButtons has nothing to toggle.
    /// </summary>
    private readonly List<Button> quickButtons = new();   // 목소리를 만드는 중에는 누를 수 없게
    /// <summary>
    /// UpdateButton starts this while generating or on air and stops it otherwise. Each tick flips
    /// the button's opacity between 1 and 0.75, so a full pulse takes 1 s.
    /// </summary>
    private readonly DispatcherTimer blink = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public AnnounceWindow()
    {
        // The engine is read once; all announcer and account access in this window goes through
        // it.
        engine = App.Engine;
        Title = "방송";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Background = Palette.Brush("BaseBrush");
        Foreground = Palette.Brush("TextBrush");
        // FindResource throws if no "UiFont" resource is defined, so the window cannot be built
        // without it.
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("UiFont");
        // Borrows the main window's icon; it stays null when there is no main window.
        Icon = Application.Current.MainWindow?.Icon;
        UseLayoutRounding = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        root = new StackPanel { Margin = new Thickness(22, 16, 22, 14) };
        Content = root;
        body = new ContentControl();
        statusLine = TextSize.Fs(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0) }, 12.5);
        footer = new DockPanel { Margin = new Thickness(2, 12, 0, 0) };

        // BuildHeader fills and returns the single header field, so later rebuilds refill this
        // same panel in place rather than adding a new one.
        root.Children.Add(BuildHeader());
        root.Children.Add(body);
        root.Children.Add(statusLine);
        root.Children.Add(footer);

        // The dark title bar call needs the native window, which exists once SourceInitialized
        // fires.
        SourceInitialized += (_, _) => Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark);

        // The engine objects outlive this window. Without the Closed handler below, a closed
        // window would keep receiving change events and keep rebuilding detached controls.
        A.PropertyChanged += OnAnnouncerChanged;
        Account.PropertyChanged += OnAccountChanged;
        Closed += (_, _) =>
        {
            A.PropertyChanged -= OnAnnouncerChanged;
            Account.PropertyChanged -= OnAccountChanged;
            blink.Stop();
        };

        blink.Tick += (_, _) =>
            { if (broadcastButton is not null) broadcastButton.Opacity = broadcastButton.Opacity < 1 ? 1 : 0.75; };

        // BuildBody creates the input and broadcast button, so it has to run before the first
        // UpdateStatus and UpdateFooter calls and before the Loaded focus below.
        BuildBody();
        UpdateStatus();
        UpdateFooter();

        // PreviewKeyDown on the window sees keys before the focused TextBox does. Escape and
        // Ctrl+B both close the window and mark the key handled.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control) { Close(); e.Handled = true; }
        };
        // Focus can only be placed once the window is loaded. On the log tab no input is built on
        // first show, so nothing is focused.
        Loaded += (_, _) => input?.Focus();
    }

    /// <summary>
    /// Routes announcer changes. Status-like properties only refresh labels and enabled states, Tab
    /// rebuilds both the header title and the body, list properties rebuild the body, and Draft is
    /// copied into the box.
    /// </summary>
    private void OnAnnouncerChanged(object? s, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(A.Status):
            case nameof(A.Notice):
            case nameof(A.Failure):
            case nameof(A.PreviewPreparing):
                // All three run because the button label, the quick-button enabled state and the
                // status line are all derived from these properties.
                UpdateStatus(); UpdateButton(); UpdateQuickButtons(); break;
            case nameof(A.Tab):
                BuildHeader(rebuild: true); BuildBody();
                break;
            case nameof(A.Recent):
            case nameof(A.Favorites):
            case nameof(A.Schedules):
            // Either way the whole body, TextBox included, is replaced. While typing, the rebuild
            // is only postponed to Background priority so the current input event can finish
            // first.
            case nameof(A.BroadcastLogs):
                // 입력 중이 아니면 바로, 입력 중이면 조금 뒤에 다시 그린다
                if (input?.IsKeyboardFocusWithin != true) BuildBody();
                else Dispatcher.BeginInvoke(BuildBody, DispatcherPriority.Background);
                break;
            case nameof(A.Draft):
                // The guard stops a feedback loop. Setting input.Text raises TextChanged, whose
                // handler writes A.Draft back, so the box is written only when the text really
                // differs.
                if (input is not null && A.Tab == AnnounceTab.Instant && input.Text != A.Draft) input.Text = A.Draft;
                break;
        }
    }

    private void OnAccountChanged(object? s, PropertyChangedEventArgs e)
    {
        // The footer shows balance, link and offline state, so any of these three redraws it.
        if (e.PropertyName is nameof(Account.Balance) or nameof(Account.IsLinked) or nameof(Account.Offline)) UpdateFooter();
        // Linking changes the voice picker in the header and the style picker and button
        // enablement in the body, so both are rebuilt.
        if (e.PropertyName == nameof(Account.IsLinked)) { BuildHeader(rebuild: true); BuildBody(); }
    }

    // MARK: - 머리 칸 — 탭 위치와 음성 고르기

    private readonly DockPanel header = new() { Margin = new Thickness(0, 0, 0, 12) };

    private DockPanel BuildHeader(bool rebuild = false)
    {
        header.Children.Clear();

        // When linked, the picker lists every Announcer.Voices entry and writes the choice to
        // A.VoiceID. Otherwise it shows only the current voice and is disabled with a no-op
        // callback.
        var voice = Account.IsLinked
            ? Ui.Picker(Announcer.Voices.Select(v => (v.Id, v.Name)).ToList(), A.VoiceID, id => A.VoiceID = id)
            : Ui.Picker([(A.VoiceID, Announcer.VoiceName(A.VoiceID))], A.VoiceID, _ => { }, enabled: false);
        if (!Account.IsLinked) voice.ToolTip = "valritia 계정에 로그인하면 목소리를 고를 수 있어요";
        // Docking the picker right before adding the tab button lets the tab button, as the last
        // child, take the remaining width on the left.
        DockPanel.SetDock(voice, Dock.Right);
        header.Children.Add(voice);

        (AnnounceTab Tab, string Name)[] tabs =
        [
            (AnnounceTab.Instant, "즉시 방송"),
            (AnnounceTab.Scheduled, "예약 방송"),
            (AnnounceTab.Log, "방송 기록"),
        ];
        // First throws if A.Tab matches none of the three entries in tabs.
        var title = Ui.Large(TextSize.Fs(new TextBlock
        {
            Text = tabs.First(t => t.Tab == A.Tab).Name,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        }, 16));
        var tabContent = Ui.Horizontal(8, Ui.Glyph("\uE789", 18, "TextBrush"), title, Ui.Glyph("\uE70D", 10, "SecondaryBrush"));
        var tabButton = new Button { Style = Ui.Style("Plain"), Content = tabContent, Padding = new Thickness(6, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
        // The menu is built fresh on each click, so the check mark follows A.Tab. Choosing an item
        // sets A.Tab, and that change comes back through OnAnnouncerChanged to rebuild the window.
        tabButton.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = tabButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var (tab, name) in tabs)
            {
                var item = new MenuItem { Header = name, IsChecked = A.Tab == tab };
                item.Click += (_, _) => A.Tab = tab;
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        header.Children.Add(tabButton);
        return header;
    }

    // MARK: - 본문 — 탭에 따라

    private void BuildBody()
    {
        quickButtons.Clear();
        // Any tab value other than Scheduled or Log falls back to the instant layout.
        body.Content = A.Tab switch
        {
            AnnounceTab.Scheduled => BuildScheduled(),
            AnnounceTab.Log => BuildLog(),
            _ => BuildInstant(),
        };
        // Runs after the builders because they have just replaced broadcastButton and
        // broadcastLabel.
        UpdateButton();
    }

    /// <summary>
    /// Quick buttons are locked only while a voice is being generated, so they stay usable while on
    /// air.
    /// </summary>
    private bool QuickEnabled => A.Status != AnnounceStatus.Generating;

    private void UpdateQuickButtons()
    {
        foreach (var b in quickButtons) b.IsEnabled = QuickEnabled;
    }

    private UIElement BuildInstant()
    {
        var panel = new StackPanel();

        // The favorites section, including its caption, appears only when at least one favorite
        // exists.
        if (A.Favorites.Count > 0)
        {
            panel.Children.Add(Ui.Text("즐겨찾기 · 누르면 바로 방송", 12, "SecondaryBrush"));
            var favs = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
            foreach (var a in A.Favorites)
            {
                var chip = new Button { Style = Ui.Style("Outline") };
                chip.Content = TextSize.Fs(new TextBlock { Text = a.Text, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis }, 13);
                chip.Margin = new Thickness(0, 0, 6, 6);
                chip.IsEnabled = QuickEnabled;
                chip.ToolTip = a.Text;
                quickButtons.Add(chip);
                // A favorite broadcasts with its own stored voice and is tagged
                // BroadcastKind.Favorite; recent lines below pass no kind.
                chip.Click += (_, _) => A.Broadcast(a.Text, a.VoiceID, BroadcastKind.Favorite);
                chip.MouseRightButtonUp += (_, e) =>
                {
                    // Menu turns the "-" entry into a separator; its empty action is never run.
                    Menu(chip, ("미리듣기", () => A.PreviewDraft(a.Text, a.VoiceID)),
                               ("입력칸으로 가져오기", () => A.Draft = a.Text),
                               ("파일로 저장…", () => SaveVoice(a)),
                               ("-", () => { }),
                               ("즐겨찾기에서 빼기", () => A.RemoveFavorite(a)));
                    // Marked handled so the right-click does not bubble up to parent elements.
                    e.Handled = true;
                };
                favs.Children.Add(chip);
            }
            panel.Children.Add(favs);
        }

        // 빠른 문장 — 채워서 바로 방송하거나 입력칸으로 가져온다.
        panel.Children.Add(BuildTemplateChips(allowBroadcast: true));

        panel.Children.Add(BuildInput(A.Draft, "안내할 말을 입력하고 Enter", 170,
            text => A.Draft = text, withStar: true));
        panel.Children.Add(BuildOptions());
        panel.Children.Add(BuildButtons());

        if (A.Recent.Count > 0)
        {
            var title = Ui.Text("최근 방송 · 다시 누르면 바로 (크레딧 안 씀) · 앱을 끄면 비워져요 · 우클릭 = 파일로 저장", 12, "SecondaryBrush");
            title.Margin = new Thickness(2, 14, 0, 4);
            panel.Children.Add(title);
            // Only the first five recent announcements are listed, whatever the list's length.
            foreach (var a in A.Recent.Take(5))
            {
                var line = new Button { Style = Ui.Style("Plain"), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 5, 6, 5) };
                line.IsEnabled = QuickEnabled;
                quickButtons.Add(line);
                line.Content = Ui.Horizontal(8,
                    Ui.Glyph("\uE768", 11, "SecondaryBrush"), Ui.Text(a.Text, 13, "TextBrush"),
                    Ui.Text(Announcer.VoiceName(a.VoiceID), 11.5, "TertiaryBrush"));
                ((StackPanel)line.Content).HorizontalAlignment = HorizontalAlignment.Left;
                // Passes the stored text and voice directly, so the current draft and voice picker
                // are not used.
                line.Click += (_, _) => A.Broadcast(a.Text, a.VoiceID);
                line.MouseRightButtonUp += (_, e) =>
                {
                    Menu(line, ("입력칸으로 가져오기", () => A.Draft = a.Text),
                               ("즐겨찾기에 추가", () => A.AddFavorite(a.Text, a.VoiceID)),
                               ("미리듣기", () => A.PreviewDraft(a.Text, a.VoiceID)),
                               ("파일로 저장…", () => SaveVoice(a)),
                               ("-", () => { }),
                               ("목록에서 빼기", () => A.Forget(a)));
                    e.Handled = true;
                };
                panel.Children.Add(line);
            }
        }
        return panel;
    }

    private UIElement BuildScheduled()
    {
        var panel = new StackPanel();
        // Same chips as the instant tab, but allowBroadcast is false, so the template dialog is
        // opened with broadcasting turned off.
        panel.Children.Add(BuildTemplateChips(allowBroadcast: false));
        panel.Children.Add(BuildInput(A.ScheduleDraft, "예약할 말을 입력", 130,
            text => A.ScheduleDraft = text, withStar: false));

        // The maximum is enforced per keystroke by TimeBox: hours up to 23 and minutes up to 59.
        var hour = TimeBox(A.ScheduleHour, 23, v => A.ScheduleHour = v);
        var minute = TimeBox(A.ScheduleMinute, 59, v => A.ScheduleMinute = v);
        var tomorrow = Ui.Text("내일", 13, "OrangeBrush");

        // The label appears only when A.ScheduleDate falls on a later day than today. UpdateButton
        // also runs so the button label shows the new time.
        void UpdateTomorrow()
        {
            tomorrow.Visibility = A.ScheduleDate is { } date && date.Date > DateTime.Today ? Visibility.Visible : Visibility.Collapsed;
            UpdateButton();
        }
        // TimeBox subscribed its own TextChanged handler first, and handlers run in subscription
        // order, so the new hour or minute is already stored when this runs.
        hour.TextChanged += (_, _) => UpdateTomorrow();
        minute.TextChanged += (_, _) => UpdateTomorrow();
        UpdateTomorrow();

        var time = Ui.Horizontal(6, Ui.Text("시각", 13, "SecondaryBrush"), hour, Ui.Text(":", 18), minute, tomorrow);
        time.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(time);
        panel.Children.Add(BuildOptions());
        panel.Children.Add(BuildButtons());

        var schedules = A.Schedules;
        if (schedules.Count > 0)
        {
            var header = new DockPanel { Margin = new Thickness(2, 14, 0, 4) };
            // Enabled only when at least one schedule is no longer pending; the caption beside it
            // counts only pending ones.
            var clear = Ui.Button("지난 것 지우기", A.ClearFinishedSchedules, enabled: schedules.Any(s => !s.IsPending), style: "Outline");
            DockPanel.SetDock(clear, Dock.Right);
            header.Children.Add(clear);
            header.Children.Add(Ui.Text($"예약 {schedules.Count(s => s.IsPending)}건", 12, "SecondaryBrush"));
            panel.Children.Add(header);

            foreach (var s in schedules) panel.Children.Add(ScheduleRow(s));
        }
        return panel;
    }

    private FrameworkElement ScheduleRow(ScheduledAnnouncement s)
    {
        // A transparent background rather than none makes the empty parts of the row hit-testable,
        // so a right-click anywhere on the row opens its menu.
        var row = new DockPanel { Margin = new Thickness(2, 3, 0, 3), Background = Brushes.Transparent };

        var cancel = new Button { Style = Ui.Style("Plain"), Width = 26, Height = 26, Content = Ui.Glyph("\uE711", 11, "SecondaryBrush"), ToolTip = "취소" };
        // Same action as the menu's remove entry below.
        cancel.Click += (_, _) => A.CancelSchedule(s.Id);
        DockPanel.SetDock(cancel, Dock.Right);
        row.Children.Add(cancel);

        // Any state not named here, including new ones, is shown as missed.
        UIElement state = s.State switch
        {
            ScheduleState.Preparing => Ui.Text("준비 중…", 12, "SecondaryBrush"),
            ScheduleState.Ready => Ui.Glyph("\uE73E", 13, "GreenBrush"),
            ScheduleState.Failed => Ui.Glyph("\uE7BA", 13, "OrangeBrush"),
            ScheduleState.Done => Ui.Text("방송함", 12, "SecondaryBrush"),
            _ => Ui.Text("놓침", 12, "OrangeBrush"),
        };
        // Margin, tooltip and retry click are applied only when the marker is a FrameworkElement.
        if (state is FrameworkElement fe)
        {
            fe.Margin = new Thickness(8, 0, 4, 0);
            if (s.State == ScheduleState.Ready) fe.ToolTip = "준비 완료";
            if (s.State == ScheduleState.Failed)
            {
                fe.ToolTip = s.Error + "\n누르면 다시 시도 (시간 되면 그때 다시 만들어 방송)";
                fe.Cursor = Cursors.Hand;
                fe.MouseLeftButtonUp += (_, _) => A.RetrySchedule(s.Id);
            }
        }
        // Docked right after the cancel button, so the marker sits just to its left and the text
        // fills the rest.
        DockPanel.SetDock(state, Dock.Right);
        row.Children.Add(state);

        // Today's items show only the time. A 07:30 item on the next day reads "내일 07:30", and
        // anything further out also shows month and day.
        var stamp = s.Date.Date == DateTime.Today ? $"{s.Date:HH:mm}" : s.Date.Date == DateTime.Today.AddDays(1) ? $"내일 {s.Date:HH:mm}" : $"{s.Date:M월 d일 HH:mm}";
        // Items that are no longer pending are drawn in the secondary color.
        var body = Ui.Horizontal(10, Ui.Text(stamp, 13.5, s.IsPending ? "TextBrush" : "SecondaryBrush", bold: true), Ui.Text(s.Text, 13, s.IsPending ? "TextBrush" : "SecondaryBrush"));
        row.Children.Add(body);

        row.MouseRightButtonUp += (_, e) =>
        {
            Menu(row, ("지금 바로 방송", () => A.BroadcastScheduleNow(s.Id)),
                      ("다시 준비", () => A.RetrySchedule(s.Id)),
                      ("목록에서 빼기", () => A.CancelSchedule(s.Id)));
            e.Handled = true;
        };
        return row;
    }

    private UIElement BuildLog()
    {
        var panel = new StackPanel();
        // The caption counts all logs, but the list below shows at most the first 200.
        panel.Children.Add(Ui.Text($"최근 {A.BroadcastLogs.Count}건 · {A.LogFilePath} 에도 남아요", 12, "SecondaryBrush", wrap: true));

        var list = new StackPanel();
        foreach (var log in A.BroadcastLogs.Take(200))
        {
            var tag = new Border { CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 1),
                Background = Palette.Brush("ChipBrush"),
                Margin = new Thickness(8, 0, 8, 0),
                Child = Ui.Text(BroadcastLog.KindName(log.Kind), 11, "SecondaryBrush"), VerticalAlignment = VerticalAlignment.Top };
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var time = Ui.Text($"{log.Date:HH:mm}", 13, "SecondaryBrush");
            time.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(time, Dock.Left);
            DockPanel.SetDock(tag, Dock.Left);
            row.Children.Add(time);
            row.Children.Add(tag);
            var text = Ui.Text(log.Text, 13, "TextBrush", wrap: true);
            // Caps each entry's height so a long text cannot stretch its row.
            text.MaxHeight = 40;
            row.Children.Add(text);
            list.Children.Add(row);
        }
        // The list scrolls once it passes 360 px, so the window, which sizes to its content, stops
        // growing.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 360, Margin = new Thickness(0, 8, 0, 8), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(scroll);

        panel.Children.Add(Ui.Horizontal(8,
            Ui.Button("기록 복사", () => Clipboard.SetText(A.LogText), A.BroadcastLogs.Count > 0, "Outline"),
            Ui.Button("기록 지우기", () =>
            {
                // Clears only on OK; the message says the log file is kept.
                var answer = MessageBox.Show(this, "방송 기록을 지울까요? 기록 파일은 남아요.", "기록 지우기", MessageBoxButton.OKCancel);
                if (answer == MessageBoxResult.OK) A.ClearLog();
            }, A.BroadcastLogs.Count > 0, "Outline")));
        return panel;
    }

    /// <summary>
    /// 빠른 문장 칸. 누르면 빈칸을 채우는 대화상자가 열리고, 적힌 문장은 바로 방송하거나
    /// 입력칸으로 가져온다. 예약 탭에서는 바로 방송을 빼고 입력칸으로만 가져온다.
    /// </summary>
    private UIElement BuildTemplateChips(bool allowBroadcast)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("빠른 문장 · 빈칸만 채우면 돼요", 12, "SecondaryBrush"));
        var chips = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
        foreach (var t in AnnounceTemplate.All)
        {
            var chip = new Button { Style = Ui.Style("Outline") };
            chip.Content = TextSize.Fs(new TextBlock { Text = t.Name }, 13);
            chip.Margin = new Thickness(0, 0, 6, 6);
            chip.Click += (_, _) =>
            {
                // The dialog is modal and owned by this window, so it centers on it and blocks it
                // until closed.
                var dialog = new TemplateDialog(t, allowBroadcast, engine.Settings) { Owner = this };
                var result = dialog.ShowDialog();
                // Cancelling, or a dialog with no Result, changes nothing.
                if (result != true || dialog.Result is not { } text) return;
                if (dialog.BroadcastNow)
                {
                    // The draft is set first, so the instant box shows the text that is about to
                    // be broadcast.
                    A.Draft = text;
                    A.Broadcast(text);
                }
                else if (input is not null)
                {
                    // Setting Text raises TextChanged, which stores the text as the current tab's
                    // draft. Focusing and putting the caret at the end lets the user keep typing.
                    input.Text = text;
                    input.Focus();
                    input.CaretIndex = text.Length;
                }
            };
            chips.Children.Add(chip);
        }
        panel.Children.Add(chips);
        return panel;
    }

    /// <summary>
    /// 입력 칸 하나치(즉시 / 예약 공용). 즉시 탭은 즐겨찾기 별표를 곁들인다.
    /// </summary>
    private UIElement BuildInput(string text, string hint, double height, Action<string> changed, bool withStar)
    {
        var noSpeech = Ui.Text("읽을 글자가 없어요 (기호·이모지만으로는 방송할 수 없어요)", 12, "OrangeBrush");
        noSpeech.Margin = new Thickness(4, 6, 0, 0);

        var box = new TextBox
        {
            Style = Ui.Style("Field"), Text = text, Tag = hint, Height = height, TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false, VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(14, 12, 40, 12)
        };
        TextSize.Fs(box, 20);
        // The field now refers to this tab's box, replacing the box from the previous build.
        input = Ui.Large(box);

        var grid = new Grid();
        grid.Children.Add(box);
        Button? star = null;
        if (withStar)
        {
            star = new Button { Style = Ui.Style("Plain"), Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 6, 6), ToolTip = "즐겨찾기에 저장 (음성을 미리 만들어 둬요)" };
            // Saves the favorite with a null voice, then redraws the star at once.
            star.Click += (_, _) => { A.AddFavorite(box.Text, null); refreshStar(); };
            // refreshStar is a local function declared at the end of this method; only this branch
            // calls it, so star is never null there.
            refreshStar();
            box.TextChanged += (_, _) => refreshStar();
            grid.Children.Add(star);
        }

        // 읽을 글자가 없으면 방송 단추가 멈춘다(HasSpeech) — 그 이유를 입력칸 아래에 알린다.
        void refreshNoSpeech() => noSpeech.Visibility = !string.IsNullOrWhiteSpace(box.Text) && !Announcer.HasSpeech(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        // The initial call covers text restored from the announcer before any typing.
        refreshNoSpeech();
        // Order matters: the text is stored first, so the hint and UpdateButton, which reads
        // A.Draft, see the new value.
        box.TextChanged += (_, _) => { changed(box.Text); refreshNoSpeech(); UpdateButton(); };

        // Enter는 방송, Shift+Enter는 줄바꿈
        box.PreviewKeyDown += (_, e) =>
        {
            // While the IME is composing, Key is ImeProcessed and the real key is in
            // ImeProcessedKey.
            var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (key != Key.Enter) return;
            // AcceptsReturn is false, so line breaks are inserted by hand. With the caret at 3 in
            // "abcdef", the text becomes "abc\ndef" with the caret at 4.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                var index = box.CaretIndex;
                box.Text = box.Text.Insert(index, "\n");
                box.CaretIndex = index + 1;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.ImeProcessed)
            {
                // IME 조합 중의 Enter는 조합이 끝난 뒤에 넘긴다
                Dispatcher.BeginInvoke(() => { changed(box.Text); A.Submit(); }, DispatcherPriority.Background);
                return;
            }
            e.Handled = true;
            // Marked handled so Enter neither reaches the box nor bubbles up.
            A.Submit();
        };

        var stack = new StackPanel();
        stack.Children.Add(grid);
        stack.Children.Add(noSpeech);
        return stack;

        void refreshStar()
        {
            var favorite = A.IsFavorite(box.Text);
            star!.Content = Ui.Glyph(favorite ? "\uE735" : "\uE734", 16, "OrangeBrush");
            // The star hides whenever the text has nothing to speak, so empty or symbol-only text
            // cannot be starred.
            star.Visibility = Announcer.HasSpeech(box.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // MARK: - 말 흐름 묶음

    private UIElement BuildOptions()
    {
        // Two columns: a fixed 52 px label column and the control filling the rest.
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        void row(string name, UIElement control)
        {
            // 줄 높이는 40으로 고정한다.
            var index = grid.RowDefinitions.Count;
            // Each call appends a row, so rows appear in call order.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            var label = Ui.Text(name, 13, "SecondaryBrush");
            Grid.SetRow(label, index);
            grid.Children.Add(label);
            Grid.SetRow(control, index);
            Grid.SetColumn(control, 1);
            if (control is FrameworkElement fe) { fe.HorizontalAlignment = HorizontalAlignment.Left; fe.VerticalAlignment = VerticalAlignment.Center; }
            grid.Children.Add(control);
        }

        // The enum value is used as the toggle index and the index is cast back, which only lines
        // up while the values run 0, 1, 2… in declaration order.
        var musicPicker = new SlideToggle(Enum.GetValues<MusicDuck>().Select(m => ModeNames.Label(m)), (int)A.MusicMode, width: 260);
        musicPicker.Changed += i => A.MusicMode = (MusicDuck)i;
        row(Strings.OptionMusicDuck, musicPicker);

        // Disabled rather than hidden when not linked; the tooltip says why.
        var stylePicker = new SlideToggle(Enum.GetValues<TtsStyle>().Select(s => TtsStyleNames.Label(s)), (int)A.Style, width: 160) { IsEnabled = Account.IsLinked };
        if (!Account.IsLinked) stylePicker.ToolTip = "valritia 계정을 연결하면 말투를 고를 수 있어요";
        stylePicker.Changed += i => A.Style = (TtsStyle)i;
        row(Strings.OptionSpeechStyle, stylePicker);

        var speed = new SpeedControl(A.Tempo);
        speed.Changed += t => A.Tempo = t;
        row(Strings.OptionSpeed, speed);

        // 앞 알림음 세트. 고르면 미리 들려준다.
        Button? chimePicker = null;
        // Choosing a set stores it and plays it at once. The picker is enabled only while the
        // chime is on.
        chimePicker = Ui.Picker(ChimeSet.All.Select(c => (c.Id, c.Name)).ToList(), A.ChimeSetID,
            id => { A.ChimeSetID = id; A.PreviewChime(A.CurrentChimeSet); }, enabled: A.Chime);
        // The switch updates A.Chime and the picker's enabled state together, without a rebuild.
        var chimeSwitch = Ui.Switch(A.Chime, on => { A.Chime = on; chimePicker.IsEnabled = on; });
        row("알림음", Ui.Horizontal(12, chimeSwitch, chimePicker));
        return grid;
    }

    /// <summary>
    /// 방송하기 단추 + 미리듣기 아이콘 — 같은 높이로 한 줄. 미리듣기는 즉시 탭에만 있다.
    /// </summary>
    private UIElement BuildButtons()
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        broadcastLabel = Ui.Large(TextSize.Fs(new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }, 15));
        broadcastButton = new Button { Style = Ui.Style("Outline"), Height = 44, Background = Palette.Brush("RedBrush"), Content = broadcastLabel };
        // On the scheduled tab the button always schedules. Elsewhere it stops an announcement
        // that is on air, and otherwise broadcasts the draft.
        broadcastButton.Click += (_, _) => {
            if (A.Tab == AnnounceTab.Scheduled) A.ScheduleFromDraft();
            else if (A.Status == AnnounceStatus.OnAir) A.Stop();
            else A.Broadcast();
        };
        grid.Children.Add(broadcastButton);

        // The preview button exists only on the instant tab.
        if (A.Tab == AnnounceTab.Instant)
        {
            var preview = new Button { Style = Ui.Style("Outline"), Width = 48, Height = 44, Margin = new Thickness(8, 0, 0, 0), Content = Ui.Glyph("\uE7F6", 17, "TextBrush"), ToolTip = "방송과 똑같은 소리를 미리듣기 장치로 (다시 누르면 멈춤)" };
            preview.Click += (_, _) =>
            {
                // 안내방송 미리듣기가 재생 중이면 멈춘다
                if (engine.Previewer.IsPlaying && engine.Previewer.Kind is string kind && kind.StartsWith("announce:", StringComparison.Ordinal)) engine.Previewer.Stop();
                else A.PreviewDraft();
            };
            Grid.SetColumn(preview, 1);
            grid.Children.Add(preview);
        }
        return grid;
    }

    private void UpdateButton()
    {
        // Returns when no button has been built yet.
        if (broadcastButton is null || broadcastLabel is null) return;
        if (A.Tab == AnnounceTab.Scheduled)
        {
            var date = A.ScheduleDate;
            broadcastLabel.Text = date is { } d ? $"{d:HH:mm}에 방송 예약" : "시간을 넣어 주세요";
            // Needs a linked account, a valid time and speakable text; otherwise the label asks
            // for a time or the button is simply disabled.
            broadcastButton.IsEnabled = Account.IsLinked && date is not null && Announcer.HasSpeech(A.ScheduleDraft);
            broadcastButton.Background = Palette.Brush("AccentBrush");
            // Scheduling never blinks, so any blink left from the instant tab is stopped and
            // opacity reset to 1.
            blink.Stop();
            broadcastButton.Opacity = 1;
            return;
        }

        broadcastButton.Background = Palette.Brush("RedBrush");
        switch (A.Status)
        {
            // Disabled while generating. On air it stays enabled because a click then stops the
            // broadcast; both states blink.
            case AnnounceStatus.Generating:
                broadcastLabel.Text = "목소리 만드는 중…";
                broadcastButton.IsEnabled = false;
                blink.Start(); break;
            case AnnounceStatus.OnAir:
                broadcastLabel.Text = "방송 중 · 누르면 멈춤";
                broadcastButton.IsEnabled = true;
                blink.Start(); break;
            default:
                broadcastLabel.Text = "방송하기";
                // Idle broadcasting needs a linked account and a draft with speakable characters.
                broadcastButton.IsEnabled = Account.IsLinked && Announcer.HasSpeech(A.Draft);
                blink.Stop(); broadcastButton.Opacity = 1; break;
        }
    }

    private void UpdateStatus()
    {
        // A failure takes precedence, then a notice, then preview preparation, and only one
        // message is shown. Failure text shows only while the status is Failed.
        if (A.Status == AnnounceStatus.Failed && A.Failure is { } failure)
        {
            statusLine.Text = failure;
            statusLine.Foreground = Palette.Brush("RedBrush");
            statusLine.Visibility = Visibility.Visible;
        }
        else if (A.Notice is { } notice)
        {
            statusLine.Text = notice;
            statusLine.Foreground = Palette.Brush("OrangeBrush");
            statusLine.Visibility = Visibility.Visible;
        }
        else if (A.PreviewPreparing)
        {
            statusLine.Text = "미리듣기할 목소리를 만드는 중…";
            statusLine.Foreground = Palette.Brush("SecondaryBrush");
            statusLine.Visibility = Visibility.Visible;
        }
        else statusLine.Visibility = Visibility.Collapsed;
    }

    private void UpdateFooter()
    {
        // Rebuilt from scratch each time, so the footer shows either the linked layout or the
        // login layout.
        footer.Children.Clear();
        if (Account.IsLinked)
        {
            var charge = Ui.Button("충전", Account.OpenCharge, style: "Outline");
            DockPanel.SetDock(charge, Dock.Right);
            footer.Children.Add(charge);

            // A null balance shows a checking message. Otherwise the count uses current-culture
            // grouping, for example 12,345.
            var text = Account.Balance is { } b ? $"방송 음성 {b:N0}자 남음" : "방송 음성 남은 글자 확인 중…";
            // The offline note is added to either text.
            if (Account.Offline) text += " · 인터넷 없음";
            footer.Children.Add(Ui.Horizontal(6, Ui.Glyph("\uE8D6", 12, "AccentBrush"), Ui.Text(text, 12.5, "SecondaryBrush")));
        }
        else
        {
            var login = Ui.Button("로그인", () => App.ShowLink(this), style: "Outline");
            DockPanel.SetDock(login, Dock.Right);
            footer.Children.Add(login);
            footer.Children.Add(Ui.Text("방송은 valritia 회원 전용이에요 · 처음 로그인하면 500자 무료 체험", 12.5, "SecondaryBrush"));
        }
    }

    // MARK: - 도우미

    private TextBox TimeBox(string value, int max, Action<string> changed)
    {
        // MaxLength 2 caps the length and the "--" tag is the hint. Digit and range checks happen
        // per keystroke below.
        var box = new TextBox { Style = Ui.Style("Field"), Text = value, Width = 52, TextAlignment = TextAlignment.Center, MaxLength = 2, Tag = "--" };
        TextSize.Fs(box, 18);
        var big = Ui.Large(box);
        big.PreviewTextInput += (_, e) =>
        {
            // Builds the text as it would look after the keystroke by removing the selection, then
            // inserting. With "2" typed and the caret after it, typing "5" gives 25, which the
            // hour box rejects and the minute box accepts.
            var proposed = box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.Text);
            e.Handled = !e.Text.All(char.IsDigit) || !int.TryParse(proposed, out var n) || n > max;
        };
        big.TextChanged += (_, _) => changed(box.Text);
        // The IME is turned off so digits arrive as plain text input, which the check above then
        // sees.
        InputMethod.SetIsInputMethodEnabled(big, false);
        return big;
    }

    private void SaveVoice(Announcement a)
    {
        // Returns silently while any voice is being generated.
        if (A.Status == AnnounceStatus.Generating) return;   // 목소리를 만드는 중에는 저장하지 않는다
        var dialog = new SaveFileDialog
        {
            Title = "방송 음성 파일로 저장",
            FileName = Announcer.VoiceFileName(a.Text),
            DefaultExt = ".wav",
            Filter = "WAV 음성 (*.wav)|*.wav",
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        // Runs only when the user confirmed a path.
        A.SaveVoice(a, dialog.FileName);
    }

    private static void Menu(FrameworkElement target, params (string, Action)[] items)
    {
        // Opens at the mouse pointer, so the menu appears where the right-click happened.
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        foreach (var (title, click) in items)
        {
            // A "-" title becomes a separator and its action is ignored.
            if (title == "-") { menu.Items.Add(new Separator()); continue; }
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }
}
