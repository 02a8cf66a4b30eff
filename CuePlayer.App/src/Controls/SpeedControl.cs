/*
 * A horizontal tempo slider drawn in code, with a 200-pixel bar and a numeric label to its right.
 * It stores the displayed multiplier (factor) and converts it to and from the engine's tempo,
 * where 1.00× equals 0.92. Clicks, drags and the wheel all go through SetFactor, which snaps to
 * 0.05, clamps, and raises Changed with the tempo only when the value really moves. Setting Tempo
 * from outside only redraws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;


namespace CuePlayer.App.Controls;

/// <summary>
/// 템포 슬라이더: 0.80×~1.30×, 0.05 단위 스냅. 휠로도 바꿀 수 있고, 숫자를 두 번 누르면 1.00×로 돌아온다.
/// 내부 템포 값으로는 1.00× = 0.92로 다룬다.
/// </summary>
public sealed class SpeedControl : FrameworkElement
{
    const double Min = 0.8, Max = 1.3, StepX = 0.05;
    const double Normal = 0.92; // 슬라이더 1.0 = 원본 템포
    const double BarWidth = 200;
    double factor;

    public event Action<double>? Changed;

    public SpeedControl(double tempo)
    {
        factor = ToFactor(tempo);
        Width = 260;
        Height = 26;
        // 글씨가 커지면 숫자 칸도 넓어진다
        TextSize.Track(this, () => { Width = BarWidth + TextSize.Grow(60); InvalidateVisual(); });
        Cursor = Cursors.Hand;
        ToolTip = "1.00×가 보통이에요. 휠로도 바꿀 수 있고, 숫자를 두 번 누르면 1.00×";
    }

    /// <summary>
    /// Divides by 0.92 and rounds to the nearest 0.05 through ×20. A tempo of 1.0 gives 1.087,
    /// which becomes 21.74 and rounds to 22, giving 1.10×.
    /// </summary>
    public static double ToFactor(double tempo) => Math.Clamp(Math.Round(tempo / Normal * 20) / 20, Min, Max);
    /// <summary>
    /// Rounds to three decimals, so 1.10× becomes tempo 1.012.
    /// </summary>
    public static double ToTempo(double factor) => Math.Round(factor * Normal * 1000) / 1000;

    public double Tempo
    {
        get => ToTempo(factor);
        set
        {
            factor = ToFactor(value);
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var h = RenderSize.Height;
        // The transparent fill makes the whole control, including the empty space around the bar,
        // respond to the mouse.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));

        const int minorCount = 10;
        var mid = h / 2;
        dc.DrawRoundedRectangle(Palette.Brush("ChipBrush"), null, new Rect(0, mid - 2, BarWidth, 4), 2, 2);
        // There are 11 ticks every 20 pixels. The range 0.80–1.30 spans 0.5, so each gap is one
        // 0.05 step and the thumb always sits on a tick.
        for (var i = 0; i <= minorCount; i++)
        {
            var vx = i * BarWidth / minorCount;
            dc.DrawRectangle(Palette.Brush("TertiaryBrush"), null, new Rect(vx - .75, mid - 5, 1.5, 10));
        }

        // 엄지 — 흰색(다크에선 밝은 회색) 둥근 손잡이
        var tx = (factor - Min) / (Max - Min) * BarWidth;
        var dark = Palette.Current == AppTheme.Dark;
        dc.DrawRoundedRectangle(
            new SolidColorBrush(dark ? Color.FromRgb(0xE5, 0xE5, 0xEA) : Colors.White),
            new Pen(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), .5),
            new Rect(tx - 7, mid - 10, 14, 20), 7, 7);

        var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var text = new FormattedText($"{factor:0.00}×", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), TextSize.Px(14),
            Palette.Brush("TextBrush"), null, TextOptions.GetTextFormattingMode(this), ppd);
        // The label is right-aligned to the control's current width, which grows with text size
        // while the bar stays 200 wide.
        dc.DrawText(text, TextQuality.Snap(new Point(RenderSize.Width - text.Width, mid - text.Height / 2), ppd));
    }

    void SetFactor(double f)
    {
        f = Math.Clamp(Math.Round(f / StepX) * StepX, Min, Max);
        // The tolerance absorbs floating-point noise, so dragging within one step raises Changed
        // only once.
        if (Math.Abs(f - factor) < .001) return;
        factor = f;
        InvalidateVisual();
        Changed?.Invoke(ToTempo(f));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var x = e.GetPosition(this).X;
        // Beyond 208 pixels is the label area. A single click there does nothing and does not
        // start a drag.
        if (x > BarWidth + 8) // 숫자 영역이면 두 번 누르기 = 원래대로
        {
            if (e.ClickCount == 2) SetFactor(1.0);
            return;
        }
        // Capturing the mouse keeps move events coming when the drag leaves the control, until the
        // button is released.
        CaptureMouse();
        // Maps x to the range before snapping. At x 96, 0.48 × 0.5 + 0.8 gives 1.04, which snaps
        // to 1.05.
        SetFactor(Min + Math.Clamp(x / BarWidth, 0, 1) * (Max - Min));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) SetFactor(Min + Math.Clamp(e.GetPosition(this).X / BarWidth, 0, 1) * (Max - Min));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each wheel event moves one step whatever its delta. Marking it handled stops a parent
        // from scrolling.
        SetFactor(factor + (e.Delta > 0 ? StepX : -StepX));
        e.Handled = true;
    }
}
