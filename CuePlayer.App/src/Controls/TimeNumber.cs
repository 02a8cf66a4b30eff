/*
 * A WPF control that shows a single number and lets the user change it by dragging up or down, or
 * by double-clicking to type into a text box in the same grid cell. The value itself lives with
 * the owner: read supplies it, range supplies bounds fetched on every change, and change receives
 * each new value. Dragging and typed edits both go through Apply, which rounds, clamps, reports
 * and then calls Sync to redraw. Owners call Sync when the value changes elsewhere.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

// 시간·레벨 숫자 한 줄: 표시/편집 자리에 그대로 겹치는 입력칸, 위아래 드래그로
// 값을 바꾸고(Alt 미세) — 더블클릭해 직접 입력도.
public sealed class TimeNumber : Grid
{
    private readonly TextBlock display;
    private readonly TextBox input;
    private readonly Func<double> read;
    /// <summary>
    /// The flag is false for each intermediate drag step and true on mouse release or a committed
    /// edit.
    /// </summary>
    private readonly Action<double, bool> change; // 값 · end(true면 기록)
    private readonly Func<(double Lo, double Hi)> range;
    private readonly bool seconds, dB;

    /// <summary>
    /// Set on mouse down; Dragged measures from origin and adds the offset to start.
    /// </summary>
    private Point origin;
    private double start;
    private bool dragging, editing;

    public TimeNumber(Func<double> read, Action<double, bool> change,
        Func<(double Lo, double Hi)> range, bool seconds = false, bool dB = false)
    {
        this.read = read;
        this.change = change;
        this.range = range;
        this.seconds = seconds;
        this.dB = dB;
        Height = 25;
        Background = Brushes.Transparent; // 빈 부분도 집어 끌린다
        ToolTip = "위아래로 끌기 · Alt 미세 조절 · 두 번 클릭해 입력";

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        display = Ui.Text("", 18, "TextBrush", bold: true);
        row.Children.Add(display);
        if (seconds) row.Children.Add(TextSize.Fs(new TextBlock { Text = "초", Foreground = Palette.Brush("SecondaryBrush"), Margin = new Thickness(3, 6, 0, 0) }, 10));
        if (dB) row.Children.Add(TextSize.Fs(new TextBlock { Text = "dB", Foreground = Palette.Brush("SecondaryBrush"), Margin = new Thickness(3, 6, 0, 0) }, 10));

        input = Ui.Large(TextSize.Fs(new TextBox
        {
            Visibility = Visibility.Collapsed,
            FontWeight = FontWeights.SemiBold,
            MinWidth = 64,
            Foreground = Palette.Brush("TextBrush"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
        }, 18));

        void Commit(bool ok)
        {
            // A second call, such as from the focus loss that follows hiding the box after Enter,
            // returns here so the value is applied once.
            if (!editing) return;
            editing = false;
            // The '+' is stripped so a signed dB label like "+3.0" can be re-entered.
            double? parsed = seconds || dB
                ? (double.TryParse(input.Text.Trim().Replace("+", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var typed) ? typed : null)
                : EditValues.Parse(input.Text);
            // Escape passes ok as false, so typed text is discarded; non-finite numbers are also
            // ignored.
            if (ok && parsed is { } value && double.IsFinite(value)) Apply(value, true);
            input.Visibility = Visibility.Collapsed;
            row.Visibility = Visibility.Visible;
            Sync();
        }

        Children.Add(row);
        Children.Add(input);
        input.LostKeyboardFocus += (_, _) => Commit(true);
        input.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Escape) { Commit(e.Key == Key.Enter); e.Handled = true; }
        };
        MouseLeftButtonDown += (_, e) =>
        {
            if (editing || !IsEnabled) return;
            if (e.ClickCount == 2)
            {
                // The first click of a double click already began a drag with capture, so it is
                // cancelled here.
                dragging = false;
                ReleaseMouseCapture();
                editing = true;
                input.Text = Label(read());
                row.Visibility = Visibility.Collapsed;
                input.Visibility = Visibility.Visible;
                input.Focus();
                input.SelectAll();
            }
            else
            {
                origin = e.GetPosition(this);
                start = read();
                dragging = true;
                CaptureMouse();
            }
            e.Handled = true;
        };
        MouseMove += (_, e) =>
        {
            if (!dragging || e.LeftButton != MouseButtonState.Pressed) return;
            Apply(Dragged(e), false);
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (!dragging) return;
            dragging = false;
            ReleaseMouseCapture();
            Apply(Dragged(e), true);
        };
        // Losing capture ends the drag without a final change call.
        LostMouseCapture += (_, _) => dragging = false;
        Sync();
    }

    /// <summary>
    /// Moving up raises the value by 0.1 per unit, or 0.01 with Alt: starting at 2.0 and moving 30
    /// up gives 5.0, or 2.3 with Alt.
    /// </summary>
    private double Dragged(MouseEventArgs e) =>
        start + (origin.Y - e.GetPosition(this).Y) * (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0.01 : 0.1);

    private void Apply(double value, bool final)
    {
        var (lo, hi) = range();
        // Rounds to hundredths, so 1.234 becomes 1.23. Math.Max keeps Clamp from throwing when hi
        // is below lo, which yields lo.
        change(Math.Clamp(Math.Round(value * 100) / 100, lo, Math.Max(lo, hi)), final);
        Sync();
    }

    private string Label(double v)
    {
        // Values within 0.05 of zero show as an unsigned "0.0"; others get an explicit sign and
        // one decimal, so -3.26 shows as "-3.3".
        if (dB) return Math.Abs(v) < 0.05 ? "0.0" : v.ToString("+0.0;-0.0", CultureInfo.InvariantCulture);
        if (seconds) return v.ToString("0.0", CultureInfo.InvariantCulture);
        return EditValues.Clock(v, true);
    }

    public void Sync()
    {
        // Skipped while editing so the text being typed is not overwritten.
        if (!editing) display.Text = Label(read());
    }
}
