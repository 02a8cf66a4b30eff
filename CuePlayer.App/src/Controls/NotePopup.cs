/*
 * Builds and shows a small modeless window at the mouse pointer for editing a track's note held by
 * the player. When a list key is given, it also shows a multi-line host-script field stored in the
 * library for that track and list. Enter, Ctrl+Enter in the script field, and the save button all
 * go through one local Save. Save writes both values and closes the window. Escape, the clear
 * button, or losing activation also close it. The window is kept inside the work area once it has
 * loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;

namespace CuePlayer.App.Controls;

/// <summary>
/// 재생바 아래에 띄우는 가벼운 메모 창 — Owner 안의 작은 창이라 어떤 창(독립 플레이어/대기 창 등)
/// 에서도 마우스 위치에 표시되고, 모드리스라 VLC 처럼 포커스를 잃으면 저절로 닫힌다
/// (작업 표시줄에 안 뜸). (C#에서 창을 직접 만들어 XAML 리소스를 못 물려주므로 색은 Palette,
/// 폰트는 앱 리소스에서 끌어온다.)
///
/// listKey 를 넘기면(대기 줄 메모) 메모 아래에 사회자 시계(Ctrl+Shift+T)에 크게 띄울 멘트를
/// 곡별로 적는 칸이 붙는다 — Library 에 저장(대기목록 한정).
/// </summary>
public static class NotePopup
{
    public static void Show(FrameworkElement target, Track track, string listKey = null)
    {
        var player = App.Engine.Player;
        var lib = App.Engine.Library;
        // The window is wider when the script field is present. The same width is reused for the
        // title, the header and the script box.
        int w = listKey == null ? 268 : 348;
        var box = Ui.Field(player.Note(track.Path) ?? "", "예: 사회자 '입장하겠습니다' 끝나면", w);
        box.MaxLength = 120;
        // NaN height lets the note box size to its content, with MinHeight as the floor.
        box.Height = double.NaN;
        box.MinHeight = 34;
        box.Padding = new Thickness(10, 7, 10, 7);

        TextBox scriptBox = null;
        Window window = null;

        // Save captures window before it is assigned. This works only because it is reached from
        // events that fire after the window is created and shown.
        void Save()
        {
            player.SetNote(track.Path, box.Text);
            // scriptBox stays null without a list key, so only the note is written in that case.
            if (listKey != null && scriptBox != null)
            {
                lib.SetHostScript(scriptBox.Text, track.Path, listKey);
            }
            window.Close();
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Save();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                window.Close();
                e.Handled = true;
            }
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        var title = Ui.Text(track.Title, 14.5, "TextBrush", true);
        title.MaxWidth = w;
        title.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(title);
        panel.Children.Add(box);

        if (listKey != null)
        {
            var head = new DockPanel { Margin = new Thickness(0, 12, 0, 4), Width = w };
            var count = Ui.Text("", 11, "TertiaryBrush");
            DockPanel.SetDock(count, Dock.Right);
            head.Children.Add(count);
            var label = Ui.Label("사회자 멘트", "이 곡을 틀거나 대기할 때 사회자 시계(Ctrl+Shift+T)에 크게 떠요. 길면 휠 · Page Up/Down 으로 넘겨요");
            label.FontWeight = FontWeights.SemiBold;
            head.Children.Add(label);
            panel.Children.Add(head);

            scriptBox = Ui.Field(lib.HostScript(track.Path, listKey) ?? "",
                "예: 다음은 신랑 입장입니다. 큰 박수로 맞아 주세요.", w);
            scriptBox.AcceptsReturn = true;           // 줄바꿈은 Enter, 저장은 Ctrl+Enter
            scriptBox.TextWrapping = TextWrapping.Wrap;
            scriptBox.VerticalContentAlignment = VerticalAlignment.Top;
            scriptBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scriptBox.Height = 120;
            scriptBox.MaxLength = 2000;
            scriptBox.Padding = new Thickness(10, 7, 10, 7);
            // Keeps the counter label in step with the 2000-character MaxLength and fills it once
            // for the text already loaded.
            void Count() => count.Text = $"{scriptBox.Text.Length}/{2000}";
            scriptBox.TextChanged += (_, __) => Count();
            Count();
            scriptBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    window.Close();
                    e.Handled = true;
                }
            };
            // PreviewKeyDown catches Ctrl+Enter before the multi-line box handles Enter. A plain
            // Enter still inserts a line break.
            scriptBox.PreviewKeyDown += (_, e) =>
            {
                // 멀티라인이라 Ctrl+Enter 로 저장(어떤 줄에서든)
                if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    Save();
                    e.Handled = true;
                }
            };
            panel.Children.Add(scriptBox);
        }

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        // The clear button appears only when a note or a host script is already stored for this
        // track.
        if (player.Note(track.Path) != null || (listKey != null && lib.HostScript(track.Path, listKey) != null))
        {
            var rm = Ui.Button("지우기", () =>
            {
                // Clearing writes empty strings rather than removing entries, and it closes the
                // window without saving.
                player.SetNote(track.Path, "");
                if (listKey != null)
                {
                    lib.SetHostScript("", track.Path, listKey);
                }
                window.Close();
            }, true, "Outline");
            DockPanel.SetDock(rm, Dock.Left);
            actions.Children.Add(rm);
        }
        var ok = Ui.Button("저장", Save, true, "Outline");
        DockPanel.SetDock(ok, Dock.Right);
        actions.Children.Add(ok);
        panel.Children.Add(actions);

        // Left and Top take the pointer's screen position in device pixels and divide it by the
        // DPI scale to get window units. For example, 1500 px at 150% scaling gives 1000.
        window = new Window
        {
            Title = listKey == null ? "메모" : "메모 · 사회자 멘트",
            Content = panel,
            Owner = Window.GetWindow(target),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = target.PointToScreen(Mouse.GetPosition(target)).X / VisualTreeHelper.GetDpi(target).DpiScaleX,
            Top = target.PointToScreen(Mouse.GetPosition(target)).Y / VisualTreeHelper.GetDpi(target).DpiScaleY,
            Background = Palette.Brush("SurfaceBrush"),
            Foreground = Palette.Brush("TextBrush"),
            FontFamily = (FontFamily)System.Windows.Application.Current.FindResource("UiFont"),
        };
        // The title bar is set to match the current theme once the native window handle exists.
        window.SourceInitialized += (_, __) => Palette.DarkTitleBar(window, Palette.Current == AppTheme.Dark);
        // 작업 영역을 벗어나지 않게 화면 안으로 끌어들인다
        window.Loaded += (_, __) =>
        {
            box.Focus();
            box.CaretIndex = box.Text.Length;
            // Position is clamped only after Loaded, when the actual size is known. For example,
            // with a work-area bottom of 1040, Top 900 and height 250, Top moves to 790.
            var wa = SystemParameters.WorkArea;
            if (window.Top + window.ActualHeight > wa.Bottom)
            {
                window.Top = Math.Max(wa.Top, wa.Bottom - window.ActualHeight);
            }
            if (window.Left + window.ActualWidth > wa.Right)
            {
                window.Left = Math.Max(wa.Left, wa.Right - window.ActualWidth);
            }
        };
        // The IsVisible check skips a second Close when deactivation comes while the window is
        // already closing.
        window.Deactivated += (_, __) => { if (window.IsVisible) window.Close(); };   // VLC 처럼 포커스가 옮겨가면 닫기
        window.Show();
    }
}
