/*
 * Draws a segmented toggle whose thumb slides with an elastic overshoot between cells when the
 * selection changes. Two values are kept apart: selected decides which label is bold at once, and
 * the Thumb property is what the animation moves. OnRender uses Thumb only to place the thumb. A
 * click picks a cell from its x position, sets Selected and raises Changed. Setting Selected in
 * code animates the thumb but raises no event.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CuePlayer.App.Controls;

/// <summary>
/// 즉시 전환 세그먼트 토글 — 흰 손잡이가 한 번에 휙 옮겨가지 않고 건너가듯 미끄러진다.
/// </summary>
public sealed class SlideToggle : FrameworkElement
{
    /// <summary>손잡이의 현재 칸(소수). 애니메이션이 움직이는 DP — 레이아웃이 아니라 그리기에만 영향을 준다.</summary>
    public static readonly DependencyProperty ThumbProperty =
        DependencyProperty.Register(nameof(Thumb), typeof(double), typeof(SlideToggle),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Thumb is in cell units, so 1.5 puts the thumb halfway between the second and third cells.
    /// </summary>
    public double Thumb { get => (double)GetValue(ThumbProperty); set => SetValue(ThumbProperty, value); }

    readonly string[] options;
    int selected;

    public event Action<int>? Changed;

    public SlideToggle(IEnumerable<string> labels, int selected, double width)
    {
        options = labels.ToArray();
        this.selected = selected;
        // The first position is set directly, without an animation.
        Thumb = selected;
        Width = width;
        Height = 30;
        Cursor = Cursors.Hand;
        // 글씨 크기에 따라 칸도 함께 커진다
        TextSize.Track(this, () =>
        {
            Width = TextSize.Grow(width);
            Height = TextSize.Grow(30);
            InvalidateVisual();
        });
    }

    public int Selected
    {
        get => selected;
        set
        {
            if (selected == value) return;
            selected = value;
            // 튀는 건 손잡이뿐 — 글자는 굵기만 그 자리에서 바뀐다
            var slide = new DoubleAnimation(value, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new ElasticEase { Oscillations = 1, Springiness = 7, EasingMode = EasingMode.EaseOut } };
            // The animation starts from the current Thumb value, so a click during a slide
            // continues smoothly from where the thumb is. The elastic ease overshoots the target
            // once before settling there.
            BeginAnimation(ThumbProperty, slide);
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = RenderSize.Width;
        var h = RenderSize.Height;
        var dark = Palette.Current == AppTheme.Dark;
        dc.DrawRoundedRectangle(Palette.Brush("ChipBrush"), null, new Rect(0, 0, w, h), 8, 8);

        var per = w / Math.Max(1, options.Length);
        // The thumb is inset 2 pixels on every side of its cell. With a width of 240 and 3
        // options, per is 80, so Thumb 1 gives a rectangle from x 82 that is 76 wide.
        var thumb = new Rect(2 + Thumb * per, 2, per - 4, h - 4);
        var thumbFill = new SolidColorBrush(dark ? Color.FromRgb(0x63, 0x63, 0x66) : Colors.White);
        dc.DrawRoundedRectangle(thumbFill, new Pen(new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)), .5), thumb, 6.5, 6.5);

        var ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var face = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var strong = new Typeface(face.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        for (var i = 0; i < options.Length; i++)
        {
            var on = i == selected;
            var text = new FormattedText(options[i], System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, on ? strong : face,
                TextSize.Px(13), Palette.Brush(on ? "TextBrush" : "SecondaryBrush"), null,
                TextOptions.GetTextFormattingMode(this), ppd);
            // Each label is centered in its own cell from its measured width. Labels wider than a
            // cell spill over the cell edges.
            var vx = i * per + (per - text.Width) / 2;
            dc.DrawText(text, TextQuality.Snap(new Point(vx, (h - text.Height) / 2), ppd));
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsEnabled) return;
        // The cell index is clamped before the cast so clicks past either edge land on the end
        // cells. With width 240 and 3 options, x 170 gives 2.125, which becomes cell 2.
        var i = (int)Math.Clamp(e.GetPosition(this).X / (RenderSize.Width / options.Length), 0, options.Length - 1);
        if (i == selected) return;
        Selected = i;
        Changed?.Invoke(i);
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A disabled toggle is faded but still drawn. Clicks are ignored through the IsEnabled
        // check.
        if (e.Property == IsEnabledProperty)
            Opacity = IsEnabled ? 1 : .45;
    }
}
