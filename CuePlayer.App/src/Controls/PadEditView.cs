/*
 * Builds the editor panel for one pad slot on one page: a title bar, a waveform, six value cards
 * and a row of listen, change and reset buttons, or a drop hint when the slot is empty. Edits from
 * the cards and the waveform go through Change, which clamps them, keeps them as an in-memory
 * draft while a drag is running, and writes them to the engine with Pads.SetEdit only when the
 * drag is final. The view follows the pads, the previewer and the UI lock, and redraws everything
 * in Sync. Sync also starts an asynchronous waveform load whenever the slot's file changes or a
 * missing file reappears. Detach removes the three subscriptions and the waveform's own, so a
 * discarded view stops reacting.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CuePlayer.Core;
using Microsoft.Win32;

namespace CuePlayer.App.Controls;

/// <summary>칸 편집 창의 내용물. 임시함과 네모칸에서 연다.</summary>
public sealed class PadEditView : Border, IEditHost {
    readonly CueEngine engine = App.Engine;
    /// <summary>
    /// Together with pageId this names the edited slot; Slot resolves it to null whenever the
    /// engine is showing a different page.
    /// </summary>
    readonly int slotId;
    readonly string pageId;

    readonly EditWaveView wave;
    readonly TextBlock title, lengthText, statusText, listenText, loopState;
    readonly TimeNumber startNum, endNum, fadeInNum, fadeOutNum, gainNum;
    readonly CheckBox loopSwitch;
    readonly Button listen, endListen, reset, change;
    readonly Grid cards;
    readonly StackPanel editor;
    readonly StackPanel empty;

    /// <summary>
    /// Uncommitted values from a drag in progress; while it is null, Shown falls back to Live, the
    /// saved values.
    /// </summary>
    EditValues? draft;
    /// <summary>
    /// Gain is not part of EditValues, so it keeps its own uncommitted drag value here.
    /// </summary>
    double? gainDraft;
    /// <summary>
    /// Stays 0 until a waveform load succeeds; while it is 0, Editable is false and the end-listen
    /// button is disabled.
    /// </summary>
    double duration;
    /// <summary>
    /// LoadWave compares this after its await so that a result for an older path is dropped.
    /// </summary>
    string? loadedPath;
    /// <summary>
    /// Lets Sync start a reload when a file that was missing at load time now exists.
    /// </summary>
    bool loadedExists;
    /// <summary>
    /// Set while Sync writes loopSwitch.IsChecked, so the switch callback does not turn that
    /// programmatic change into a SetEdit.
    /// </summary>
    bool syncing;

    EffectPads Pads => engine.Pads;
    Previewer Pv => engine.Previewer;

    public PadEditView(int slotId, string pageId) {
        this.slotId = slotId;
        this.pageId = pageId;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Background = new SolidColorBrush(MonitorColors.For(Palette.Current).Panel);
        Padding = new Thickness(18);

        var root = new Grid();
        Child = root;

        // 칸이 비었을 때
        empty = new StackPanel { Width = 520, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Center };
        empty.Children.Add(Ui.Text("빈 칸이에요", 14, "TextBrush", true));
        var hint = Ui.Text("효과음 서랍이나 탐색기에서 소리를 이 칸에 끌어다 놓으면 편집할 수 있어요", 12, "SecondaryBrush", wrap: true);
        hint.Margin = new Thickness(0, 6, 0, 10);
        empty.Children.Add(hint);
        var pick = Ui.Button("효과음 서랍 열기", () => { App.Engine.Pads.DrawerTarget = slotId; PadDrawerWindow.Open(); });
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        empty.Children.Add(pick);
        root.Children.Add(empty);

        editor = new StackPanel { Width = 724 };
        root.Children.Add(editor);

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        lengthText = Ui.Text("", 12, "SecondaryBrush");
        DockPanel.SetDock(lengthText, Dock.Right);
        bar.Children.Add(lengthText);
        title = Ui.Text("", 14, "TextBrush", true);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        bar.Children.Add(title);
        editor.Children.Add(bar);

        wave = new EditWaveView(this) { Height = 168 };
        editor.Children.Add(wave);

        // 숫자 카드
        cards = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Six equal star columns, one card each.
        for (var i = 0; i < 6; i++) cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Start ranges from 0 up to End - 0.1, so it stays at least 0.1 s before the end; for
        // example, End 5 gives a maximum of 4.9.
        startNum = new TimeNumber(() => Shown.Start, (v, f) => { var x = Shown; x.Start = v; Change(x, f); },
                                  () => (0, Math.Max(Shown.End - 0.1, 0)));
        // The upper bound uses Math.Max so that it never falls below the lower bound when duration
        // is 0 or shorter than Start + 0.1.
        endNum = new TimeNumber(() => Shown.End, (v, f) => { var x = Shown; x.End = v; Change(x, f); },
                                () => (Shown.Start + 0.1, Math.Max(duration, Shown.Start + 0.1)));
        fadeInNum = new TimeNumber(() => Shown.FadeIn, (v, f) => { var x = Shown; x.FadeIn = v; Change(x, f); },
                                   () => (0, Shown.MaxFadeIn), seconds: true);
        fadeOutNum = new TimeNumber(() => Shown.FadeOut, (v, f) => { var x = Shown; x.FadeOut = v; Change(x, f); },
                                    () => (0, Shown.MaxFadeOut), seconds: true);
        // A non-final drag only stores gainDraft; the final value clears it and is saved, with a
        // magnitude under 0.05 snapped to 0 (0.03 dB → 0). Range is -20 to 10 dB.
        gainNum = new TimeNumber(() => gainDraft ?? Slot?.Edit.GainDB ?? 0, (v, f) => {
            if (!f) gainDraft = v;
            else {
                gainDraft = null;
                if (Slot is { } s) Pads.SetEdit(s.Id, s.Edit with { GainDB = Math.Abs(v) < 0.05 ? 0 : v });
            }
        }, () => (-20, 10), dB: true);

        // Loop has no draft stage and is written to the slot at once; the callback is ignored
        // during Sync or when there is no slot.
        loopSwitch = Ui.Switch(false, on => {
            if (syncing || Slot is not { } s) return;
            Pads.SetEdit(s.Id, s.Edit with { Loop = on });
        });
        loopSwitch.ToolTip = "켜면 다시 누를 때까지 시작~끝을 되풀이해요 (드럼롤 · 긴장 배경)";
        loopSwitch.VerticalAlignment = VerticalAlignment.Center;
        loopState = TextSize.Fs(new TextBlock { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                                                Margin = new Thickness(8, 0, 0, 0) }, 11.5);
        var loopRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        loopRow.Children.Add(loopSwitch);
        loopRow.Children.Add(loopState);

        // 한 줄의 여섯 카드 — 반복은 맨 끝
        AddCard(0, "시작", startNum);
        AddCard(1, "끝", endNum);
        AddCard(2, "페이드 인", fadeInNum);
        AddCard(3, "페이드 아웃", fadeOutNum);
        AddCard(4, "음량", gainNum);
        AddCard(5, "반복", loopRow, MonitorColors.Purple);   // 보랏빛 점
        editor.Children.Add(cards);

        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        // Acts as a toggle: it stops the preview if this slot's track is the one playing,
        // otherwise it plays from the shown start.
        listen = Ui.Button("", () => {
            if (Pv.IsPreviewing(Track)) Pv.Stop();
            else Listen(Shown.Start);
        });
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var headIcon = Ui.Glyph("\ue7f6", 13, "TextBrush");
        headIcon.Margin = new Thickness(0, 1, 7, 0); headIcon.VerticalAlignment = VerticalAlignment.Center;
        listenText = TextSize.Fs(new TextBlock { Text = "PFL 미리듣기", VerticalAlignment = VerticalAlignment.Center }, 13);
        content.Children.Add(headIcon);
        content.Children.Add(listenText);
        listen.Content = content;

        // For example, Start 0, End 20 and FadeOut 2 give 15; Math.Max keeps the result from going
        // before Start, so End 4 and FadeOut 2 (-1) give Start.
        endListen = Ui.Button("끝 부분 듣기", () => {
            // 페이드 아웃 앞 3초부터 듣는다
            Listen(Math.Max(Shown.Start, Shown.End - Shown.FadeOut - 3));
        });
        endListen.Margin = new Thickness(8, 0, 0, 0);
        // 시작·끝·페이드·음량·반복을 모두 지운다
        reset = Ui.Button("원래대로", () => {
            if (MessageBox.Show(Window.GetWindow(this), "이 칸의 시작 · 끝 · 페이드 · 음량 · 반복을 모두 지울까요?", "칸 편집 지우기",
                                MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // The draft is dropped first so that Shown reflects the cleared edit rather than a
            // leftover drag.
            draft = null;
            Pads.SetEdit(slotId, PadEdit.None);
        });
        // 소리 바꾸기 — 서랍에서 고를지 내 파일로 고를지 고른다
        change = Ui.Button("소리 바꾸기", () => { });
        // A new menu is built on every click, placed above the button.
        change.Click += (_, _) => {
            var menu = new ContextMenu { PlacementTarget = change, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
            var fromDrawer = new MenuItem { Header = "효과음 서랍에서…" };
            fromDrawer.Click += (_, _) => { App.Engine.Pads.DrawerTarget = slotId; PadDrawerWindow.Open(); };
            var fromFile = new MenuItem { Header = "내 파일…" };
            fromFile.Click += (_, _) => {
                var dialog = new OpenFileDialog {
                    Title = $"{Pads.Page.Name} 칸에 넣을 소리",
                    Filter = "음악 파일|*.mp3;*.m4a;*.aac;*.wav;*.aif;*.aiff;*.flac;*.mp4|모든 파일|*.*"
                };
                // The slot is reassigned only when the dialog returns true; Sync's path check then
                // loads the new waveform.
                if (dialog.ShowDialog(Window.GetWindow(this)) == true) Pads.Assign(slotId, dialog.FileName);
            };
            menu.Items.Add(fromDrawer);
            menu.Items.Add(fromFile);
            menu.IsOpen = true;
        };
        change.Margin = new Thickness(8, 0, 0, 0);

        // Both listen buttons dock left; change is added before reset, so change takes the outer
        // right edge, and statusText, added last, fills the remaining middle.
        DockPanel.SetDock(listen, Dock.Left);
        DockPanel.SetDock(endListen, Dock.Left);
        DockPanel.SetDock(change, Dock.Right);
        DockPanel.SetDock(reset, Dock.Right);
        statusText = Ui.Text("", 12, "SecondaryBrush");
        statusText.Margin = new Thickness(10, 0, 8, 0);
        row.Children.Add(listen);
        row.Children.Add(endListen);
        row.Children.Add(change);
        row.Children.Add(reset);
        row.Children.Add(statusText);
        editor.Children.Add(row);

        // 파형 조작법 안내 한 줄
        var help = Ui.Text("끌기: 시작 · 끝 선, 위쪽 왼쪽 점 = 페이드 인 · 오른쪽 점 = 페이드 아웃   파형 누르기: 그 자리부터 헤드폰(PFL)으로   숫자: 위아래로 끌기 · 두 번 클릭해 입력",
                           10, "SecondaryBrush");
        help.Margin = new Thickness(0, 10, 0, 0);
        editor.Children.Add(help);

        Pads.PropertyChanged += OnPads;
        Pv.PropertyChanged += OnPreview;
        App.Ui.PropertyChanged += OnUi;
        Sync();
    }

    /// <summary>
    /// Puts one labelled card into column col, with an optional coloured dot before the label;
    /// every column except the first gets a 6-pixel left gap.
    /// </summary>
    void AddCard(int col, string name, UIElement content, Color? dot = null) {
        var body = new StackPanel();
        var label = TextSize.Fs(new TextBlock {
            Text = name, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("SecondaryBrush"), Height = 18
        }, 10.5);
        if (dot is { } c) {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Height = 18 };
            head.Children.Add(new System.Windows.Shapes.Ellipse {
                Width = 7, Height = 7, Fill = new SolidColorBrush(c), Margin = new Thickness(0, 4, 5, 0),
                VerticalAlignment = VerticalAlignment.Top
            });
            head.Children.Add(label);
            body.Children.Add(head);
        } else body.Children.Add(label);
        body.Children.Add(content);
        var card = new Border {
            Background = new SolidColorBrush(MonitorColors.EqCard), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8), MinHeight = 64,
            Margin = new Thickness(col == 0 ? 0 : 6, 0, 0, 0), Child = body
        };
        Grid.SetColumn(card, col);
        cards.Children.Add(card);
    }

    /// <summary>
    /// Returns null both when the engine has switched to another page and when no slot has this id,
    /// so every member treats those cases like an empty slot.
    /// </summary>
    EffectPads.Slot? Slot => Pads.Page.Id == pageId ? Pads.Slots.FirstOrDefault(s => s.Id == slotId) : null;

    #region IEditHost

    public double Duration => duration;
    public bool OnAir => false;          // 네모칸은 놓기가 없다
    public double OnAirPosition => 0;
    /// <summary>
    /// Editing needs an unlocked UI, a known duration and a filled slot.
    /// </summary>
    public bool Editable => !App.Ui.Locked && duration > 0 && Slot is { IsEmpty: false };
    public bool LoopEditable => false;
    /// <summary>
    /// Falls back to an empty Track, so that IsPreviewing and the waveform always have a track to
    /// compare.
    /// </summary>
    public Track Track => Slot is { } s ? Pads.PreviewTrack(s) ?? new Track("", "", "") : new Track("", "", "");

    /// <summary>저장된 값 — 칸 길이와 묶어서 잰다.</summary>
    public EditValues Live {
        get {
            var e = Slot?.Edit ?? PadEdit.None;
            var end = Math.Min(e.End ?? duration, duration > 0 ? duration : double.PositiveInfinity);
            var (i, o) = EditValues.FitFades(e.FadeIn, e.FadeOut, end - e.Start);
            // Fades are refitted to the clip length; the loop range is set only when looping is on
            // and the clip is longer than 0.5 s. For example, duration 10, Start 2 and End null
            // give end 10 and a loop range of (2, 10).
            return new EditValues(e.Start, end, i, o, e.Loop && end > e.Start + 0.5 ? (e.Start, end) : null);
        }
    }

    public EditValues Shown => draft ?? Live;

    /// <summary>
    /// Clamps End into [0.1, file end] and Start into [0, End - 0.1], then fits non-negative fades
    /// to the length. For example, duration 10 with End 12 and Start 11 gives End 10 and Start 9.9.
    /// </summary>
    public void Change(EditValues v, bool final) {
        if (!Editable || Slot is not { } s) return;
        var end = duration > 0 ? duration : Math.Max(v.End, 0.2);
        v.End = Math.Min(Math.Max(v.End, 0.1), end);
        v.Start = Math.Min(Math.Max(v.Start, 0), Math.Max(v.End - 0.1, 0));
        (v.FadeIn, v.FadeOut) = EditValues.FitFades(Math.Max(v.FadeIn, 0), Math.Max(v.FadeOut, 0), v.End - v.Start);
        v = new EditValues(v.Start, v.End, v.FadeIn, v.FadeOut, s.Edit.Loop && v.End - v.Start > 0.5 ? (v.Start, v.End) : null);
        // Mid-drag values only redraw the view; nothing reaches the engine.
        if (!final) { draft = v; Sync(); return; }
        draft = null;
        // Tiny values snap to 0, and an end within 0.05 s of the file end is stored as null; for
        // example, 9.97 on a 10 s file becomes null, so the end keeps following the file.
        var e = s.Edit with {
            Start = v.Start < 0.005 ? 0 : v.Start,
            End = v.End < end - 0.05 ? v.End : null,
            FadeIn = v.FadeIn < 0.005 ? 0 : v.FadeIn,
            FadeOut = v.FadeOut < 0.005 ? 0 : v.FadeOut,
        };
        // Record equality means SetEdit is called only when a field actually differs.
        if (e != s.Edit) Pads.SetEdit(s.Id, e);
        Sync();
    }

    public void Listen(double from) {
        // Negative positions start from 0; nothing plays when there is no slot or no preview
        // track.
        if (Slot is { } s && Pads.PreviewTrack(s) is { } t) Pv.PlayFrom(t, Math.Max(from, 0));
    }
    #endregion

    async Task LoadWave(string path) {
        loadedPath = path;
        loadedExists = File.Exists(path);   // 끊어진 칸이 다시 살아나면 다시 받는다
        // Clears duration and peaks first, so the view shows an unloaded state and editing stays
        // off until the load ends.
        duration = 0;
        wave.Peaks = null;
        wave.Failed = false;
        var r = await EditWave.Load(path);
        // A newer load has replaced loadedPath in the meantime, so this result is stale.
        if (loadedPath != path) return;
        // A null result marks the waveform as failed, and duration stays 0.
        if (r is (var p, var d)) { wave.Peaks = p; duration = d; } else wave.Failed = true;
        Sync();
    }

    void OnPads(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // 칸을 옮겼으면 여기 소리의 시작 · 끝은 다른 소리의 것이다
        if (Pads.Page.Id != pageId) { Window.GetWindow(this)?.Close(); return; }
        // An empty property name is the usual signal that everything changed, so it also triggers
        // a full Sync.
        if (e.PropertyName is nameof(EffectPads.Slots) or nameof(EffectPads.Playing) or nameof(EffectPads.Pages) or "") Sync();
    }

    void OnPreview(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        // Playhead moves repaint only the playheads, not the whole panel.
        if (e.PropertyName == nameof(Previewer.Position)) wave.InvalidatePlayheads();
        else Sync();
    }

    void OnUi(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(UiState.Locked)) Sync();
    }

    /// <summary>새 창을 띄울 때 남겨 둔 이전 창의 구독을 즉시 뗀다.</summary>
    public void Detach() {
        Pads.PropertyChanged -= OnPads;
        Pv.PropertyChanged -= OnPreview;
        App.Ui.PropertyChanged -= OnUi;
        wave.Detach();
    }

    /// <summary>
    /// Refreshes every visible part from the slot, the draft and the engine state; it is called
    /// after each change and from each event handler.
    /// </summary>
    void Sync() {
        var s = Slot;
        var filled = s is { IsEmpty: false };
        empty.Visibility = filled ? Visibility.Collapsed : Visibility.Visible;
        editor.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
        // An empty slot shows only the hint and needs none of the updates below.
        if (!filled || s == null) return;

        // Reloads when the slot now points at another file, or when its file was missing and has
        // since appeared.
        if (s.Path != loadedPath || (!loadedExists && File.Exists(s.Path))) _ = LoadWave(s.Path);
        // Positions up to 9 show as that digit and higher ones as "."; a slot with no position
        // shows nothing.
        var pos = Pads.PositionOf(s.Id); string pcKey = pos is int p ? (p <= 9 ? $"{p}" : ".") : "";
        title.Text = $"{Pads.Page.Name} · {pcKey}  {s.Name}";
        var v = Shown;
        // 재생 중인 칸 — 바꾼 값은 다음부터라는 줄
        if (Pads.Playing.Contains(s.Id)) {
            lengthText.Text = "지금 나오는 칸이에요 · 바꾼 값은 다음에 누를 때부터";
            lengthText.Foreground = Palette.Brush("OrangeBrush");
            lengthText.FontWeight = FontWeights.SemiBold;
        } else {
            lengthText.Text = duration <= 0 ? "" : "원래 " + EditValues.Clock(duration) + "   "
                              + (s.Edit.Loop ? "· 다시 누를 때까지 반복" : "· 나가는 길이 " + EditValues.Clock(Math.Max(v.End - v.Start, 0)));
            lengthText.Foreground = Palette.Brush("SecondaryBrush");
            lengthText.FontWeight = FontWeights.Normal;
        }

        // Each number re-reads its getter, so the cards show the current draft or saved values.
        foreach (var n in new[] { startNum, endNum, fadeInNum, fadeOutNum, gainNum }) n.Sync();
        // 되풀이에는 페이드 아웃이 없다(멈출 때가 설정의 '멈출 때' 페이드) — 흐리게
        fadeOutNum.Opacity = s.Edit.Loop ? 0.4 : 1;
        fadeOutNum.ToolTip = s.Edit.Loop ? "반복 칸은 멈출 때 설정의 '멈출 때' 페이드로 꺼져요" : "위아래로 끌기 · Alt 미세 조절 · 두 번 클릭해 입력";
        syncing = true;
        loopSwitch.IsChecked = s.Edit.Loop;
        syncing = false;
        loopState.Text = s.Edit.Loop ? "켜짐" : "꺼짐";
        loopState.Foreground = s.Edit.Loop ? new SolidColorBrush(MonitorColors.PurpleLight) : Palette.Brush("SecondaryBrush");
        // Cards are disabled and dimmed whenever Editable is false, for example while locked or
        // before the length is known.
        cards.IsEnabled = Editable;
        cards.Opacity = Editable ? 1 : 0.6;

        listenText.Text = Pv.IsPreviewing(Track) ? "PFL 멈춤" : "PFL 미리듣기";
        endListen.IsEnabled = duration > 0 && !s.Edit.Loop;   // 되풀이는 끝 부분을 듣지 않는다
        reset.IsEnabled = !App.Ui.Locked && !s.Edit.IsEmpty;
        change.IsEnabled = !App.Ui.Locked;
        // A preview error takes priority over the lock message.
        if (Pv.Error is { } rerr) { statusText.Text = rerr; statusText.Foreground = Palette.Brush("OrangeBrush"); }
        else if (App.Ui.Locked) { statusText.Text = "잠금 중에는 바꿀 수 없어요"; statusText.Foreground = Palette.Brush("SecondaryBrush"); }
        else statusText.Text = "";

        // Repaints both the waveform and its playheads with the new values.
        wave.InvalidateVisual();
        wave.InvalidatePlayheads();
    }
}
