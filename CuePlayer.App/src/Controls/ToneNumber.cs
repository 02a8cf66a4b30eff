/*
 * Shows a numeric setting as a bold value with a unit, and edits it by vertical mouse drag or by
 * typing after a double-click. The value is not held here: the read and write delegates reach its
 * owner, and Sync reloads the display from read. Drags and typed input both pass through Apply,
 * which rounds to step, clamps to min..max and writes. The editing and dragging flags keep the two
 * modes apart, and Commit returns to display mode.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CuePlayer.App.Controls;

/// <summary>
/// Sound 수치를 조작하는 곳은 넓은 표면이 아니라 숫자 자체다. 평소에는 값과 단위만 두어
/// 시각적 부담을 주지 않고, 위로 끌면 오르고 아래로 끌면 내리며(세로가 값의 축),
/// 더블클릭하면 입력칸으로 바뀐다.
/// </summary>
public sealed class ToneNumber : Grid
{
    private readonly TextBlock display;
    private readonly TextBox input;
    private readonly Func<double> read;
    private readonly Action<double> write;
    private readonly double step;
    private readonly double min;
    private readonly double max;
    private readonly bool snap;
    /// <summary>
    /// Pointer position and value at the press. Drag offsets are measured from these rather than
    /// accumulated per move, so rounding error cannot build up.
    /// </summary>
    private Point origin;
    private double start;
    private bool dragging;
    private bool editing;

    public ToneNumber(Func<double> read, Action<double> write, string unit, double step = 0.1,
        double min = -100_000, double max = 100_000, bool snap = false)
    {
        this.read = read;
        this.write = write;
        this.step = step;
        this.min = min;
        this.max = max;
        this.snap = snap;
        Height = 25;
        Background = Brushes.Transparent;
        ToolTip = "위아래로 끌기 · Alt 미세 조절 · 두 번 클릭해 입력";

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        display = Ui.Text("", 18, "TextBrush", bold: true);
        row.Children.Add(display);
        row.Children.Add(TextSize.Fs(new TextBlock { Text = unit, Foreground = Palette.Brush("SecondaryBrush"), Margin = new Thickness(3, 6, 0, 0) }, 10));

        input = Ui.Large<TextBox>(TextSize.Fs(new TextBox
        {
            Visibility = Visibility.Collapsed,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("TextBrush"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent
        }, 18));

        Children.Add(row);
        Children.Add(input);
        // Losing focus saves. Commit's editing guard makes any call after Enter or Escape do
        // nothing.
        input.LostKeyboardFocus += (_, _) => Commit(save: true);
        input.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                Commit(save: e.Key == Key.Enter);
                e.Handled = true;
            }
        };
        MouseLeftButtonDown += (_, e) =>
        {
            if (editing)
            {
                return;
            }

            // The first click of a double-click already started a drag, so the second click
            // cancels it before switching to the text box.
            if (e.ClickCount == 2)
            {
                dragging = false;
                ReleaseMouseCapture();
                editing = true;
                input.Text = read().ToString(CultureInfo.CurrentCulture);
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
            if (dragging && e.LeftButton == MouseButtonState.Pressed)
            {
                // Moving up lowers Y, so origin.Y minus the current Y is positive and raises the
                // value. With step 0.1, dragging 30 px up adds 3.0, or 0.3 with Alt held.
                Apply(start + ((origin.Y - e.GetPosition(this).Y) * step *
                    (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 0.1 : 1)), drag: true);
            }
        };
        MouseLeftButtonUp += (_, _) => { dragging = false; ReleaseMouseCapture(); };
        // Capture can be taken away without a button-up, so the drag ends here as well.
        LostMouseCapture += (_, _) => dragging = false;
        Sync();
    }

    private void Apply(double value, bool drag)
    {
        // Example: 1.234 with step 0.1 becomes 12 steps, 1.2. Midpoints round away from zero.
        value = Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        // With snap on, a drag result within ±0.3 of zero becomes exactly 0; typed values skip
        // this. Clamping runs after snapping, so min and max still hold.
        write(Math.Clamp(drag && snap && Math.Abs(value) <= 0.3 ? 0 : value, min, max));
        Sync();
    }

    private void Commit(bool save)
    {
        if (!editing)
        {
            return;
        }

        editing = false;
        // Text is parsed in the current culture, the same culture used to show it. Unparsable,
        // infinite or NaN text, or Escape, leaves the stored value unchanged.
        if (save && double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && double.IsFinite(value))
        {
            Apply(value, drag: false);
        }

        input.Visibility = Visibility.Collapsed;
        ((StackPanel)Children[0]).Visibility = Visibility.Visible;
        Sync();
    }

    public void Sync()
    {
        if (!editing)
        {
            // While editing, the text box owns the shown value. The display shows an integer when
            // step is 1 or more, otherwise one decimal.
            display.Text = read().ToString(step >= 1 ? "0" : "0.0", CultureInfo.CurrentCulture);
        }
    }
}
