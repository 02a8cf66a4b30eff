using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CuePlayer.App.Controls;

namespace CuePlayer.App.Controls;

/// <summary>Function-key cap: draws a <see cref="KeyCap"/>, pressed while <c>on</c>
/// holds, and runs its action on click. A keystroke of its glyph animates it too, even
/// when the key is disabled.</summary>
public sealed class FuncKey : FrameworkElement
{
    /// <summary>
    /// Set once in the constructor; OnRender reads them on every frame, so a changed label needs a
    /// new key.
    /// </summary>
    private readonly string glyph, caption;
    private readonly Func<bool>? on;
    private readonly Color? tint;
    private readonly Action action;

    public FuncKey(string glyph, string caption, string tip, Action action,
       Func<bool>? on = null, Color? tint = null)
    {
        this.glyph = glyph; this.caption = caption; this.action = action;
        this.on = on; this.tint = tint;
        ToolTip = tip;
        Cursor = Cursors.Hand;
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        // The matching keystroke plays the same press animation as a click.
        PressFx.FollowKey(this, () => glyph);
    }

    /// <summary>
    /// Greys the cap out without stopping keystroke animation, which FollowKey drives regardless of
    /// IsEnabled.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (ReferenceEquals(e.Property, IsEnabledProperty))
            Opacity = IsEnabled ? 1 : 0.45;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var r = new Rect(RenderSize);
        var c = tint ?? Palette.ColorOf("AccentBrush");
        // on is polled only at render time; a state change outside a click shows only after the
        // next InvalidateVisual.
        if (on?.Invoke() == true)
        {
            KeyCap.DrawPressed(dc, r, c);
            // The label moves down 2px with the body, matching the 2px drop in DrawPressed.
            KeyCap.Label(dc, this, new Rect(r.X, r.Y + 2, r.Width, r.Height),
                         glyph, caption, false, c);
        }
        else { KeyCap.Draw(dc, r, false, c); KeyCap.Label(dc, this, r, glyph, caption, false); }
    }

    /// <summary>
    /// The action runs before the redraw so a changed on() state is painted at once; Handled stops
    /// parents from also taking the click.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    { PressFx.Down(this); action(); InvalidateVisual(); e.Handled = true; }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => PressFx.Up(this);
    /// <summary>
    /// Leaving while held releases the press too, so a drag-off never leaves the cap sunk.
    /// </summary>
    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e) => PressFx.Up(this);
}

/// <summary>Keycap painter shared by the function keys and the pad buttons.</summary>
public static class KeyCap
{
    /// <summary>
    /// Shared by the clip, the drop line and the outer edge so all three meet on the same curve.
    /// </summary>
    const double Radius = 5;   // the app's button corner, key scale

