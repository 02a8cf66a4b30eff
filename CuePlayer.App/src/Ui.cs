using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CuePlayer.App;

/// <summary>카드 · 입력칸 · 토글처럼 화면을 짜는 뼈대.</summary>
public static class Ui
{
  public static Style Style(string key) => (Style)Application.Current.FindResource(key);

  static FontFamily? font;
  /// <summary>UI 글꼴 — 한 번만 찾아둡니다. ResetFont로 비웁니다.</summary>
  public static FontFamily Font => font ??= (FontFamily)Application.Current.FindResource("UiFont");
  internal static void ResetFont() => font = null;

  /// <summary>Sets properties on an element inside an expression and hands it back.</summary>
  public static T Fx<T>(this T e, Action<T> set) { set(e); return e; }

  /// <summary>
  /// Without wrap, overflow is cut with an ellipsis; with wrap, it is never trimmed.
  /// </summary>
  public static TextBlock Text(string text, double size = 13.5, string brush = "TextBrush", bool bold = false, bool wrap = false)
    => Large(TextSize.Fs(new TextBlock
    {
      Text = text, Foreground = Palette.Brush(brush),
      FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
      TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
      TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
      VerticalAlignment = VerticalAlignment.Center,
    }, size));

  /// <summary>큰 글씨(15 이상)에는 UI 글꼴을 씁니다.
  /// 크기는 TextSize의 기준 크기가 있으면 그 값으로 봅니다.</summary>
  public static T Large<T>(T e) where T : FrameworkElement
  {
    // A NaN base means TextSize has no base size for the element, so the element's own font size
    // is used; other element types count as 0 and never get the UI font.
    var baseSize = TextSize.GetBase(e);
    var size = double.IsNaN(baseSize)
      ? e switch { TextBlock tb => tb.FontSize, Control c => c.FontSize, _ => 0 }
      : baseSize;
    if (size >= 15)
      e.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
    return e;
  }

  public static TextBlock Glyph(string glyph, double size = 14, string brush = "TextBrush")
    => new() { Text = glyph, FontSize = size, Foreground = Palette.Brush(brush), Style = Style("Glyph") };

  public static TextBlock Header(string text)
    => TextSize.Fs(new TextBlock { Text = text, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Palette.Brush("SecondaryBrush"), Margin = new(6, 14, 0, 6) }, 12.5);

  /// <summary>둥글게 감싼 카드 — 안의 줄들을 넣습니다.</summary>
  public static Border Card(params UIElement[] rows)
  {
    var panel = new StackPanel();
    foreach (var r in rows) panel.Children.Add(r);
    return new Border
    {
      Background = Palette.Brush("SurfaceBrush"), BorderBrush = Palette.Brush("StrokeBrush"),
      BorderThickness = new(1), CornerRadius = new(12), Padding = new(16, 2, 16, 2),
      Child = panel,
    };
  }

