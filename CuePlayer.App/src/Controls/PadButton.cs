/*
 * Draws one sound pad, either as a wide row or as a keypad keycap, and turns a left click into
 * triggering that slot through the shared engine pads, or, while arranging, into a drag that moves
 * the slot. Drag state (source, drop target, file hover) lives in static fields shared by every
 * pad, and each change raises one static event that every loaded pad listens to, so all pads
 * redraw together. Listeners on that event and on the pads' PropertyChanged are added on Loaded
 * and removed on Unloaded. OnRender reads Playing, Fading and Progress from the pads on every
 * pass, and the tooltip text comes from the static Help, which other views reuse.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

// QuNeo식 패드 키 하나. 클릭하면 그 칸 소리를 튼다. 진행 바가 채워지고 강조돼요.
public sealed class PadButton : FrameworkElement
{
    // 드래그로 칸을 옮길 때 실어 보내는 표지 — 다른 창의 드롭을 받아들이지 않도록.
    public const string DragFormat = "CuePlayerPad";
    public const string SoundFormat = "CuePlayerPadSound"; // 창 사이 드래그로 소리를 옮길 때

    /// <summary>
    /// Taken from App.Engine.Pads in the constructor; every query about slots, playback and
    /// arranging goes through it.
    /// </summary>
    readonly EffectPads pads;

    // 끌어놓기로 옮겨지는 중. 모든 칸에 함께 번진다.
    static int? dragFrom;
    /// <summary>
    /// Static, so one drag in progress is seen by every pad: dragFrom is the source position set in
    /// OnMouseMove, dropAt the hovered target set from outside through SetDropAt.
    /// </summary>
    static int? dropAt;
    /// <summary>
    /// Returns early when the value is unchanged, so repeated drag-over calls for the same position
    /// do not repaint every pad.
    /// </summary>
    public static void SetDropAt(int? position) { if (dropAt == position) return; dropAt = position; DragStateChanged?.Invoke(); }
    static int? fileOver;                    // 파일을 끌어오는 중, 놓이는 칸
    /// <summary>
    /// Same guard as SetDropAt; passing null clears the file-drop highlight.
    /// </summary>
    public static void SetFileOver(int? position) { if (fileOver == position) return; fileOver = position; DragStateChanged?.Invoke(); }
    /// <summary>
    /// Each loaded pad hooks its InvalidateVisual here, so one raise repaints all pads.
    /// </summary>
    static event Action? DragStateChanged;

    /// <summary>
    /// Playing state seen at the previous pads change, used to catch the moment a key's sound
    /// stops.
    /// </summary>
    bool wasPlaying;

    /// <summary>
    /// One-based: Slot reads index Position - 1, and positions above 9 are labelled ".".
    /// </summary>
    public int Position { get; }            // 칸 번호 (1~9는 숫자 키, 그 밖은 . 키)
    public PadButton(int position, bool keypad = false)
    {
        pads = App.Engine.Pads;
        Position = position;
        Keypad = keypad;
        // Only the row form gets a fixed size; keypad keys take their size from layout.
        if (!keypad)
        {
            Width = 112;                        // 패드 가로 4배
            Height = 30;
            Margin = new Thickness(0, 0, 8, 0);
        }
        Cursor = Cursors.Hand;
        if (keypad) TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale); // 키 라벨은 회색조로 다듬기
        // Initial text only; UpdateTip replaces it once the pad loads.
        ToolTip = position <= 9 ? $"숫자 {position} 키" : ". 키";
        PressFx.FollowKey(this, () => position <= 9 ? $"{position}" : ".");

        // 칸 배치가 바뀌면 누르기/배열/페이드 동작을 툴팁에 반영.
        PropertyChangedEventHandler onPads = (_, e) =>
        {
            if (e.PropertyName == nameof(EffectPads.Arranging))
                Cursor = pads.Arranging ? Cursors.SizeAll : Cursors.Hand;
            // An empty property name is the PropertyChanged signal that all properties changed, so
            // it also refreshes the tip.
            if (e.PropertyName is nameof(EffectPads.Slots) or nameof(EffectPads.Arranging)
                or nameof(EffectPads.Repress) or nameof(EffectPads.StopFade) or nameof(EffectPads.Library) or "")
                UpdateTip();
            // 재생이 끝나면 키가 불룩.
            if (Keypad && wasPlaying && !pads.Playing.Contains(Id)) PressFx.PopUp(this);
            wasPlaying = pads.Playing.Contains(Id);
        };
        // Cursor and tip are refreshed on load to pick up any change made while the pad was
        // unloaded.
        Loaded += (_, _) => { DragStateChanged += InvalidateVisual; pads.PropertyChanged += onPads; Cursor = pads.Arranging ? Cursors.SizeAll : Cursors.Hand; UpdateTip(); };
        // Unhooking here stops the static event from holding and repainting removed pads.
        Unloaded += (_, _) => { DragStateChanged -= InvalidateVisual; pads.PropertyChanged -= onPads; };
    }

    /// <summary>
    /// ElementAtOrDefault gives null when Position is outside the slot list.
    /// </summary>
    public EffectPads.Slot? Slot => pads.Slots.ElementAtOrDefault(Position - 1);

    void UpdateTip()
    {
        var key = Position <= 9 ? $"{Position}" : ".";
        // While arranging, the tip explains dragging instead of describing the slot.
        if (pads.Arranging)
        {
            ToolTip = "끌어서 다른 칸 자리에 놓으면 옮겨져요";
            return;
        }

        var slot = Slot;
        if (slot == null) { ToolTip = $"{key} 키"; return; }

        ToolTip = Help(slot, key, pads);
    }

    // 칸 한 줄의 안내 — 패드와 키보드를 고른 카드가 같은 문장을 쓴다.
    public static string Help(EffectPads.Slot slot, string key, EffectPads pads)
    {
        // Checks run in order: empty slot, download blocked (cannot download or login needed),
        // download pending, then a playable slot.
        if (slot.IsEmpty) return $"{key} · 빈 칸. 서랍 소리나 음원 파일을 끌어다 놓으면 이 칸 소리가 돼요";
        if (slot.NeedsDownload && (!pads.Sfx.CanDownload || pads.Sfx.NeedsLogin))
            return $"{key} · {slot.Name}. 큐톤 로그인하면 서버에서 받아요";
        if (slot.NeedsDownload) return $"{key} · {slot.Name}. 서버에서 받는 중이에요 (인터넷 연결 필요)";
        var source = slot.IsLibrary ? " (서랍)" : slot.IsCustom ? " (내 음원)" : "";
        // Loop wins over the repress setting; then Restart, then a positive StopFade, else an
        // immediate stop. StopFade 1.5 prints "1.5", 2 prints "2", always with a dot whatever the
        // system locale.
        var how = slot.Edit.Loop ? "다시 누를 때까지 반복해요"
            : pads.Repress == PadRepress.Restart ? "다시 누르면 처음부터"
            : pads.StopFade > 0 ? $"다시 누르면 {pads.StopFade.ToString("0.#", CultureInfo.InvariantCulture)}초 페이드아웃"
            : "다시 누르면 바로 멈춤";
        return $"{key} · {slot.Name}{source}. {how}. 파일 · 서랍 소리를 끌어다 놓으면 바뀌어요 · 우클릭 = 칸 편집";
    }

    /// <summary>
    /// Falls back to 0 when the position has no slot; Playing, Fading and Progress are still
    /// queried with it.
    /// </summary>
    int Id => Slot?.Id ?? 0;

    // 키패드 건반 모양으로 그릴지.
    public bool Keypad { get; }

    protected override void OnRender(DrawingContext dc)
    {
        var r = new Rect(RenderSize);
        var playing = pads.Playing.Contains(Id);
        var fading = pads.Fading.Contains(Id);

        if (Keypad)
        {
            // 전자악기 건반처럼 그린다.
            var accent = Palette.ColorOf("AccentBrush");
            // A playing key is drawn pressed and returns before any marks or overlays; while
            // arranging, a playing key is drawn as a normal key instead.
            if (playing && !pads.Arranging)
            {
                KeyCap.DrawPressed(dc, r, accent, true, pads.Progress(Id), fading);
                KeyCap.Label(dc, this, new(r.X, r.Y + 2, r.Width, r.Height), Position <= 9 ? $"{Position}" : ".",
                    Slot?.Name ?? "", true, null, false); return;
            }
            KeyCap.Draw(dc, r, false, accent);
            KeyCap.Label(dc, this, r, Position <= 9 ? $"{Position}" : ".", Slot?.Name ?? "", false, null, Slot?.IsEmpty ?? false);
            // The download mark takes precedence over the loop mark; both use the same corner.
            if (Slot?.NeedsDownload ?? false) CloudMark(dc, new(r.Width - 11, 11));
            else if (Slot?.Edit.Loop ?? false) LoopMark(dc, new(r.Width - 11, 11));
            // Returning here means keypad keys show no file-drop hint while arranging.
            if (pads.Arranging)
            {
                dc.DrawRoundedRectangle(null, new Pen(Palette.Brush("AccentBrush"), 1.4), new Rect(0.7, 0.7, r.Width - 1.4, r.Height - 1.4), 5, 5);
                return;
            }
            // 팔레트에서 파일을 떨어뜨리는 중이면 놓일 자리
            if (fileOver == Position) DropHere(dc, r, 6);
            return;
        }

        // Matched by the Pop further down, so everything up to it, arranging overlays included, is
        // drawn at 0.55 opacity while fading.
        dc.PushOpacity(fading ? 0.55 : 1);
        var unified = App.Ui.Unified;
        var console = App.Ui.Console;
        // Square corners in console style; the radius is reused for the progress clip and the drop
        // hint.
        var radius = console ? 0 : 8;
        var scheme = MonitorColors.For(Palette.Current);
        // Border only in unified mode, with the rect inset half a pixel so the 1 px pen sits on
        // whole pixels.
        dc.DrawRoundedRectangle(playing ? Palette.Brush("AccentFaintBrush")
            : console ? new SolidColorBrush(scheme.Panel)
            : Palette.Brush(unified ? "PadFillBrush" : "PadBrush"),
            unified ? new Pen(console ? new SolidColorBrush(scheme.Grid) : Palette.Brush("HairlineBrush"), 1) : null,
            unified ? new Rect(0.5, 0.5, r.Width - 1, r.Height - 1) : r, radius, radius);

        if (playing)
        {
            // 왼쪽에서 채워지는 진행도
            var p = pads.Progress(Id);
            // Clipped to the rounded shape so the bar stays inside the corners; at progress 0.25
            // on a 112-wide row the bar is 28 px.
            dc.PushClip(new RectangleGeometry(r, radius, radius));
            dc.DrawRectangle(Palette.Brush("AccentSoftBrush"), null, new Rect(0, 0, r.Width * p, r.Height));
            dc.Pop();
        }

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var bold = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var medium = new Typeface(bold.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        // 숫자 키
        var num = new FormattedText(Position <= 9 ? $"{Position}" : ".",
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, bold, 12.5,
            Palette.Brush("SecondaryBrush"), null, TextOptions.GetTextFormattingMode(this), dpi);
        dc.DrawText(num, TextQuality.Snap(new Point(9, (r.Height - num.Height) / 2), dpi));

        // 칸 이름
        var slot = Slot;
        // Starts at x 22 and may use the width minus 22 on the left and 6 on the right, never
        // below 10; a 112-wide row gives 84 px, one line, trimmed with an ellipsis.
        var name = new FormattedText(slot?.Name ?? "", CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, medium, 12, Palette.Brush("TextBrush"),
            null, TextOptions.GetTextFormattingMode(this), dpi)
        {
            MaxTextWidth = Math.Max(10, r.Width - 22 - 6),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        if (slot?.IsEmpty == true) name.SetForegroundBrush(DimBrush());
        dc.DrawText(name, TextQuality.Snap(new Point(22, (r.Height - name.Height) / 2), dpi));

        // The loop mark moves left for custom slots to clear the dot at r.Width - 7; the cloud
        // mark moves further left when a loop mark is present.
        if (slot?.Edit.Loop == true) LoopMark(dc, new(r.Width - (slot.IsCustom ? 17 : 9), r.Height / 2));
        if (slot?.NeedsDownload == true) CloudMark(dc, new(r.Width - (slot.Edit.Loop ? 27 : 17), r.Height / 2));
        if (slot is { IsCustom: true } && !slot.IsEmpty)
            dc.DrawEllipse(Palette.Brush("AccentBrush"), null, new Point(r.Width - 7, 7), 2.5, 2.5);

        // 배열 중이면 칸 위치 표시
        if (pads.Arranging)
        {
            var accent = Palette.Brush("AccentBrush");
            // 배열 중인 칸 테두리
            dc.DrawRoundedRectangle(null, new Pen(accent, 1.4),
                new Rect(0.7, 0.7, r.Width - 1.4, r.Height - 1.4), 8, 8);
            // 끌어놓기의 손잡이
            for (var c = 0; c < 3; c++)
                for (var i = 0; i < 2; i++)
                    dc.DrawEllipse(Palette.Brush("SecondaryBrush"), null,
                        new(r.Width - 12 + i * 4, r.Height / 2 - 4 + c * 4), 1.1, 1.1);
            // Darkens the source pad of the current drag.
            if (dragFrom == Position) // 그 칸 자리는 흐리게
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null,
                    r, 8, 8);
        }
        // Pops the fading opacity pushed above; the overlays after this are drawn at full opacity.
        dc.Pop();

        // 파일을 끌어오는 중 놓이는 칸
        if (!pads.Arranging && fileOver == Position) DropHere(dc, r, radius);

        // 끌어놓기의 놓일 자리 — 칸 경계에 표시 (앞에서 옮기면 오른쪽, 뒤에서 옮기면 왼쪽)
        if (dropAt == Position && dragFrom is int from && from != Position)
        {
            // The marker sits on the edge facing away from the source: moving forward puts it just
            // past the right edge, moving back just before the left; it is 3 px wide and reaches 3
            // px above and below the pad.
            double x = from < Position ? r.Width + 2.5 : -5.5;
            dc.DrawRoundedRectangle(Palette.Brush("AccentBrush"), null,
                new Rect(x, -3, 3, r.Height + 6), 1.5, 1.5);
        }
    }

    internal static Brush DimBrush()
    {
        // 비어 있음 표시: 보조 문자색을 살짝 투명하게
        var c = Palette.ColorOf("SecondaryBrush");
        // Alpha 191 of 255 over the secondary text colour.
        return new SolidColorBrush(Color.FromArgb(191, c.R, c.G, c.B));
    }

    // 반복 재생 표시
    void LoopMark(DrawingContext dc, Point center)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var icon = new FormattedText("\uE8EE", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface((FontFamily)System.Windows.Application.Current.FindResource("IconFont"),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            9, new SolidColorBrush(MonitorColors.PurpleLight), dpi);
        // Centres the glyph on the given point.
        dc.DrawText(icon, new Point(center.X - icon.Width / 2, center.Y - icon.Height / 2));
    }

    // 서버에서 내려받을 소리
    void CloudMark(DrawingContext dc, Point center)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var icon = new FormattedText("\uE753", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface((FontFamily)System.Windows.Application.Current.FindResource("IconFont"),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            9, Palette.Brush("SecondaryBrush"), dpi);
        dc.DrawText(icon, new Point(center.X - icon.Width / 2, center.Y - icon.Height / 2));
    }

    // 파일을 끌어오는 중, 놓이는 칸 표시 — 컨트롤의 형태에 맞춰
    void DropHere(DrawingContext dc, Rect r, double radius)
    {
        var accent = Palette.ColorOf("AccentBrush");
        // Math.Max keeps the inset rect valid on very small pads; radius + 1 follows the pad's own
        // corner.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(56, accent.R, accent.G, accent.B)),
            new Pen(new SolidColorBrush(accent), 2), new Rect(1, 1, Math.Max(0, r.Width - 2), Math.Max(0, r.Height - 2)), radius + 1, radius + 1);

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var label = new FormattedText("여기 놓기", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            typeface, 10, new SolidColorBrush(accent), dpi);
        // Centred pill with 5 px side and 2 px top and bottom padding; a corner radius of half its
        // height rounds both ends.
        var pill = new Rect((r.Width - label.Width) / 2 - 5, (r.Height - label.Height) / 2 - 2, label.Width + 10, label.Height + 4);
        var bg = Palette.ColorOf("SurfaceBrush");
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(217, bg.R, bg.G, bg.B)), null,
            pill, pill.Height / 2, pill.Height / 2); // rounded: stadium pill around the drop hint
        dc.DrawText(label, new Point(pill.X + 5, pill.Y + 2));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // While arranging, the press point is recorded and the mouse captured so moves outside the
        // pad still arrive; otherwise the slot triggers on press, not on release.
        if (pads.Arranging) { down = e.GetPosition(this); CaptureMouse(); }   // 바꾸는 중에는 누르기가 아니라 드래그
        else { PressFx.Down(this); pads.Trigger(Id); }          // 누르는 동안 늘어났다가 돌아옴
        e.Handled = true;
    }

    /// <summary>
    /// Set only between an arranging press and either drag start or release.
    /// </summary>
    Point? down;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Nothing happens unless an arranging press was recorded and the button is still held.
        if (down is not Point start || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(this);
        // The drag starts once either axis passes the system drag distance.
        if (Math.Abs(p.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Capture is cleared before DoDragDrop, which runs its own loop until drop or cancel.
        down = null;
        ReleaseMouseCapture();
        dragFrom = Position;
        DragStateChanged?.Invoke();
        DragGhost.Show(Slot?.Name ?? "");          // 손가락에 붙은 표식
        GiveFeedback += Feedback;
        // The payload is the slot Id under DragFormat, so only this format is recognised as a pad
        // move.
        try { DragDrop.DoDragDrop(this, new DataObject(DragFormat, Id), DragDropEffects.Move); }
        finally
        {
            GiveFeedback -= Feedback;
            DragGhost.Hide();
            // Runs even if the drag throws, so the shared drag state is always cleared and every
            // pad repainted.
            dragFrom = null; dropAt = null; DragStateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Public and static so other drag sources can share the ghost and cursor handling; shows the
    /// No cursor when no target accepts.
    /// </summary>
    public static void Feedback(object sender, GiveFeedbackEventArgs e)
    {
        DragGhost.Follow();
        e.UseDefaultCursors = false;
        Mouse.SetCursor(e.Effects == DragDropEffects.None ? Cursors.No : Cursors.Arrow);
        e.Handled = true;
    }

    /// <summary>
    /// Leaving the pad ends the press effect at once, even with the button held.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) => PressFx.Up(this);   // 벗어나도 즉시 돌아감

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        PressFx.Up(this);
        // Only an arranging press sets down; a plain click stops after ending the press effect.
        if (!down.HasValue) return;
        down = null;
        ReleaseMouseCapture();                 // 클릭일 뿐이었다 — 드래그는 위에서 시작됨
        e.Handled = true;
    }
}