    // The colour at the given alpha.
    static Color A(Color c, double a) => Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);

    /// <summary>Raised keycap: body gradient over a 1.5px drop line, a bottom shade, a
    /// thin top highlight and a 1px dark outer edge. When lit, the body takes the tint
    /// and <c>progress</c> fills it from the left, fainter while <c>fading</c>.</summary>
    public static void Draw(DrawingContext dc, Rect r, bool on, Color tint,
       double progress = 0, bool fading = false)
    {
        bool d = Palette.Current == AppTheme.Dark;
        // Lit: tinted gradient; unlit: the theme's body gradient.
        var cTop = on ? A(tint, 0.60) : MonitorColors.Rgb(d ? 0x2A303B : 0xFFFFFF);
        var cBot = on ? A(tint, 0.40) : MonitorColors.Rgb(d ? 0x1A1E26 : 0xF1F2F5);
        // Drawn before the clip and 1.5px lower, so only its bottom shows below the body as a drop
        // line.
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb((byte)(d ? 0x73 : 0x26), 0, 0, 0)),
           null, new Rect(r.X, r.Y + 1.5, r.Width, r.Height), Radius, Radius);          // drop line
        dc.PushClip(new RectangleGeometry(r, Radius, Radius));
        dc.DrawRectangle(new LinearGradientBrush(cTop, cBot, 90), null, r);
        // progress is not clamped here; a value above 1 would stop at the clip edge.
        if (on && progress > 0)     // progress: fill from the left
            dc.DrawRectangle(new SolidColorBrush(A(tint, fading ? 0.45 : 0.85)), null,
               new Rect(r.X, r.Y, r.Width * progress, r.Height));
        // The 3px bottom shade sits inside the clip, so its corners follow the rounded body.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(d ? 0x80 : 0x1A), 0, 0, 0)),
           null, new Rect(r.X, r.Bottom - 3, r.Width, 3));                              // shape shadow
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(d ? 0x17 : 0xE6), 0xFF, 0xFF, 0xFF)),
           null, new Rect(r.X + 4, r.Y, System.Math.Max(0, r.Width - 8), 1));           // top lift
        dc.Pop();
        // 1px dark outer edge.
        dc.DrawRoundedRectangle(null,
           new Pen(new SolidColorBrush(Color.FromArgb((byte)(d ? 0x99 : 0x1F), 0, 0, 0)), 1),
           new Rect(r.X + .5, r.Y + .5, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1)),
           Radius, Radius);
    }

    /// <summary>The same cap pressed: no drop line or highlight, the body set 2px lower
    /// with an inner shade at its top and a tinted edge. Lit, the body takes the tint
    /// with the progress fill; unlit, a muted body with a light tint wash.</summary>
    public static void DrawPressed(DrawingContext dc, Rect r, Color tint,
       bool lit = false, double progress = 0, bool fading = false)
    {
        bool d = Palette.Current == AppTheme.Dark;
        // Body shrinks by the 2px it drops, so the pressed cap keeps the same bottom edge as the
        // raised one.
        var b = new Rect(r.X, r.Y + 2, r.Width, Math.Max(0, r.Height - 2));
        dc.PushClip(new RectangleGeometry(b, Radius, Radius));
        if (lit)                                       // tinted body + progress fill
        {
            dc.DrawRectangle(new LinearGradientBrush(A(tint, .55), A(tint, .35), 90), null, b);
            // Clamped here, unlike Draw, so the fill never goes past the body, e.g. progress 1.3
            // fills 100%.
            dc.DrawRectangle(new SolidColorBrush(A(tint, fading ? .45 : .85)), null,
               new Rect(b.X, b.Y, b.Width * Math.Clamp(progress, 0, 1), b.Height));
        }
        else
        {
            dc.DrawRectangle(new LinearGradientBrush(MonitorColors.Rgb(d ? 0x14181F : 0xE3E6EC),
               MonitorColors.Rgb(d ? 0x1C212A : 0xEEF0F4), 90), null, b);             // modest body
            dc.DrawRectangle(new SolidColorBrush(A(tint, d ? .12 : .10)), null, b);   // pressed wash
        }
        dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb((byte)(d ? 0x73 : 0x24), 0, 0, 0),
           Color.FromArgb(0, 0, 0, 0), 90), null, new Rect(b.X, b.Y, b.Width, 5));   // inner seal
        dc.Pop();
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(A(tint, .6)), 1),
           new Rect(b.X + .5, b.Y + .5, Math.Max(0, b.Width - 1), Math.Max(0, b.Height - 1)),
           Radius, Radius);
    }

    /// <summary>Glyph over caption, centred together in <paramref name="r"/>. With
    /// <c>ink</c> the glyph takes it and the caption takes it at 0.85 alpha; otherwise
    /// white when on, else the theme's text and secondary (or dim) brushes.</summary>
    public static void Label(DrawingContext dc, FrameworkElement owner, Rect r,
       string glyph, string caption, bool on, Color? ink = null, bool dim = false)
    {
        double dpi = VisualTreeHelper.GetDpi(owner).PixelsPerDip;
        var face = TextElement.GetFontFamily(owner);
        var gTf = new Typeface(face, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var cTf = new Typeface(face, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
        var mode = TextOptions.GetTextFormattingMode(owner);
        Brush gb = ink is Color ng ? new SolidColorBrush(ng) : on ? Brushes.White : Palette.Brush("TextBrush");
        Brush cb = ink is Color ck ? new SolidColorBrush(A(ck, .85))
           : on ? new SolidColorBrush(Color.FromArgb(230, 255, 255, 255))
           : dim ? PadButton.DimBrush() : Palette.Brush("SecondaryBrush");
        var g = new FormattedText(glyph, System.Globalization.CultureInfo.CurrentUICulture,
           FlowDirection.LeftToRight, gTf, glyph.Length > 1 ? 15 : 22, gb, null,
           TextFormattingMode.Ideal, dpi);
        var c = new FormattedText(caption, System.Globalization.CultureInfo.CurrentUICulture,
           FlowDirection.LeftToRight, cTf, 11, cb, null, mode, dpi) {
            MaxTextWidth = Math.Max(10, r.Width - 10), MaxLineCount = 2,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        };
        double gap = 3, blockH = g.Height + gap + c.Height;
        // The gap is counted twice (once in blockH), so the block sits 1.5px above true centre.
        double y = r.Y + (r.Height - gap - blockH) / 2;
        dc.DrawText(g, new Point(r.X + (r.Width - g.Width) / 2, y));
        dc.DrawText(c, TextQuality.Snap(
           new Point(r.X + (r.Width - c.MaxTextWidth) / 2, y + g.Height + gap), dpi));
    }
}

/// <summary>Press physics shared by the keys: a press scale, a flip scale and a drop
/// offset on each element, played on click and on the matching keystroke.</summary>
public static class PressFx
{
    /// <summary>
    /// Reuses the group only if it has exactly this shape; any other RenderTransform on the element
    /// is replaced.
    /// </summary>
    static (ScaleTransform, ScaleTransform, TranslateTransform) Parts(FrameworkElement e)
    {
        if (e.RenderTransform is TransformGroup g && g.Children is { Count: 3 } &&
            g.Children[0] is ScaleTransform press && g.Children[1] is ScaleTransform flip &&
            g.Children[2] is TranslateTransform drop)
            return (press, flip, drop);
        var parts = (new ScaleTransform(), new ScaleTransform(), new TranslateTransform());
        var group = new TransformGroup();
        group.Children.Add(parts.Item1);
        group.Children.Add(parts.Item2);
        group.Children.Add(parts.Item3);
        e.RenderTransform = group;
        // Scaling about the centre keeps a pressed key from shrinking towards its top-left corner.
        e.RenderTransformOrigin = new Point(.5, .5);
        return parts;
    }

    public static ScaleTransform Flip(FrameworkElement e) => Parts(e).Item2;

    static void To(DependencyObject target, DependencyProperty prop, double to, int ms,
       IEasingFunction? ease = null)
    {
        var anim = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
        // Animatable covers the transforms, UIElement covers Opacity on the element itself.
        if (target is Animatable a) a.BeginAnimation(prop, anim);
        else if (target is UIElement u) u.BeginAnimation(prop, anim);
    }

    public static void Down(FrameworkElement e)
    {
        var (press, _, drop) = Parts(e);
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        To(press, ScaleTransform.ScaleXProperty, .955, 60, ease);
        To(press, ScaleTransform.ScaleYProperty, .955, 60, ease);
        To(drop, TranslateTransform.YProperty, 1.5, 60, ease);
        To(e, UIElement.OpacityProperty, .86, 60, ease);
    }

    public static void Up(FrameworkElement e)
    {
        var (press, _, drop) = Parts(e);
        // Skips restarting animations on every mouse-leave when the key was never pressed.
        if (press.ScaleX >= .999 && drop.Y <= .001 && e.Opacity >= .999) return;   // already at rest
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        To(press, ScaleTransform.ScaleXProperty, 1, 100, ease);
        To(press, ScaleTransform.ScaleYProperty, 1, 100, ease);
        To(drop, TranslateTransform.YProperty, 0, 100, ease);
        e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
           (double)e.GetAnimationBaseValue(UIElement.OpacityProperty), TimeSpan.FromMilliseconds(100))
           { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
    }

    /// <summary>A short spring up from 2px below into place.</summary>
    public static void PopUp(FrameworkElement e)
    {
        var drop = Parts(e).Item3;
        var anim = new DoubleAnimation(2, 0, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = .6 }
        };
        drop.BeginAnimation(TranslateTransform.YProperty, anim);
    }

    public static event Action<string>? KeyPressed;

    public static void Flash(string key) => KeyPressed?.Invoke(key);

    /// <summary>Plays a 90 ms press on <paramref name="e"/> whenever <see cref="Flash"/>
    /// reports its key, while the element is loaded.</summary>
    public static void FollowKey(FrameworkElement e, Func<string> key)
    {
        Action<string> on = k =>
        {
            // key is read at each event, so it compares the glyph current at that moment.
            if (k != key()) return;
            Down(e);
            // A new timer per keystroke; each stops itself after one tick, so rapid presses just
            // overlap their releases.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            t.Tick += (_, _) => { t.Stop(); Up(e); };
            t.Start();
        };
        // KeyPressed is static, so without the Unloaded removal it would keep unloaded keys alive
        // and animating.
        e.Loaded += (_, _) => KeyPressed += on;
        e.Unloaded += (_, _) => KeyPressed -= on;
    }

    /// <summary>Progress ring from twelve o'clock, clockwise.</summary>
    public static void Ring(DrawingContext dc, Point c, double rad, double frac, Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A near-full ring is drawn as a whole ellipse, as an arc whose start and end meet draws
        // nothing.
        if (frac >= .999) { dc.DrawEllipse(null, pen, c, rad, rad); return; }
        if (frac <= .002) return;
        double a0 = -Math.PI / 2, a1 = a0 + frac * 2 * Math.PI;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(c.X + rad * Math.Cos(a0), c.Y + rad * Math.Sin(a0)), false, false);
            ctx.ArcTo(new Point(c.X + rad * Math.Cos(a1), c.Y + rad * Math.Sin(a1)), new Size(rad, rad), 0,
               frac > .5, SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
