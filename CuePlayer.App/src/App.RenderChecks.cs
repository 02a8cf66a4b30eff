/*
 * Runs UI checks and renders review screenshots for the main window. It works on the shared `Ui`
 * and `Engine` state. The two `Notes` methods change a setting on a live `MainWindow`, force
 * layout, and report each expectation through the `note(name, ok, detail)` callback along with the
 * measured figures. The `Render` methods write short WAV files under the music folder, build
 * playlists in `Engine.Library`, then create a fresh `MainWindow` for each theme, style and
 * placement combination. Each window's content is detached and passed to `Save`, and the resulting
 * paths are appended to `saved`. Library and player state must be prepared before a window is
 * created, because each window reads the settings current at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CuePlayer.App;

public partial class App : System.Windows.Application
{
    static SettingsWindow? settings;

    // 글자 크기 % 가 바뀔 때 쓰는 글자 크기들
    // → 보이는 창 전부가 같이 커짐 · 칸 높이도 바뀌는 것들만 따로 (TextScale).
    // 단, 창을 새로 그리지 않고 지금 보이는 글자만 바꾸는 경로
    static void TextScaleNotes(Action<string, bool, string> note)
    {
        // Reads the live application resource stored under the key for a design size. After
        // `TextSize.Apply(120)` the key for 13 holds the scaled size, which these checks expect to
        // be 15.5.
        double Res(double size) => (double)System.Windows.Application.Current.FindResource(TextSize.Key(size));

        // The caller's percentage is kept here and put back at the end, so the checks leave the
        // text scale as they found it.
        int was = Ui.TextPercent;
        Ui.TextPercent = 100;
        TextSize.Apply(100);
        // The window is built at 100%, so the sizes read below are design sizes and serve as the
        // baseline for every later comparison.
        var w = new MainWindow();
        Pump();
        var root = (System.Windows.FrameworkElement)w.Content;
        // Forces a layout pass and then pumps twice before anything is measured, so that new font
        // sizes and row heights show up in the readings.
        void Hard() { root.UpdateLayout(); Pump(); Pump(); }
        Hard();
        double base13 = Res(13), base125 = Res(12.5);
        double titleSize = w.TitleText.FontSize, remainingSize = w.Remaining.FontSize;
        // The list extent and row count are kept to compare row heights at 120% and to confirm
        // that returning to 100% gives the same extent.
        double listH = w.List.ExtentHeight;
        int shown = w.List.Tracks.Count;

        // 설정 창 쪽 글 + 버튼 한 줄이면 됨
        var label = CuePlayer.App.Ui.Text("설정 글", 13, "TextBrush");
        // The label and button come from the shared `Ui` helpers rather than `MainWindow`, to show
        // that controls outside the main window also follow the scale. The dialog is never shown,
        // only closed at the end.
        var button = CuePlayer.App.Ui.Button("버튼", () => { });
        var dialog = new System.Windows.Window { Content = new System.Windows.Controls.StackPanel
        {
            Children = { label, button }
        }};

        // At 100% each resource equals its design key, and the title and remaining-time texts sit
        // at their design sizes of 24 and 18.
        note("글자 크기 100% = 디자인 크기 그대로", Res(13) == 13 && Res(12.5) == 12.5
            && titleSize == 24 && remainingSize == 18, $"제목 {titleSize} · 남은 시간 {remainingSize}");

        Ui.TextPercent = 120;
        TextSize.Apply(120);
        Hard();
        // The button's content is cast to a `TextBlock`, so the size checked is that of the
        // button's own text.
        var bigButton = (System.Windows.Controls.TextBlock)button.Content;
        // The expected figures are design size × 1.2 rounded to a half point: 13 → 15.6 → 15.5, 24
        // → 28.8 → 29, 18 → 21.6 → 21.5.
        note("120%: 리소스 · 지금 곡 제목 · 남은 시간 · 설정 글 · 버튼 글이 창을 다시 만들지 않고 바로 커짐",
            Res(13) == 15.5 && w.TitleText.FontSize == 29 && w.Remaining.FontSize == 21.5
            && label.FontSize == 15.5 && bigButton.FontSize == 15.5,
            $"Fs13 {Res(13)} · 제목 {w.TitleText.FontSize} · 남은 시간 {w.Remaining.FontSize} · 설정 {label.FontSize} · 버튼 {bigButton.FontSize}");
        // Each row is expected at 40, with 16 of the extent outside the rows. Five rows should
        // give 16 + 200 = 216. An empty list passes without measuring.
        note("120%: 곡 목록 줄 높이도 (34 → 40)",
            shown == 0 || Math.Abs(w.List.ExtentHeight - 16 - shown * 40) < 0.5,
            $"{shown}줄 · {listH} → {w.List.ExtentHeight}");
        note("120%: 계기판 위 칸 높이 (132 → 158 · 32 → 38)",
            w.ConsoleMainRow.Height.Value == 158 && w.ConsoleNextRow.Height.Value == 38,
            $"{w.ConsoleMainRow.Height.Value} · {w.ConsoleNextRow.Height.Value}");
        // `GetBase` still reports the design size 13 after scaling, and no font family is set
        // locally on the label. The font choice therefore keys off the design size, not the scaled
        // one.
        note("큰 글자 글꼴은 디자인 크기로 정함 (13 → 15.5 가 돼도 작은 글자 글꼴 그대로)",
            TextSize.GetBase(label) == 13
            && label.ReadLocalValue(System.Windows.Documents.TextElement.FontFamilyProperty) == System.Windows.DependencyProperty.UnsetValue, "");

        // 줄이기 — 디자인보다 작아지는 게 정상
        Ui.TextPercent = 80;
        TextSize.Apply(80);
        Hard();
        // At 80% text shrinks (13 → 10.4 → 10.5, 24 → 19.2 → 19), but the console row stays at
        // 132: rows grow with large text and do not shrink below design height.
        note("80%: 글자는 작아지고 계기판 칸은 그대로",
            Res(13) == 10.5 && w.TitleText.FontSize == 19
            && w.ConsoleMainRow.Height.Value == 132, $"Fs13 {Res(13)} · 제목 {w.TitleText.FontSize} · {w.ConsoleMainRow.Height.Value}");
        // The percentage is stored under `textScale`, and a fresh `UiState` reads 80 back.
        note("글자 크기 저장 = textScale 80",
            Engine.Settings.Get<double>("textScale") == 80 && new UiState(Engine).TextPercent == 80, "");

        Ui.TextPercent = 100;
        TextSize.Apply(100);
        Hard();
        note("100% 로 되돌리면 처음과 같음", w.TitleText.FontSize == titleSize
            && Math.Abs(w.List.ExtentHeight - listH) < 0.5
            && w.ConsoleMainRow.Height.Value == 132, $"제목 {w.TitleText.FontSize} · {w.List.ExtentHeight}");

        // Restores the saved percentage and removes the test windows.
        Ui.TextPercent = was;
        TextSize.Apply(was);
        dialog.Close();
        w.Hide();
    }

    // 재생목록 위치: 위(탭) · 왼쪽 · 오른쪽
    static void PlacementNotes(Action<string, bool, string> note)
    {
        // `check` only forwards to `note`.
        void check(string name, bool ok, string detail) => note(name, ok, detail);

        string was = Ui.PlaylistPlacement;
        double wasWidth = Ui.SideListWidth;
        Ui.PlaylistPlacement = "top";
        Ui.SideListWidth = 240;  // 캡처는 기본 폭으로 봄 — 실제 폭은 캡처 안에서 바꿔 확인
        var w = new MainWindow();
        Pump();
        var root = (System.Windows.FrameworkElement)w.Content;
        // Once detached, the content's width can be set directly through the host border instead
        // of by resizing a real window.
        w.Content = null;  // 창에서 떼어 정한 폭의 틀에 넣고 배치
        var host = new System.Windows.Controls.Border { Child = root };
        // Lays the host out at a given width and a fixed height of 720. This drives the
        // width-dependent rules: the side list narrowing, and its folding into tabs.
        void Hard(double width)
        {
            Pump();
            host.Measure(new System.Windows.Size(width, 720));
            host.Arrange(new System.Windows.Rect(0, 0, width, 720));
            host.UpdateLayout();
        }

        Hard(900);
        int lists = Engine.Library.Playlists.Count;
        // Top placement: tabs visible, side card collapsed, and one `Border` tab per playlist.
        check("재생목록 위치 기본 = 위 (탭, 옆 목록 없음)",
            w.TabCard.Visibility == System.Windows.Visibility.Visible && w.SideCard.Visibility == System.Windows.Visibility.Collapsed
                && System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<System.Windows.Controls.Border>(w.TabPanel.Children)) == lists,
            $"탭 {System.Linq.Enumerable.Count(w.TabPanel.Children.OfType<System.Windows.Controls.Border>())} / {lists}");

        // 왼쪽: 탭이 사라지고 옆 세로 목록 (플레이리스트마다 한 칸)
        Ui.PlaylistPlacement = "left";
        Hard(900);
        // The chip list is captured once here and reused for the first-chip and playing-chip
        // checks below.
        var chips = w.SidePanel.Children.OfType<System.Windows.Controls.Border>().ToList();
        // Left placement puts the side card in grid column 0 and empties the tab panel, so each
        // playlist appears in only one place.
        check("왼쪽: 탭 대신 곡 목록 왼쪽 세로 목록 (플레이리스트마다 한 칸)",
            w.TabCard.Visibility == System.Windows.Visibility.Collapsed && w.SideCard.Visibility == System.Windows.Visibility.Visible
                && System.Windows.Controls.Grid.GetColumn(w.SideCard) == 0
                && chips.Count == lists && w.TabPanel.Children.Count == 0,
            $"칸 {chips.Count} / {lists} · 폭 {w.SideCard.ActualWidth:0}");

        // At least one playlist must exist here; indexing an empty library throws.
        var first = Engine.Library.Playlists[0];
        // With no chips the text list is empty, so the next check fails instead of throwing.
        var side = chips.Count > 0 ? TextsOf(chips[0]).Select(text => text.Text).ToList() : new List<string>();

        // 옆 목록 칸 = 플레이리스트 이름 + '곡 수 · 총 길이'
        check("옆 목록 칸 = 이름 + 'N곡 · 총 길이'",
            side.Contains(first.Name) && side.Any(text => text.EndsWith("곡")),
            string.Join(" | ", side));

        // 재생 중이면 지금 목록 칸에 '재생 중'
        var playingId = Engine.Player.QueueListID;
        // The chip for the playing queue is found by matching its list node id to `QueueListID`.
        var nowChip = chips.FirstOrDefault(chip => ListChip.Of(chip).Node?.Id == playingId);
        // When nothing is playing this check passes without looking for a chip.
        check("재생 중인 목록 칸에 '재생 중'", !Engine.Player.IsPlaying
                || (nowChip != null && TextsOf(nowChip).Any(text => text.Text == "재생 중")),
            !Engine.Player.IsPlaying ? "재생 안 함(건너뜀)" : playingId ?? "");

        // 탭에 있던 검색칸이 옆 목록에 직접 붙음
        check("왼쪽: 검색칸은 '재생목록' 머리 줄로", w.SearchHost.Parent == w.SideSearchSlot, "");

        // 폭 바꾸면 저장 · 170~420
        check("옆 목록 기본 폭 240", Math.Abs(w.SideCard.ActualWidth - 240) < 1, $"{w.SideCard.ActualWidth:0}");
        Ui.SideListWidth = 300;
        Hard(900);
        check("옆 목록 폭 바꾸면 저장 (playlistSideWidth)",
            Math.Abs(w.SideCard.ActualWidth - 300) < 1 && Engine.Settings.Get<double>("playlistSideWidth") == 300,
            $"{w.SideCard.ActualWidth:0}");
        // Out-of-range widths are clamped: 10 becomes 170 and 9999 becomes 420.
        Ui.SideListWidth = 9999;
        Ui.SideListWidth = 10;
        var narrow = Ui.SideListWidth;
        Ui.SideListWidth = 9999;
        check("옆 목록 폭은 170~420", narrow == 170 && Ui.SideListWidth == 420, $"{narrow} · {Ui.SideListWidth}");
        // Width is set back to 300 so the narrow-window checks start from a known side width.
        Ui.SideListWidth = 300;

        // 창이 좁아지면 옆 목록을 줄여 곡 목록이 400 쓰게 함 · 더 좁으면 위 탭으로 접힘
        Hard(650);
        // At 650 wide the side list gives way so the track list keeps 400: 650 − 400 = 250.
        check("창이 좁으면 옆 목록을 줄여 곡 목록 400 은 남김",
            w.SideCard.Visibility == System.Windows.Visibility.Visible
                && Math.Abs(w.SideCard.ActualWidth - 250) < 1.5,
            $"{w.SideCard.ActualWidth:0}");
        // At 560, 560 − 400 leaves 160, below the 170 minimum, and here the side list folds into
        // tabs. The saved placement stays `left`, so widening the window brings the side list
        // back.
        Hard(560);
        check("더 좁으면 위 탭으로 접힘 (목록은 늘 고를 수 있게)",
            w.SideCard.Visibility == System.Windows.Visibility.Collapsed && w.TabCard.Visibility == System.Windows.Visibility.Visible
                && System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<System.Windows.Controls.Border>(w.TabPanel.Children)) == lists
                && Ui.PlaylistPlacement == "left",
            $"탭 {System.Linq.Enumerable.Count(w.TabPanel.Children.OfType<System.Windows.Controls.Border>())}");
        Hard(900);
        check("다시 넓히면 옆 목록으로", w.SideCard.Visibility == System.Windows.Visibility.Visible && w.TabCard.Visibility == System.Windows.Visibility.Collapsed, "");

        // 오른쪽: 같은 목록을 곡 목록 오른쪽에 (경계 손잡이는 왼쪽)
        Ui.PlaylistPlacement = "right";
        // Right placement moves the card to column 2 and pins the resize grip to its left edge,
        // facing the track list.
        Hard(900);
        check("오른쪽: 같은 목록을 곡 목록 오른쪽에 (경계 손잡이는 왼쪽)",
            System.Windows.Controls.Grid.GetColumn(w.SideCard) == 2 && w.SideGrip.HorizontalAlignment == System.Windows.HorizontalAlignment.Left
                && System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<System.Windows.Controls.Border>(w.SidePanel.Children)) == lists
                && w.SideCard.Visibility == System.Windows.Visibility.Visible, "");
        check("재생목록 위치 저장 = playlistPlacement right",
            Engine.Settings.Get<string>("playlistPlacement") == "right" && new UiState(Engine).PlaylistPlacement == "right", "");
        // Only the stored value is changed, to an unknown word; a fresh `UiState` maps it back to
        // `top`.
        Engine.Settings.Set("playlistPlacement", "가운데");
        check("모르는 저장값은 위", new UiState(Engine).PlaylistPlacement == "top", "");

        // Selecting the last playlist through `Ui` stands in for a change made elsewhere.
        var other = Engine.Library.Playlists.Last();
        Ui.SelectedList = other.Id;
        Pump();
        // The selected chip is recognised by its row `Grid` having two children.
        var selected = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<System.Windows.Controls.Border>(w.SidePanel.Children),
            chip => ListChip.Of(chip).Node?.Id == other.Id);
        check("다른 곳에서 목록을 바꾸면 옆 목록 강조도 따라감",
            selected?.Child is System.Windows.Controls.Grid sideRow && sideRow.Children.Count == 2, other.Name);

        Ui.PlaylistPlacement = "top";
        Hard(900);
        // Returning to top must move the search box back out of the side slot and clear the side
        // panel.
        check("다시 위: 검색칸 · 탭 원래 자리",
            w.SearchHost.Parent != w.SideSearchSlot && w.TabCard.Visibility == System.Windows.Visibility.Visible
                && w.SideCard.Visibility == System.Windows.Visibility.Collapsed && w.SidePanel.Children.Count == 0, "");

        // Detaches the content from the host and restores the caller's placement and width.
        host.Child = null;
        Ui.PlaylistPlacement = was;
        Ui.SideListWidth = wasWidth;
    }

    // 곡을 놓아 새 목록을 만들 때 보이는 안내 — 창 모양 × 재생목록 위치 × 테마
    static void RenderDropNew(string outDir, string music, List<string> saved)
    {
        Remote.TurnAllOff();
        string lib = System.IO.Path.Combine(music, "빈곳놓기");
        System.IO.Directory.CreateDirectory(lib);
        var files = new List<string>();
        // Each file holds 40000 zero samples at 8000 Hz, 16-bit mono, which is five seconds of
        // silence.
        foreach (string name in new[] { "01 입장", "02 개회", "03 축하 공연" })
        {
            string file = System.IO.Path.Combine(lib, name + ".wav");
            using (var writer = new NAudio.Wave.WaveFileWriter(file, new NAudio.Wave.WaveFormat(8000, 16, 1)))
                writer.WriteSamples(new float[40000], 0, 40000);
            files.Add(file);
        }
        // `CreatePlaylist` returns the id used for selection. The second, two-track list means the
        // placement views show more than one playlist.
        string filled = Engine.Library.CreatePlaylist("행사 본식", files);
        Engine.Library.CreatePlaylist("식전 대기", files.Take(2));
        Ui.SelectedList = filled;
        Ui.Select(files.Take(2));   // '2곡 · 총 …' 머리 줄이 선택 수를 읽어 새기려고 먼저 고름

        Pump();
        string was = Ui.PlaylistPlacement;
        string wasStyle = Ui.WindowStyle;
        // Produces 2 themes × 2 styles × 2 placements = 8 PNGs. The theme is not restored
        // afterwards.
        foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(theme);
            Ui.Theme = theme;
            string m = theme == AppTheme.Dark ? "dark" : "light";
            // 한 판 · 카드 × 위 · 왼쪽
            foreach (var style in new[] { "한 판", "카드" })
            {
                Ui.WindowStyle = style;
                foreach (var place in new[] { "top", "left" })
                {
                    Ui.PlaylistPlacement = place;
                    // A new window is built for each combination because it picks up the style and
                    // placement current when it is created.
                    var win = new MainWindow();
                    Pump();
                    win.ShowTrackNewListHint(2);
                    Pump();
                    var root = (System.Windows.FrameworkElement)win.Content;
                    win.Content = null;
                    // Gives the detached content the theme text colour through a resource
                    // reference before it is rendered on its own.
                    root.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextBrush");
                    // Produces names such as `dropnew-left-card-light.png`.
                    saved.Add(Save(root, 1000, 640, System.IO.Path.Combine(outDir, $"dropnew-{place}-{(style == "한 판" ? "unified" : "card")}-{m}.png")));
                }
            }
        }
        Ui.PlaylistPlacement = was;
        Ui.WindowStyle = wasStyle;
    }

    // 파일을 곡 목록 안에 놓을 때 보이는 자리 — 곡 줄 사이 · 부 제목 줄 앞
    static void RenderDropAt(string outDir, string music, List<string> saved)
    {
        Remote.TurnAllOff();
        string lib = System.IO.Path.Combine(music, "자리놓기");
        System.IO.Directory.CreateDirectory(lib);
        var files = new List<string>();
        // Six five-second silent files make a list long enough to show a drop marker between rows.
        foreach (string name in new[] { "01 식전 대기", "02 입장", "03 개회", "04 축하 공연", "05 만찬", "06 폐회" })
        {
            string file = System.IO.Path.Combine(lib, name + ".wav");
            using (var writer = new NAudio.Wave.WaveFileWriter(file, new NAudio.Wave.WaveFormat(8000, 16, 1)))
                writer.WriteSamples(new float[40000], 0, 40000);
            files.Add(file);
        }
        string filled = Engine.Library.CreatePlaylist("행사 본식", files);
        // Places the section title `2부 축하 무대` at `files[3]` in the playlist.
        Engine.Library.SetSection(new Core.ListSection("2부 축하 무대", false), files[3], filled);
        Ui.SelectedList = filled;
        Ui.Select(Array.Empty<string>());
        Pump();
        string was = Ui.PlaylistPlacement;
        Ui.PlaylistPlacement = "top";
        foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(theme);
            Ui.Theme = theme;
            string m = theme == AppTheme.Dark ? "dark" : "light";
            // 곡 줄 사이 / 부 제목 줄 자리
            foreach (var (position, name) in new[] { (2, "between"), (4, "section") })
            {
                var win = new MainWindow();
                Pump();
                // Shows the drop marker at the given position without dropping any file.
                win.List.PreviewFileDrop(position);
                Pump();
                var root = (System.Windows.FrameworkElement)win.Content;
                win.Content = null;
                root.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextBrush");
                saved.Add(Save(root, 1000, 640, System.IO.Path.Combine(outDir, $"dropat-{name}-{m}.png")));
            }
        }
        Ui.PlaylistPlacement = was;
    }

    // 레이아웃 비교 — 창 모양 · 재생목록 둔 위치 · 테마를 가로지른 PNG 모음(검토용)
    // + 설정 창 두 쪽(재생 · 화면) · 곡 음량 조정 창
    static void RenderPlacement(string outDir, string music, List<string> saved)
    {
        Remote.TurnAllOff();
        // 레벨이 서로 다른 곡들을 실제로 만들어 넣어 레벨 표시를 확인
        var sources = new[]
        {
            ("01 식전 대기 · 감성 피아노", 168, -19.2), ("02 입장 · 재즈 환영", 152, -15.1),
            ("03 개회 · 웅장한 오프닝", 124, -15.8), ("04 내빈 소개 · 웅장한 팡파르", 117, -17.0),
            ("05 시상 · 드라마틱 시상", 98, -13.6), ("06 만찬 · 보사노바 카페", 158, -16.3),
            ("07 축하 공연 · 빅밴드 스윙", 154, -16.9), ("08 송년 영상 · 따뜻한 송년", 131, -21.4),
            ("09 폐회 · 벅찬 마무리", 76, -16.0),
        };
        string level = System.IO.Path.Combine(music, "송년의밤-레벨");
        System.IO.Directory.CreateDirectory(level);
        var files = new List<string>();
        foreach (var (name, seconds, rms) in sources)
        {
            string file = System.IO.Path.Combine(level, name + ".wav");
            // Converts the dB figure to a linear amplitude: −16 gives about 0.158 and −20 gives
            // 0.1.
            double amp = Math.Pow(10, rms / 20);
            using (var writer = new NAudio.Wave.WaveFileWriter(file, new NAudio.Wave.WaveFormat(8000, 16, 1)))
            {
                // `seconds` × 8000 samples of a 1000 Hz sine wave; the 168-second track has
                // 1,344,000 samples.
                var tone = new float[8000 * seconds];
                for (int i = 0; i < tone.Length; i++)
                    tone[i] = (float)(amp * Math.Sin(2 * Math.PI * 1000 * i / 8000));
                writer.WriteSamples(tone, 0, tone.Length);  // 목표 평균으로 맞춤 — 캡처에 비교가 드러남
            }
            files.Add(file);
        }
        // 1부 · 부 제목 세 개
        string first = Engine.Library.CreatePlaylist("송년의 밤 1부", files);
        // Three section titles are placed, at the first, third and sixth tracks.
        Engine.Library.SetSection(new Core.ListSection("식전", false), files[0], first);
        Engine.Library.SetSection(new Core.ListSection("1부 · 개회식", true), files[2], first);
        Engine.Library.SetSection(new Core.ListSection("2부 · 만찬", true), files[5], first);

        // 2부 + 목록 여러 개
        var extras = new[] { "송년의 밤 2부", "시상식 · 수상자 등단", "식사 · 만찬 BGM", "레크리에이션",
                             "행운권 추첨", "마무리 · 퇴장", "웨딩 (예비)", "효과음 모음" };
        // Each extra list skips `i % 4` tracks and takes `2 + i % 5`. For example, `i = 3` takes
        // tracks 3–7, and `i = 7` skips 3 and takes 4.
        for (int i = 0; i < extras.Length; i++)
            Engine.Library.CreatePlaylist(extras[i], files.Skip(i % 4).Take(2 + i % 5));

        // 분석과 곡 길이는 비동기 — 끝날 때까지 기다림
        foreach (string file in files)
        {
            // The analyzer reports through a callback. The loop pumps while waiting up to 20 s per
            // file, and on timeout moves on without failing.
            bool done = false;
            Engine.Analyzer.Analyze(file, _ => done = true);
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (!done && wait.Elapsed.TotalSeconds < 20) { Pump(); Thread.Sleep(10); }
        }
        var wait2 = System.Diagnostics.Stopwatch.StartNew();
        // Also waits up to 10 s until the library has a duration for every file, so time readouts
        // are filled before capture.
        while (wait2.Elapsed.TotalSeconds < 10 && files.Any(file => Engine.Library.Duration(file) == null))
        { Pump(); Thread.Sleep(20); }

        // 창 하나 캡처 공통
        string Shot(string name, double width, double? height)
        {
            var shotRoot = new MainWindow();
            Pump();
            var r = (System.Windows.FrameworkElement)shotRoot.Content;
            shotRoot.Content = null;
            return Save(r, width, height, System.IO.Path.Combine(outDir, name));
        }
        Ui.SelectedList = first;
        Ui.ShowLevels = true;
        // These loudness settings act as the defaults. Each variant below changes one of them for
        // a single shot and puts it back right away.
        Engine.Player.Normalize = true;
        Engine.Player.LoudnessTarget = -16;
        Engine.Player.LoudnessRaise = true;
        Engine.Player.Crossfade = 0;
        // Starts playback at track index 4 and seeks to 26 s, so the screenshots show a track in
        // progress with a note and a selected row.
        Engine.Player.Play(Engine.Library.Playlist(first).Tracks, 4, first);
        Engine.Player.Seek(26);
        Engine.Player.SetNote(files[4], "사회자 멘트 끝나면 바로 다음 곡");
        Ui.Select(new[] { files[4] });
        // Five engine ticks with pumping let the playing state reach the window before any
        // capture.
        for (int i = 0; i < 5; i++) { Engine.Tick(); Pump(); }
        // For each theme this writes six style and placement shots, three loudness variants, two
        // narrow shots, settings pages and the gain window.
        foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(theme);
            Ui.Theme = theme;
            string m = theme == AppTheme.Dark ? "dark" : "light";
            foreach (var style in new[] { "계기판", "한 판", "카드" })
            {
                Ui.WindowStyle = style;
                string styleId = style == "계기판" ? "console" : style == "한 판" ? "unified" : "card";
                foreach (var place in new[] { "left", "right" })
                {
                    Ui.PlaylistPlacement = place;
                    saved.Add(Shot($"main-{place}-{styleId}-{m}.png", 1000, 720));
                }
            }
            Ui.WindowStyle = "계기판";
            Ui.PlaylistPlacement = "top";
            // LUFS + 작게 올림
            saved.Add(Shot($"main-top-console-lufs-{m}.png", 1000, 720));
            // 올리지 않는 상태
            Engine.Player.LoudnessRaise = false;
            saved.Add(Shot($"main-top-console-lufs-noraise-{m}.png", 1000, 720));
            Engine.Player.LoudnessRaise = true;
            Engine.Player.Normalize = false;
            saved.Add(Shot($"main-top-console-rms-{m}.png", 1000, 720));
            Engine.Player.Normalize = true;

            // 좁은 창 · 접힌 폭
            Ui.PlaylistPlacement = "left";
            Ui.WindowStyle = "한 판";
            saved.Add(Shot($"main-left-narrow-unified-{m}.png", 600, 640));
            saved.Add(Shot($"main-left-folded-unified-{m}.png", 440, 640));

            // 설정 창 두 쪽
            foreach (string id in new[] { "playback", "display" })
            {
                // `TakePanel` hands back the settings content or null; null is skipped. The margin
                // is added because the panel is rendered outside its window.
                var settingsWindow = new SettingsWindow(id);
                Pump();
                var panel = settingsWindow.TakePanel();
                if (panel != null)
                {
                    panel.Margin = new System.Windows.Thickness(22, 10, 22, 18);
                    saved.Add(Save(panel, 550, null, System.IO.Path.Combine(outDir, $"settings-{id}-{m}.png")));
                }
            }

            // 음량 맞춤을 끈 재생 설정 · 곡 음량 조정 창
            Engine.Player.Normalize = false;
            // Playback settings are rendered again with volume matching off. `Normalize` is
            // restored afterwards for the next theme.
            var settingsRms = new SettingsWindow("playback");
            Pump();
            var panelRms = settingsRms.TakePanel();
            if (panelRms != null)
            {
                panelRms.Margin = new System.Windows.Thickness(22, 10, 22, 18);
                saved.Add(Save(panelRms, 550, null, System.IO.Path.Combine(outDir, $"settings-playback-off-{m}.png")));
            }
            Engine.Player.Normalize = true;
            // Opens the gain window for the first track with a throwaway border as anchor, then
            // renders its content.
            Controls.GainPopup.Show(new System.Windows.Controls.Border(),
                Engine.Library.Playlist(first).Tracks[0], true);
            saved.Add(Save(Controls.GainPopup.RenderedContent, 760, 500,
                System.IO.Path.Combine(outDir, $"gain-{m}.png")));
        }
        // Ends on the unified style with top placement rather than the values in place before the
        // method ran.
        Ui.WindowStyle = "한 판";
        Ui.PlaylistPlacement = "top";
    }

    // 제품 다듬기 검토 화면
    static void RenderPolish(string outDir, string music, List<string> saved)
    {
        // Setup must run first, because the views render the playlists it creates.
        RenderPolishSetup(music);
        RenderPolishViews(outDir, saved);
    }
}