  /// <summary>줄 하나 — 왼쪽 글과 설명, 오른쪽에 조절기(마지막 줄에는 구분선을 긋지 않습니다).</summary>
  public static FrameworkElement Row(string label, string? note, UIElement? control, bool last = false, bool inline = false)
  {
    // 용어 옆의 ⓘ로 이미 안내가 보이면 설명 줄을 또 그리지 않습니다 — 같은 내용이 둘 나왔음.
    // "⚠️"로 시작하는 안내는 줄 아래에 바로 보여 줍니다 — 팁은 호버해야만 보임.
    var warning = note?.StartsWith("⚠\uFE0F", StringComparison.Ordinal) == true;
    // The note is drawn as a line under the label only for a warning or when inline is asked for;
    // otherwise it goes into the ⓘ tip, so it never appears twice. A blank note produces neither.
    var show = !string.IsNullOrWhiteSpace(note) && (warning || inline);

    var grid = new Grid { Margin = new(0, 8, 0, 8) };
    grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

    var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 14, 0) };
    left.Children.Add(Label(label, show ? null : note));
    if (show)
    {
      // The null-forgiving is backed by show, which is only true for a non-blank note.
      var sub = Text(note!, 12, warning ? "OrangeBrush" : "SecondaryBrush", wrap: true);
      sub.Margin = new(0, 2, 0, 0);
      left.Children.Add(sub);
    }
    grid.Children.Add(left);

    if (control is not null)
    {
      // The label takes the star column and the control the auto column, so the control keeps its
      // size and long labels wrap.
      Grid.SetColumn(control, 1);
      if (control is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
      grid.Children.Add(control);
    }

    if (last) return grid;
    var wrapper = new StackPanel();
    wrapper.Children.Add(grid);
    wrapper.Children.Add(new Border
    {
      Height = 1, Background = Palette.Brush("StrokeBrush"),
      Margin = new(0, 0, -16, 0),               // 카드 가장자리까지
    });
    return wrapper;
  }

  /// <summary>낯선 용어의 표준 라벨 — 안내(ⓘ)가 있으면 이름 오른쪽에 붙입니다.</summary>
  public static TextBlock Label(string label, string? tip, double size = 13.5)
  {
    var t = Text(label, size, wrap: true);
    if (!string.IsNullOrWhiteSpace(tip))
    {
      t.Inlines.Add(new InlineUIContainer(InfoTip(tip)) { BaselineAlignment = BaselineAlignment.Center });
    }
    return t;
  }

  /// <summary>ⓘ 안내 — 낯선 용어 옆에 둡니다.</summary>
  public static FrameworkElement InfoTip(string text)
  {
    var glyph = new TextBlock
    {
      Text = "\uE946", Style = Style("Glyph"),
      FontSize = 12, Foreground = Palette.Brush("SecondaryBrush"), Opacity = .75,
      Margin = new(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Help,
      Background = Brushes.Transparent,       // 글리프 둘레도 호버 영역으로 — 정확한 글자 위에서만 보이던 문제
    };
    // 마우스를 올리면 바로 보이고 60초 동안 머뭅니다.
    // 박스는 카드와 같은 색에 넉넉한 여백.
    var tip = new ToolTip
    {
      Content = TextSize.Fs(new TextBlock
      {
        Text = text, TextWrapping = TextWrapping.Wrap, Width = 260,
        Foreground = Palette.Brush("TextBrush"),
      }, size: 13),
      Background = Palette.Brush("SurfaceBrush"),
      BorderBrush = Palette.Brush("StrokeBrush"),
      Padding = new(12, 10, 12, 10),
    };
    tip.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
    glyph.ToolTip = tip;
    // Zero delays show the tip at once on hover, including when moving between tips; 60000 ms
    // keeps it up for 60 seconds.
    ToolTipService.SetInitialShowDelay(glyph, 0);
    ToolTipService.SetBetweenShowDelay(glyph, 0);
    ToolTipService.SetShowDuration(glyph, 60000);

    // 마우스가 닿으면 강조색으로 또렷해집니다.
    glyph.MouseEnter += (_, _) => { glyph.Foreground = Palette.Brush("AccentBrush"); glyph.Opacity = 1; };
    glyph.MouseLeave += (_, _) => { glyph.Foreground = Palette.Brush("SecondaryBrush"); glyph.Opacity = .75; };
    // 보조 기술에는 내용으로 — ⓘ만 읽히면 뜻을 알 수 없습니다(접근성).
    System.Windows.Automation.AutomationProperties.SetName(glyph, text);
    return glyph;
  }

  /// <summary>작은 켜기/끄기 스위치.</summary>
  public static CheckBox Switch(bool on, Action<bool> changed, bool enabled = true)
  {
    var s = new CheckBox { Style = Style("Switch"), IsChecked = on, IsEnabled = enabled };
    // Click, not Checked or Unchecked, so setting IsChecked in code does not call back; only user
    // toggles reach changed.
    s.Click += (_, _) => changed(s.IsChecked == true);
    return s;
  }

  /// <summary>동그란 버튼(일반형과 강조형). 글자 크기도 설정의 글씨 크기를 따릅니다(TextSize).</summary>
  public static Button Button(string text, Action click, bool enabled = true, string style = "Outline")
  {
    var b = new Button { Style = Style(style), Content = TextSize.Fs(new TextBlock { Text = text }, 13), IsEnabled = enabled };
    b.Click += (_, _) => click();
    return b;
  }

  /// <summary>선택 상자 — 버튼을 누르면 고를 항목이 메뉴로 뜹니다.</summary>
  public static Button Picker<T>(IReadOnlyList<(T Value, string Label)> options, T current,
    Action<T> picked, double minWidth = 0, bool enabled = true)
  {
    var label = TextSize.Fs(new TextBlock { Foreground = Palette.Brush("TextBrush"),
      TextTrimming = TextTrimming.CharacterEllipsis }, 13);
    // If current matches no option, the default tuple's null Label becomes an empty string.
    void Sync() => label.Text = options.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, current)).Label ?? "";
    var content = new StackPanel { Orientation = Orientation.Horizontal };
    content.Children.Add(label);
    content.Children.Add(new TextBlock { Text = "\uE70D", Style = Style("Glyph"), FontSize = 10,
      Margin = new(8, 1, 0, 0), Foreground = Palette.Brush("SecondaryBrush") });
    var b = new Button { Style = Style("Outline"), Content = content, MinWidth = minWidth,
      HorizontalContentAlignment = HorizontalAlignment.Left, IsEnabled = enabled };
    // Sync runs once up front so the button shows the current choice before any click.
    Sync();
    b.Click += (_, _) =>
    {
      // The menu is built anew on each click, so its checkmark follows the value last picked here.
      var menu = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
      foreach (var (value, item) in options)
      {
        // A separate copy per iteration, so each item's handler passes its own value.
        var captured = value;
        var mi = new MenuItem { Header = item, IsChecked = EqualityComparer<T>.Default.Equals(value, current) };
        // current is updated and the label synced before picked is called, so the button already
        // shows the new choice when the callback runs.
        mi.Click += (_, _) => { current = captured; Sync(); picked(captured); };
        menu.Items.Add(mi);
      }
      menu.IsOpen = true;
    };
    return b;
  }

  /// <summary>입력칸.</summary>
  public static TextBox Field(string text, string hint, double width = 0)
  {
    var f = new TextBox { Style = Style("Field"), Text = text, Tag = hint, MinHeight = 32, VerticalContentAlignment = VerticalAlignment.Center };
    if (width > 0) f.Width = width;
    return f;
  }

  /// <summary>가로로 놓기 — 항목 사이에 넉넉한 간격.</summary>
  public static StackPanel Horizontal(double spacing, params UIElement[] items)
  {
    var p = new StackPanel { Orientation = Orientation.Horizontal };
    foreach (var it in items)
    {
      // The gap goes only before the second and later items, and replaces their left margin while
      // keeping the other three sides; elements that are not FrameworkElements get no gap.
      if (p.Children.Count > 0 && it is FrameworkElement fe) fe.Margin = new(spacing, fe.Margin.Top, fe.Margin.Right, fe.Margin.Bottom);
      p.Children.Add(it);
    }
    return p;
  }
}
