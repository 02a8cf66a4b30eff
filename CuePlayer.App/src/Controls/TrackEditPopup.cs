using System;
using System.Windows;
using System.Windows.Controls;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

// 곡 하나를 손보는 자리 — 파형(시작 · 끝) · 페이드 인 · 아웃 · 반복 구간 + 숫자칸,
// 지금 나오는 곡이면 곧바로 반영돼요.
public static class TrackEditPopup
{
    /// <summary>
    /// Holds the editor built by a renderOnly call to Show in place of a popup; each such call
    /// replaces the previous one.
    /// </summary>
    internal static FrameworkElement RenderedContent;
    /// <summary>
    /// When this has a value, OnAir reports true and OnAirPosition returns it in place of the
    /// player clock.
    /// </summary>
    internal static double? RenderOnAirAt;

    /// <summary>
    /// Builds a fresh TrackEditView on every call; with renderOnly it returns before any popup is
    /// opened.
    /// </summary>
    public static void Show(FrameworkElement target, Track track, bool renderOnly = false)
    {
        var editor = new TrackEditView(track);
        if (renderOnly)
        {
            RenderedContent = editor;
            return;
        }
        // The editor's Detach is handed to GainPopup.ShowSide as its last argument, next to the
        // editor itself.
        GainPopup.ShowSide(target, track, "곡 편집", editor, null, editor.Detach);
    }
}

public sealed class TrackEditView : Border, IEditHost
{
    readonly Track track;
    public Track Track => track;
    readonly CueEngine engine = App.Engine;
    Player P => engine.Player;
    Previewer Pv => engine.Previewer;

    readonly EditWaveView wave;
    readonly TextBlock lengthText, statusText, listenText;
    readonly TimeNumber startNum, endNum, fadeInNum, fadeOutNum, loopStartNum, loopEndNum;
    readonly StackPanel loopValues;
    readonly Button loopAdd, listen, endListen, reset, save;
    readonly Grid cards;
    EditValues? draft;          // 누르는 동안의 값 — 놓는 순간 한 번에 반영해요
    /// <summary>
    /// Starts from the library's stored length, or 0 when that is unknown, and is replaced by the
    /// decoded length once LoadWave finishes.
    /// </summary>
    double duration;

