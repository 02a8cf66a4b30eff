/*
 * Draws a capsule on/off switch as a rounded track and a white knob, driven by two dependency
 * properties that serve as animation targets. Setting IsOn or IsPressed runs a change callback
 * that animates Progress or Press. Both of those are marked AffectsRender, so each animation frame
 * leads to OnRender. OnRender turns Progress into track colour and knob position, and Press into
 * knob width. Until the element is loaded, IsOn moves Progress straight to its end value instead
 * of animating.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CuePlayer.App.Controls;

/// <summary>
/// 캡슐 스위치의 면. 트랙과 손잡이만 그린다.
///
/// 움직임은 진행값 하나다. 켜짐/꺼짐 전환은 이 값의 애니메이션이고, 누름은 손잡이가
/// 가로로 부푸는 일이다(<see cref="Press"/>) — 높이는 유지된다.
/// </summary>
public sealed class SwitchFace : FrameworkElement
{
    /// <summary>
    /// The change callback hands the new value to Move, so Progress follows IsOn, and OnRender
    /// reads Progress rather than IsOn.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(SwitchFace),
            new PropertyMetadata(false, static (d, e) => ((SwitchFace)d).Move((bool)e.NewValue)));

    /// <summary>
    /// The change callback drives Press through Squeeze, so a change made before load leaves Press
    /// at its current value.
    /// </summary>
    public static readonly DependencyProperty IsPressedProperty =
        DependencyProperty.Register(nameof(IsPressed), typeof(bool), typeof(SwitchFace),
            new PropertyMetadata(false, static (d, e) => ((SwitchFace)d).Squeeze((bool)e.NewValue)));

    /// <summary>손잡이 위치 0(왼쪽·꺼짐) … 1(오른쪽·켜짐).</summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(SwitchFace),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>누름 수준 0(놓음) … 1(눌림). 누르면 손잡이가 가로로 1.3배로 부푼다.</summary>
    public static readonly DependencyProperty PressProperty =
        DependencyProperty.Register(nameof(Press), typeof(double), typeof(SwitchFace),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OffBrushProperty =
        DependencyProperty.Register(nameof(OffBrush), typeof(Brush), typeof(SwitchFace),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OnBrushProperty =
        DependencyProperty.Register(nameof(OnBrush), typeof(Brush), typeof(SwitchFace),
            new FrameworkPropertyMetadata(Brushes.LimeGreen, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>감쇠비 0.8의 스프링 이징: 과도하지 않은 스냅백 1회.</summary>
    private static readonly IEasingFunction Spring = new SpringEase();

    /// <summary>
    /// Ease-out cubic has no overshoot, so during the press animation the knob width stays between
    /// d and 1.3 × d.
    /// </summary>
    private static readonly IEasingFunction Soft = new CubicEase { EasingMode = EasingMode.EaseOut };

    /// <summary>손잡이 아래에 두 겹으로 깔리는 그림자.</summary>
    private static readonly Brush Shade1 = Frozen(Color.FromArgb(0x30, 0, 0, 0));

    /// <summary>
    /// Lighter outer shadow layer, drawn first and slightly larger than Shade1 so the two layers
    /// read as a soft edge.
    /// </summary>
    private static readonly Brush Shade2 = Frozen(Color.FromArgb(0x14, 0, 0, 0));

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public bool IsPressed
    {
        get => (bool)GetValue(IsPressedProperty);
        set => SetValue(IsPressedProperty, value);
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public double Press
    {
        get => (double)GetValue(PressProperty);
        set => SetValue(PressProperty, value);
    }

    public Brush OffBrush
    {
        get => (Brush)GetValue(OffBrushProperty);
        set => SetValue(OffBrushProperty, value);
    }

    public Brush OnBrush
    {
        get => (Brush)GetValue(OnBrushProperty);
        set => SetValue(OnBrushProperty, value);
    }

    /// <summary>
    /// A frozen brush is immutable, so one static instance can be shared by every switch.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private void Move(bool on)
    {
        var to = on ? 1d : 0d;
        // Before load the switch should already sit in place. The animation is cleared first
        // because a held animation would otherwise override the local Progress value.
        if (!IsLoaded)
        {
            BeginAnimation(ProgressProperty, null);
            Progress = to;
            return;
        }

        // The spring ease overshoots, so Progress briefly passes beyond 0 or 1. A new animation
        // starts from the current animated value, so a quick re-toggle reverses smoothly mid-way.
        BeginAnimation(ProgressProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(440))
        {
            EasingFunction = Spring,
        });
    }

    private void Squeeze(bool pressed)
    {
        if (!IsLoaded)
        {
            return;
        }

        // Pressing responds in 140 ms and releasing eases back over 220 ms.
        BeginAnimation(PressProperty, new DoubleAnimation(pressed ? 1 : 0, TimeSpan.FromMilliseconds(pressed ? 140 : 220))
        {
            EasingFunction = Soft,
        });
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Before layout the size is zero, and h - 4 would be negative, so nothing is drawn.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        var t = Progress;
        // Only solid brushes can be blended. Any other brush type falls back to gray or lime green
        // for the colour mix.
        var off = (OffBrush as SolidColorBrush)?.Color ?? Colors.Gray;
        var on = (OnBrush as SolidColorBrush)?.Color ?? Colors.LimeGreen;
        // The colour is clamped because spring overshoot pushes Progress past 0..1. The knob below
        // uses the raw t, so it visibly overshoots its end position.
        var track = Mix(off, on, Math.Clamp(t, 0, 1));

        dc.DrawRoundedRectangle(new SolidColorBrush(track), null, new Rect(0, 0, w, h), h / 2, h / 2);

        // 손잡이: 트랙 안쪽에 2px 여백(손잡이 지름 = 트랙 높이 − 4) + 누르면 가로로 30% 부푼다.
        var d = h - 4;
        // Example: h = 24 and w = 44 give d = 20. Released, kw = 20 and knob X = 2 + 20t. Pressed,
        // kw = 26 and X = 2 + 14t. At t = 1 the right edge stays at 42 either way, so the swell
        // grows toward the centre.
        var kw = d + d * 0.3 * Press;
        var knob = new Rect(2 + (w - 4 - kw) * t, 2, kw, d);
        var r = d / 2;

        // Shadows are drawn first so the white knob covers them. Each is shifted down by about
        // half a pixel, so only a thin rim shows below the knob.
        dc.DrawRoundedRectangle(Shade2, null, new Rect(knob.X - 0.5, knob.Y + 0.5, knob.Width + 1, knob.Height + 1.5), r + 0.5, r + 0.5);
        dc.DrawRoundedRectangle(Shade1, null, new Rect(knob.X, knob.Y + 0.6, knob.Width, knob.Height), r, r);
        dc.DrawRoundedRectangle(Brushes.White, null, knob, r, r);
    }

    /// <summary>
    /// Linear blend of each channel, alpha included. With t clamped to 0..1, every result lies
    /// between the two inputs, so the byte cast cannot overflow.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)Math.Round(a.A + ((b.A - a.A) * t)),
        (byte)Math.Round(a.R + ((b.R - a.R) * t)),
        (byte)Math.Round(a.G + ((b.G - a.G) * t)),
        (byte)Math.Round(a.B + ((b.B - a.B) * t)));

    /// <summary>
    /// Closed-form step response of a damped spring, fed the animation's normalized time 0..1.
    /// </summary>
    private sealed class SpringEase : IEasingFunction
    {
        private const double Zeta = 0.8;
        private const double Omega = 9; // rad/s

        public double Ease(double t)
        {
            // At t = 1 the formula is still slightly off 1, so the end is pinned to exactly 1 and
            // the animation lands on its target.
            if (t >= 1)
            {
                return 1;
            }

            // 부족감쇠(ζ<1) 스냅백: 1로 수렴하며 오버슛 → 과도하지 않은 튕김 1회.
            var wd = Omega * Math.Sqrt(1 - (Zeta * Zeta));
            var decay = Math.Exp(-Zeta * Omega * t);
            return 1 - (decay * (Math.Cos(wd * t) + (Zeta * Omega / wd * Math.Sin(wd * t))));
        }
    }
}