    public TrackEditView(Track track)
    {
        this.track = track;
        var colors = MonitorColors.For(Palette.Current);
        Background = new System.Windows.Media.SolidColorBrush(colors.Panel);
        Padding = new Thickness(18);
        // A 0 here makes Editable false, so the cards stay disabled until the wave load supplies a
        // length.
        duration = engine.Library.Duration(track.Path) ?? 0;
        var stack = new StackPanel { Width = 724 };
        Child = stack;

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        lengthText = Ui.Text("", 12, "SecondaryBrush");
        DockPanel.SetDock(lengthText, Dock.Right);
        head.Children.Add(lengthText);
        head.Children.Add(Ui.Text(track.Title, 14, "TextBrush", true));
        stack.Children.Add(head);

        wave = new EditWaveView(this) { Height = 196 };
        stack.Children.Add(wave);

        cards = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Four equal star columns for start, end and the two fades, plus a fixed 196-wide column
        // for the loop card.
        for (var i = 0; i < 5; i++)
            cards.ColumnDefinitions.Add(new ColumnDefinition
                { Width = i == 4 ? new GridLength(196) : new GridLength(1, GridUnitType.Star) });
        // Each TimeNumber gets a getter, a setter taking (value, final) that edits one field of
        // Shown and sends it to Change, and a range function; start stays at least 1 s before end,
        // so End 180 gives a start range of 0 to 179.
        startNum = new TimeNumber(() => Shown.Start, (v, final) => { var s = Shown; s.Start = v; Change(s, final); },
            () => (0, Math.Max(Shown.End - 1, 0)));
        // Math.Max keeps the upper bound from dropping below the lower one when duration is 0 or
        // short: duration 0 and Start 0 give (1, 1).
        endNum = new TimeNumber(() => Shown.End, (v, final) => { var s = Shown; s.End = v; Change(s, final); },
            () => (Shown.Start + 1, Math.Max(duration, Shown.Start + 1)));
        // Fade limits come from EditValues, and only the two fade fields pass seconds: true.
        fadeInNum = new TimeNumber(() => Shown.FadeIn, (v, final) => { var s = Shown; s.FadeIn = v; Change(s, final); },
            () => (0, Shown.MaxFadeIn), seconds: true);
        fadeOutNum = new TimeNumber(() => Shown.FadeOut, (v, final) => { var s = Shown; s.FadeOut = v; Change(s, final); },
            () => (0, Shown.MaxFadeOut), seconds: true);
        // With no loop, the setter does nothing and the range collapses to (0, 0); with Start 10
        // and loop (60, 90), loop start may move from 10 to 89.5.
        loopStartNum = new TimeNumber(() => Shown.Loop?.Item1 ?? 0, (v, final) => { if (Shown.Loop is var r && r.HasValue) { var s = Shown; s.Loop = (v, r.Value.Item2); Change(s, final); } },
            () => Shown.Loop is var r && r.HasValue ? (Shown.Start, Math.Max(r.Value.Item2 - 0.5, Shown.Start)) : (0, 0));
        // Loop end runs from 0.5 s after loop start up to the track End; with loop (60, 90) and
        // End 200 the range is 60.5 to 200.
        loopEndNum = new TimeNumber(() => Shown.Loop?.Item2 ?? 0, (v, final) => { if (Shown.Loop is var r && r.HasValue) { var s = Shown; s.Loop = (r.Value.Item1, v); Change(s, final); } },
            () => Shown.Loop is var r && r.HasValue ? (r.Value.Item1 + 0.5, Math.Max(Shown.End, r.Value.Item1 + 0.5)) : (0, 0));
        AddCard(0, "시작", startNum);
        AddCard(1, "끝", endNum);
        AddCard(2, "페이드 인", fadeInNum);
        AddCard(3, "페이드 아웃", fadeOutNum);

        // 반복 구간 — 정해져 있으면 시작 · 끝을 손봐요, 없으면 넣기 단추
        loopValues = new StackPanel { Orientation = Orientation.Horizontal };
        loopValues.Children.Add(loopStartNum);
        loopValues.Children.Add(TextSize.Fs(new TextBlock
            { Text = "~", Foreground = Palette.Brush("SecondaryBrush"), Margin = new Thickness(5, 2, 5, 0) }, 16));
        loopValues.Children.Add(loopEndNum);
        var loopOff = new Button
        {
            Style = Ui.Style("Plain"),
            Content = Ui.Glyph("\uE711", 11, "SecondaryBrush"),
            ToolTip = "반복 구간 빼기",
        };
        loopOff.Margin = new Thickness(8, 0, 0, 0);
        loopOff.VerticalAlignment = VerticalAlignment.Center;
        // Removing the loop commits at once with final = true, with no draft stage.
        loopOff.Click += (_, _) =>
        {
            var s = Shown;
            s.Loop = null;
            Change(s, true);
        };
        loopValues.Children.Add(loopOff);
        // The new loop covers the middle third of the played span: Start 0 and End 180 give (60,
        // 120).
        loopAdd = Ui.Button("넣기", () =>
        {
            var s = Shown;
            var len = s.End - s.Start;
            var center = s.Start + len / 3;
            s.Loop = (center, s.Start + len * 2 / 3);
            Change(s, true);
        }, true, "Outline");
        loopAdd.HorizontalAlignment = HorizontalAlignment.Left;
        // loopValues and loopAdd share one cell, and Sync makes exactly one of them visible
        // depending on whether a loop exists.
        var loopCard = new Grid();
        loopCard.Children.Add(loopValues);
        loopCard.Children.Add(loopAdd);
        AddCard(4, "반복 구간", loopCard, MonitorColors.Purple);
        stack.Children.Add(cards);

        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = true };
        listen = Ui.Button("", () =>
        {
            // 듣고 있으면 멈춰요
            if (Pv.IsPreviewing(track)) { Pv.Stop(); return; }
            Listen(Shown.Start);
        }, true, "Outline");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var listenIcon = Ui.Glyph("\uE7F6", 13, "TextBrush");
        listenIcon.Margin = new Thickness(0, 1, 7, 0);
        listenIcon.VerticalAlignment = VerticalAlignment.Center;
        listenText = TextSize.Fs(new TextBlock { Text = "PFL 미리듣기", VerticalAlignment = VerticalAlignment.Center }, 13);
        panel.Children.Add(listenIcon);
        panel.Children.Add(listenText);
        listen.Content = panel;
        // Starts 4 s before the fade-out begins but never before Start: End 200 and FadeOut 3 give
        // 193.
        endListen = Ui.Button("끝 부분 듣기", () => Listen(Math.Max(Shown.Start, Shown.End - Shown.FadeOut - 4)), true, "Outline");
        endListen.ToolTip = "끝나기 몇 초 전부터 들어 봐요 (페이드 아웃 확인)";
        endListen.Margin = new Thickness(8, 0, 0, 0);
        reset = Ui.Button("원래대로", () =>
        {
            if (System.Windows.MessageBox.Show(Window.GetWindow(this), "이 곡의 시작 · 끝 · 페이드 · 반복 구간을 모두 지울까요?",
                    "곡 편집 지우기", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Clearing both edit and loop and dropping the draft makes Shown fall back to the
            // player's values on the following Sync.
            P.ClearEdit(track);
            P.ClearLoop(track);
            draft = null;
            Sync();
        }, true, "Outline");
        save = Ui.Button("편집대로 저장…", () =>
        {
            // PlayRange is set on the shared queue before the convert window opens; the button is
            // enabled only when the track file is not Missing.
            ConvertQueue.Shared.PlayRange = true;
            ConvertWindow.Open([track.Path]);
        }, !track.Missing, "Outline");
        save.ToolTip = "시작 · 끝 지점 사이만, 페이드도 넣어 새 파일로 저장해요 (원본은 그대로)";
        save.Margin = new Thickness(8, 0, 0, 0);
        // Docked children take space in add order, so listen and endListen sit left, save takes
        // the far right with reset beside it, and statusText fills what is left.
        DockPanel.SetDock(listen, Dock.Left);
        DockPanel.SetDock(endListen, Dock.Left);
        DockPanel.SetDock(save, Dock.Right);
        DockPanel.SetDock(reset, Dock.Right);
        statusText = Ui.Text("", 12, "SecondaryBrush");
        statusText.Margin = new Thickness(10, 0, 8, 0);
        bar.Children.Add(listen);
        bar.Children.Add(endListen);
        bar.Children.Add(save);
        bar.Children.Add(reset);
        bar.Children.Add(statusText);
        stack.Children.Add(bar);
        var help = Ui.Text("끌기: 시작 · 끝 선, 위쪽 점 = 페이드, 맨 위 띠 = 반복 구간   파형 누르기: 그 자리부터 PFL   숫자: 위아래로 끌기 · 두 번 클릭해 입력", 10, "SecondaryBrush");
        help.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(help);

        // These three subscriptions are undone in Detach and must stay paired with it.
        P.PropertyChanged += OnPlayer;
        Pv.PropertyChanged += OnPreview;
        App.Ui.PropertyChanged += OnUi;
        // The wave loads without being awaited, so the first Sync uses the library duration and
        // LoadWave syncs again when it completes.
        _ = LoadWave();
        Sync();
    }

    void AddCard(int col, string title, UIElement content, System.Windows.Media.Color? dot = null)
    {
        var stack = new StackPanel();
        // 제목은 카드마다 같은 높이로 묶어요
        var head = TextSize.Fs(new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("SecondaryBrush"), Height = 18,
        }, 10.5);
        // The dot row has the same 18 height as a plain title, so card contents line up across
        // columns.
        if (dot != null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 18 };
            row.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 7, Height = 7,
                Fill = new System.Windows.Media.SolidColorBrush(dot.Value),
                Margin = new Thickness(0, 4, 5, 0), VerticalAlignment = VerticalAlignment.Top,
            });
            row.Children.Add(head);
            stack.Children.Add(row);
        }
        else stack.Children.Add(head);
        stack.Children.Add(content);
        var card = new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(MonitorColors.EqCard),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8),
            MinHeight = 64, Margin = new Thickness(col == 0 ? 0 : 6, 0, 0, 0), Child = stack,
        };
        Grid.SetColumn(card, col);
        cards.Children.Add(card);
    }

    async System.Threading.Tasks.Task LoadWave()
    {
        // A null result marks the wave as Failed; a success replaces both the peaks and the
        // duration.
        var wave_ = await EditWave.Load(track.Path);
        if (wave_ != null)
        {
            var (peaks, d) = wave_.Value;
            wave.Peaks = peaks;
            duration = d;
        }
        else
        {
            wave.Failed = true;
        }
        Sync();
    }

    public double Duration => duration;
    /// <summary>
    /// True under the render override, or when the player's current track has the same path
    /// (compared by PathKey.Same) and is playing.
    /// </summary>
    public bool OnAir => TrackEditPopup.RenderOnAirAt.HasValue
        || (P.Current is { } c && PathKey.Same(c.Path, track.Path) && P.IsPlaying);
    public double OnAirPosition => TrackEditPopup.RenderOnAirAt ?? P.Clock.Position;
    public bool Editable => !App.Ui.Locked && duration > 0;
    public bool LoopEditable => true;

    public EditValues Live
    {
        get
        {
            var d = duration;
            var start = P.StartPoint(track);
            // The out point, or the duration if there is none, is capped by a known duration; when
            // d is 0 the cap is infinity, so the out point passes unchanged. Out 300 with d 240
            // gives 240.
            var end = Math.Min(P.OutPoint(track) ?? d, d > 0 ? d : double.PositiveInfinity);
            (double A, double B)? loop = null;
            // The player's loop range wins; otherwise a preview shape's loop start counts only
            // when the loop, ending at its LoopEnd or the track end, is longer than 0.5 s. ls 100
            // with end 180 gives (100, 180), while ls 179.8 gives no loop.
            if (P.LoopRange(track) is { } lr) loop = lr;
            else if (P.PreviewShapeOf(track) is { } ps && ps.LoopStart is { } ls
                && (ps.LoopEnd ?? end) > ls + 0.5) loop = (ls, ps.LoopEnd ?? end);
            // Stored fades are fitted into the played length end − start.
            var (fi, fo) = EditValues.FitFades(P.FadeIn(track), P.FadeOut(track), end - start);
            return new EditValues(start, end, fi, fo, loop);
        }
    }
    /// <summary>
    /// During a drag the draft is shown; otherwise values are read fresh from the player each time.
    /// </summary>
    public EditValues Shown => draft ?? Live;

    public void Change(EditValues v, bool final)
    {
        // Ignored when locked or when the length is unknown.
        if (!Editable) return;
        v = v.Clamped(duration);
        // 지금 나오는 곡은 끝을 조금 앞으로는 못 당겨요
        if (OnAir && Math.Abs(v.End - Live.End) > 0.005)
            v = v with { End = Math.Max(v.End, Math.Min(P.Clock.Position + 2, duration)) };
        // Intermediate values only update the draft and the display; the player is touched only on
        // the final value.
        if (!final) { draft = v; Sync(); return; }
        draft = null;
        Commit(v);
        Sync();
    }

    void Commit(EditValues v)
    {
        // Each group is compared with Live so that unchanged marks, fades or loops are not resent.
        var live = Live;
        // Player 의 끝 정하기가 "원본 끝과 1/20초 안이면 놓기"라 — 끝에 닿으면 비워 보내요
        if (Math.Abs(v.Start - live.Start) > 0.005 || Math.Abs(v.End - live.End) > 0.005)
            P.SetMarks(track, v.Start, v.End >= duration - 0.05 ? null : v.End);
        if (Math.Abs(v.FadeIn - live.FadeIn) > 0.005 || Math.Abs(v.FadeOut - live.FadeOut) > 0.005)
        {
            // The default fade-out is 1 s for a trimmed end and 0 at the file end, and a value
            // within 0.05 of that default is sent as null: a trimmed end with 1.02 gives null.
            var outFull = v.End < duration - 0.05 ? 1d : 0;
            P.SetFades(track, v.FadeIn, Math.Abs(v.FadeOut - outFull) < 0.05 ? null : v.FadeOut);
        }
        // Equals on the nullable tuple compares by value, so an unchanged loop is not resent.
        if (!Equals(v.Loop, live.Loop)) P.SetLoop(track, v.Loop);
    }

    /// <summary>
    /// Negative start positions are raised to 0 before previewing.
    /// </summary>
    public void Listen(double from) => Pv.PlayFrom(track, Math.Max(from, 0));

    /// <summary>
    /// Resyncs only for these player properties.
    /// </summary>
    void OnPlayer(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName is nameof(Player.HasEdit) or nameof(Player.HasMarks) or
        nameof(Player.HasLoop) or nameof(Player.Current) or nameof(Player.IsPlaying)) Sync(); }
    void OnPreview(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // 미리듣기 막대는 틱마다 올라가요 — 선만 다시 그려요 (카드 값 글자 다시 만들기 방지)
        if (e.PropertyName == nameof(Previewer.Position)) wave.InvalidatePlayheads();
        else Sync();
    }
    void OnUi(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == "Locked") Sync(); }

    /// <summary>
    /// Forwards the interface event to this element's own Unloaded.
    /// </summary>
    event RoutedEventHandler IEditHost.Unloaded { add => Unloaded += value; remove => Unloaded -= value; }

    /// <summary>
    /// Removes the constructor's three handlers and detaches the wave; until this runs, the player,
    /// previewer and UI objects hold references to this view through their handlers.
    /// </summary>
    public void Detach()
    {
        P.PropertyChanged -= OnPlayer;
        Pv.PropertyChanged -= OnPreview;
        App.Ui.PropertyChanged -= OnUi;
        wave.Detach();
    }

    void Sync()
    {
        // Reads Shown, so drafted values appear while a drag is in progress.
        var v = Shown;
        if (OnAir)
        {
            lengthText.Text = "지금 나오는 곡이에요 · 바꾸면 바로 반영돼요";
            lengthText.Foreground = Palette.Brush("OrangeBrush");
            lengthText.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // Empty while the length is unknown; otherwise the original length plus either a loop
            // note or the output length End − Start, so 10 to 190 shows 180 seconds.
            lengthText.Text = duration <= 0 ? "" : "원래 " + EditValues.Clock(duration)
                + "   " + (v.Loop is {} ? "· 반복 구간에서 계속 돌아요" : "· 나가는 길이 " + EditValues.Clock(Math.Max(v.End - v.Start, 0)));
            lengthText.Foreground = Palette.Brush("SecondaryBrush");
            lengthText.FontWeight = FontWeights.Normal;
        }
        foreach (var n in new[] { startNum, endNum, fadeInNum, fadeOutNum, loopStartNum, loopEndNum }) n.Sync();
        loopValues.Visibility = v.Loop == null ? Visibility.Collapsed : Visibility.Visible;
        loopAdd.Visibility = v.Loop == null ? Visibility.Visible : Visibility.Collapsed;
        // A loop can be added only when the played span is at least 2 s.
        loopAdd.IsEnabled = Editable && v.End - v.Start >= 2;
        cards.IsEnabled = Editable;
        cards.Opacity = Editable ? 1 : 0.6;
        listenText.Text = Pv.IsPreviewing(track) ? "PFL 멈춤" : "PFL 미리듣기";
        endListen.IsEnabled = duration > 0;
        // Reset needs the UI unlocked and the player to hold an edit or a loop for this track.
        reset.IsEnabled = !App.Ui.Locked && (P.HasEdit(track) || P.HasLoop(track));
        // A previewer error takes priority over the lock message.
        if (Pv.Error is { } err)
        { statusText.Text = err; statusText.Foreground = Palette.Brush("OrangeBrush"); }
        else if (App.Ui.Locked)
        { statusText.Text = "잠금 중에는 바꿀 수 없어요"; statusText.Foreground = Palette.Brush("SecondaryBrush"); }
        else statusText.Text = "";
        // Both the full wave and the playhead lines are redrawn, since marks and playback state
        // may have changed.
        wave.InvalidateVisual();
        wave.InvalidatePlayheads();
    }
}
