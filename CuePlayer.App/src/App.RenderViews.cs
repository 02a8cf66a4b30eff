/*
 * Draws sample screens, context menus, cue sheets, play logs and presenter-clock states into
 * image, XPS and PDF files under outDir, appending each path to the caller's saved list. Before
 * each themed view, Palette.Apply switches the global theme, then a window or preview is built,
 * Pump is called, and its content is detached and handed to Save. The methods also change shared
 * state: the theme stays at whatever was applied last, HostMessage.Shared is swapped and restored,
 * and RenderBundleA creates a library playlist and sets Ui.SelectedList. Context menus have no
 * host window, so they are laid out and rendered into a RenderTargetBitmap by hand.
 */
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CuePlayer.Core;

namespace CuePlayer.App
{
    public partial class App : System.Windows.Application
    {
        private static AnnounceWindow? announce;

        /// <summary>마감한 폴리시 화면을 outDir 에 그린다. 인쇄 경로는 건드리지 않는다.</summary>
        private static void RenderPolishViews(string outDir, List<string> saved)
        {
            // 글꼴 진단 — 굵기별로 실제 잡힌 글꼴 파일. 한국어 글리프가 싣지 않는 굵기가 있으면 거기서 글꼴 대체가 일어난다
            var family = CuePlayer.App.Ui.Font;
            // Writes the family source and then one line per typeface it reports; when
            // TryGetGlyphTypeface fails for a typeface, the line ends in the no-glyph marker
            // instead of a file URI and weight.
            Console.WriteLine($"[글꼴] UiFont = {family.Source}");
            foreach (var tf in family.GetTypefaces())
                Console.WriteLine($"  {tf.FontFamily.Source} · {tf.Weight} · " + (tf.TryGetGlyphTypeface(out var gt) ? $"{gt.FontUri} ({gt.Weight})" : "글리프 없음"));
            {
                // Stacks one TextBlock per weight in the four-weight list, all with the same
                // sample text and size, so the saved image shows the weights side by side.
                var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
                foreach (var w in new[] { FontWeights.Normal, FontWeights.Medium, FontWeights.SemiBold, FontWeights.Bold })
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = $"구분선 1부 · 개회식 여기서 멈춤 3곡 · 2:29 — {w}",
                        FontSize = 15, FontWeight = w, Foreground = Palette.Brush("TextBrush"),
                    });
                saved.Add(Save(panel, 560, path: Path.Combine(outDir, "font-weights.png")));
            }

            // Each theme pass writes main, settings, announce and menu images whose names end in
            // dark or light, so four files per theme reach saved when nothing fails.
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                // The theme is applied before the windows are constructed so their brushes resolve
                // against that palette.
                Palette.Apply(theme);
                var key = theme == AppTheme.Dark ? "dark" : "light";
                var main = new MainWindow();
                Pump();
                // The content is taken out of the window by setting Content to null, so the
                // element no longer has the window as its parent and can be measured and rendered
                // on its own by Save.
                var m = (System.Windows.FrameworkElement)main.Content; main.Content = null;
                saved.Add(Save(m, width: 760, height: 680, path: Path.Combine(outDir, $"main-{key}.png")));

                var s = new SettingsWindow("playback");
                Pump();
                var se = (System.Windows.FrameworkElement)s.Content; s.Content = null;
                saved.Add(Save(se, width: 760, height: 560, path: Path.Combine(outDir, $"settings-{key}.png")));

                var ann = new AnnounceWindow();
                Pump();
                var an = (System.Windows.FrameworkElement)ann.Content; ann.Content = null;
                saved.Add(Save(an, width: 540, path: Path.Combine(outDir, $"announce-{key}.png")));

                // 곡 메뉴 — 플레이리스트 곡의 우클릭 메뉴
                try
                {
                    // Any exception while building or rendering the menu is caught below and only
                    // logged, so the theme loop goes on and that theme's menu file is simply not
                    // added to saved.
                    var menu = new System.Windows.Controls.ContextMenu();
                    var @double = new System.Windows.Controls.MenuItem { Header = "재생 방식" };
                    @double.Items.Add(new System.Windows.Controls.MenuItem { Header = "다음 곡 재생", IsChecked = true });
                    menu.Items.Add(@double);
                    menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "끝나면 멈춤", InputGestureText = "S", IsChecked = true });
                    menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "게인 · EQ…", InputGestureText = "G" });
                    menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "위에 구분선 넣기…" });
                    menu.Items.Add(new System.Windows.Controls.Separator());
                    menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "목록에서 빼기", InputGestureText = "Delete", IsEnabled = false });
                    menu.SetResourceReference(System.Windows.Documents.TextElement.FontFamilyProperty, "UiFont");
                    // Measure, arrange and layout run once, Pump is called, and the same three
                    // steps run again, so the size used for the bitmap reflects any change made
                    // while pending work ran.
                    menu.Measure(new Size(400, double.PositiveInfinity));
                    menu.Arrange(new Rect(menu.DesiredSize));
                    menu.UpdateLayout();
                    Pump();
                    menu.Measure(new Size(400, double.PositiveInfinity));
                    menu.Arrange(new Rect(menu.DesiredSize));
                    menu.UpdateLayout();
                    const double menuDpi = 144d;
                    // The bitmap area is the menu's desired size plus 40 units of width and 10 of
                    // height; at 144 DPI each unit is 1.5 pixels, so a 200 by 150 menu gives 240
                    // by 160 units and a 360 by 240 pixel bitmap after Math.Ceiling.
                    var contentSize = new Size(menu.DesiredSize.Width + 40, menu.DesiredSize.Height + 10);
                    var target = new RenderTargetBitmap(
                        (int)Math.Ceiling(contentSize.Width * (menuDpi / 96.0)),
                        (int)Math.Ceiling(contentSize.Height * (menuDpi / 96.0)),
                        menuDpi, menuDpi, PixelFormats.Pbgra32);
                    var visual = new DrawingVisual();
                    // The window brush is painted over the whole area first, because Pbgra32
                    // pixels start transparent and the later Render of the menu draws on top of
                    // what is already in the bitmap.
                    using (var ctx = visual.RenderOpen()) ctx.DrawRectangle(Palette.Brush("WindowBrush"), null, new Rect(contentSize));
                    target.Render(visual);
                    target.Render(menu);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(target));
                    var menuPath = Path.Combine(outDir, $"menu-{key}.png");
                    using (var fs = File.Create(menuPath)) encoder.Save(fs);
                    saved.Add(menuPath);
                }
                catch (Exception ex) { Console.WriteLine($"[메뉴 그림 실패] {ex.Message}"); }
            }
        }
        /// <summary>큐시트 쪽 공통 경로 — 일정한 시각을 주입해 어느 날이든 같은 결과가 나오게 한다.</summary>
        private static void RenderCueSheetPages(string outDir, string prefix, string name,
            IReadOnlyList<Track> tracks, string key, List<string> saved)
        {
            var today = new DateTime(2026, 10, 16, 19, 0, 0);
            // The page source, the two paginators and the themed previews all receive the same
            // fixed time value.
            var src = new CueSheetPages(name, tracks, key, today);
            // ToFixedDocument is called separately for the page images and for the XPS round trip,
            // so each consumer gets its own document.
            SavePages(src.ToFixedDocument().DocumentPaginator, outDir, $"{prefix}-page", saved);
            SaveXpsRoundTrip(src.ToFixedDocument().DocumentPaginator, outDir, $"{prefix}-xps", saved);
            var pdf = Path.Combine(outDir, $"{prefix}.pdf");
            src.SavePdf(pdf, $"큐시트 - {name}");
            saved.Add(pdf);
            // 내용 미리보기 — 액자에 넣기 전에 곡 인쇄 행이 어떻게 보이는지 먼저 본다
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                Palette.Apply(theme);
                var preview = CueSheetPreview.Build(name, tracks, key, today, null);
                saved.Add(Save(preview, 860, 900, Path.Combine(outDir, $"{prefix}-preview-{(theme == AppTheme.Dark ? "dark" : "light")}.png"), 1));
            }
        }

        /// <summary>방송실 A묶음 방송기록지 표본 — 이미 마감받은 큐시트와 같은 조판 함수를 쓴다.</summary>
        private static void RenderBundleA(string outDir, List<string> saved)
        {
            var base0 = new DateTimeOffset(2026, 10, 17, 17, 58, 0, TimeSpan.FromHours(9));
            // Builds a song entry stamped base0 plus min minutes; any positive fade overrides the
            // end argument with Fade, so the call at 24 minutes with end Natural and fade 4.5 is
            // logged as Fade, and point becomes the Note.
            PlayLogEntry S(double min, string title, double dur, PlayLogEnd end, double fade = 0, string? point = null)
                => new PlayLogEntry { Id = title, K = "song", T = PlayLog.Stamp(base0.AddMinutes(min)), Title = title, Played = dur, End = (fade > 0 ? PlayLogEnd.Fade : end).Raw(), Note = point };
            // Announce entries carry a Kind label and pad entries carry only id, kind tag, time
            // and title; neither sets Played or End.
            PlayLogEntry P(double min, string id, string title, string kind)
                => new PlayLogEntry { Id = id, K = "announce", T = PlayLog.Stamp(base0.AddMinutes(min)), Title = title, Kind = kind };
            PlayLogEntry Pd(double min, string id, string title)
                => new PlayLogEntry { Id = id, K = "pad", T = PlayLog.Stamp(base0.AddMinutes(min)), Title = title };
            // The sample mixes song, announce and pad entries and uses six different end values
            // across its songs, so one page shows each of those cases.
            var sample = new List<PlayLogEntry>
            {
                S(0, "하객 입장 BGM - 봄날의 왈츠", 412, PlayLogEnd.Stop),
                P(7, "a1", "잠시 후 예식이 시작됩니다. 하객 여러…", "즉시"),
                S(8, "신랑 입장 - Canon in D", 58, PlayLogEnd.Next, point: "사회자 '신랑 입장' 멘트 뒤"),
                S(9, "신부 입장 - 결혼 행진곡", 96, PlayLogEnd.Natural),
                Pd(11, "p1", "박수"),
                S(24, "축가 - 너의 모든 순간", 203, PlayLogEnd.Natural, 4.5),
                S(28, "행진 - Viva la Vida", 131, PlayLogEnd.Stop),
                Pd(31, "p2", "팡파레"),
                S(40, "케이크 커팅 BGM", 65, PlayLogEnd.Pause),
                S(43, "피로연 BGM 1", 1802, PlayLogEnd.Quit),
            };
            var src = PlayLogPreview.Source("김민준 · 이서연 결혼식", "2026-10-17", sample);
            // The same page object feeds page images, the XPS round trip and the PDF, which takes
            // its title from the source.
            var page = src.Make(793.7, 1122.5);
            SavePages(page.ToFixedDocument().DocumentPaginator, outDir, "win-playlog-page", saved);
            SaveXpsRoundTrip(page.ToFixedDocument().DocumentPaginator, outDir, "win-playlog-xps", saved);
            var pdf8 = Path.Combine(outDir, "win-playlog.pdf");
            page.SavePdf(pdf8, src.PdfTitle);
            saved.Add(pdf8);
            // 빈 기록 — 재생 기록이 아예 없을 때의 쪽
            SavePages(PlayLogPreview.Source("송년의 밤", "2026-10-17", new List<PlayLogEntry>()).Make(793.7, 1122.5).ToFixedDocument().DocumentPaginator, outDir, "win-playlog-empty", saved);

            // 내용 미리보기 — 다크·라이트 모두
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                Palette.Apply(theme);
                saved.Add(Save(SheetPreview.Build(src, null), 860, 900,
                    Path.Combine(outDir, $"win-playlog-preview-{(theme == AppTheme.Dark ? "dark" : "light")}.png"), 1));
            }
            // 시계창 — 색상 상태별로 그림으로 남긴다
            var tones = new[]
            {
                ("dark", new ClockFace("", "신랑 신부 행진 - 결혼 행진곡 (피아노)", "2:47", ClockTone.Normal, "다음: 축가"), false),
                ("bright", new ClockFace("", "신랑 신부 행진 - 결혼 행진곡 (피아노)", "2:47", ClockTone.Normal, "다음: 축가"), true),
                ("warn", new ClockFace("", "축가 - 너의 모든 순간", "0:12", ClockTone.Warn, "끝나면 정지 · 다음: 본식"), false),
                ("alert", new ClockFace("", "축가 - 너의 모든 순간", "0:03", ClockTone.Alert, "끝나면 정지 · 다음: 본식"), false),
                ("wait", new ClockFace("", "대기 · 다음: 본식", "3:41", ClockTone.Dim, "첫 곡: 신부 입장"), false),
                ("paused", new ClockFace("일시정지", "케이크 커팅 BGM", "1:05", ClockTone.Dim, "다음: 예약 방송 18:30"), false),
            };
            // Each tuple gives the file key, the face and the bright flag; only the bright entry
            // passes true, and every clock is rendered at 1280 by 720.
            foreach (var (key, face, bright) in tones)
            {
                var clock = new PresenterClockWindow(preview: true);
                clock.Preview(face, bright, 1280, 720);
                // TakeContent hands over the clock's element for Save, in the same way the windows
                // above are emptied of their content.
                var el = clock.TakeContent();
                saved.Add(Save(el, 1280, 720, Path.Combine(outDir, $"win-clock-{key}.png"), 1));
            }

            // 진행자 문구 — 메시지가 뜬 시계창도 그림으로 남긴다
            var hostMessage = new HostMessage(null!);
            // Only this instance gets the message text; clocks drawn without the message receive a
            // fresh HostMessage that was never sent anything.
            hostMessage.Send("1분 남았어요");
            // The two message clocks reuse the dark face from tones[0] and the warn face from
            // tones[2], the second one drawn bright.
            foreach (var (mkey, baseFace, sbright) in new[]
            {
                ("message", tones[0].Item2, false),
                ("message-bright", tones[2].Item2, true)
            })
            {
                var clock = new PresenterClockWindow(preview: true);
                clock.Preview(baseFace, sbright, 1280, 720, hostMessage);
                saved.Add(Save(clock.TakeContent(), 1280, 720, Path.Combine(outDir, $"win-clock-{mkey}.png"), 1));
            }

            // 대본 — 글자 크기별로, 다음 대본 줄도 함께
            var script = "이제 신랑 신부가 함께 행진하겠습니다.\n하객 여러분께서는 큰 박수로 두 사람의 새 출발을 축하해 주시기 바랍니다.\n\n행진이 끝나면 양가 부모님께 인사를 드리겠습니다. 신랑 신부는 앞으로 나와 주세요.";
            var next = "축가는 신랑의 오랜 친구 김민준 님이 불러 주시겠습니다.";
            // Each case copies a base face with a with expression to add script text; the
            // small-bright case uses the wait face from tones[4] with an empty next script, and
            // only the large case shows the host message.
            foreach (var (tkey, face, sbright, size, showMessage) in new[]
            {
                ("prompter", tones[0].Item2 with { Script = script, NextScript = next }, false, HostScriptSize.Normal, false),
                ("prompter-large", tones[2].Item2 with { Script = script, NextScript = next }, false, HostScriptSize.Large, true),
                ("prompter-small-bright", tones[4].Item2 with { Script = script, NextScript = "" }, true, HostScriptSize.Small, false)
            })
            {
                var clock = new PresenterClockWindow(preview: true);
                clock.Preview(face, sbright, 1280, 720, showMessage ? hostMessage : new HostMessage(null!), size);
                saved.Add(Save(clock.TakeContent(), 1280, 720, Path.Combine(outDir, $"win-clock-{tkey}.png"), 1));
            }

            // 대본 흐름 견본 — 대본 뒤에 단락을 더 붙여 시각에 따라 흐름을 본다
            var longScript = script + "\n\n양가 부모님께서는 앞으로 나와 주시기 바랍니다. 두 사람을 키워 주신 부모님께 감사의 마음을 담아 인사드리겠습니다.\n\n이어서 신랑 신부의 성혼을 선언하겠습니다. 하객 여러분께서는 큰 박수로 축하해 주시기 바랍니다.";
            // The same long script is drawn with flowSeconds 0, 10 and 20, and the format 0 in the
            // file name turns these into flow-0s, flow-10s and flow-20s.
            foreach (var secs in new double[] { 0, 10, 20 })
            {
                var clock = new PresenterClockWindow(preview: true);
                clock.Preview(tones[0].Item2 with
                {
                    Script = longScript,
                    NextScript = next,
                    Flowing = true
                }, false, 1280, 720, new HostMessage(null!), flowSeconds: secs);
                saved.Add(Save(clock.TakeContent(), 1280, 720, Path.Combine(outDir, $"win-clock-flow-{secs:0}s.png"), 1));
            }

            // 진행자 메시지 창 — 라이트·다크 모두
            var savedMessages = HostMessage.Shared;
            // HostMessageWindow is built while Shared points at the instance that holds the sent
            // message.
            HostMessage.Shared = hostMessage;
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                Palette.Apply(theme);
                var w = new HostMessageWindow(window: true);
                var el = w.TakeContent();
                // The element is measured at 440 wide with unbounded height and saved at the
                // rounded-up desired height, so a desired height of 213.4 gives a 440 by 214
                // image.
                el.Measure(new Size(440, double.PositiveInfinity));
                saved.Add(Save(el, 440, Math.Ceiling(el.DesiredSize.Height), path: Path.Combine(outDir,
                    $"win-host-message-{(theme == AppTheme.Dark ? "dark" : "light")}.png")));
            }
            // The previous Shared value, saved just above, is put back after both themes are
            // drawn, so the swap is confined to this loop.
            HostMessage.Shared = savedMessages;

            // 설정 · 큐시트 탭 — 표본 플레이리스트를 고른 채로 그린 설정 다이얼로그
            var playlistKey = Engine.Library.CreatePlaylist("송년의 밤", Array.Empty<string>());
            Ui.SelectedList = playlistKey;
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                Palette.Apply(theme);
                var st = new SettingsWindow("cuesheets");
                Pump();
                var sf = (System.Windows.FrameworkElement)st.Content; st.Content = null;
                // CreateDirectory is called on every theme pass but does nothing when the settings
                // folder already exists, so both images land in the same subfolder.
                var dir = Path.Combine(outDir, "settings"); Directory.CreateDirectory(dir);
                saved.Add(Save(sf, 760, 560, path: Path.Combine(dir,
                    $"win-settings-cuesheets-{(theme == AppTheme.Dark ? "dark" : "light")}.png")));
            }

            // The loop before ends with the light theme, so dark is applied explicitly and the
            // gear menu image exists only in the dark theme.
            Palette.Apply(AppTheme.Dark);
            var gear = new System.Windows.Controls.ContextMenu();
            gear.Items.Add(new System.Windows.Controls.MenuItem { Header = "항상 위에 띄우기" });
            gear.Items.Add(new System.Windows.Controls.MenuItem { Header = "잠금", InputGestureText = "Ctrl+L" });
            gear.Items.Add(new System.Windows.Controls.Separator());
            gear.Items.Add(new System.Windows.Controls.MenuItem { Header = "사회자 시계", InputGestureText = "Ctrl+Shift+T" });
            gear.Items.Add(new System.Windows.Controls.Separator());
            gear.Items.Add(new System.Windows.Controls.MenuItem { Header = "곡 파일 가져오기…", InputGestureText = "Ctrl+O" });
            gear.SetResourceReference(System.Windows.Documents.TextElement.FontFamilyProperty, "UiFont");
            // Two passes of measure, arrange, layout and Pump, matching the doubled sequence used
            // for the song menu, so the captured size reflects the state after pending work has
            // run.
            for (var pass = 0; pass < 2; pass++)
            {
                gear.Measure(new Size(400, double.PositiveInfinity));
                gear.Arrange(new Rect(gear.DesiredSize));
                gear.UpdateLayout();
                Pump();
            }
            const double gDpi = 144;
            // Uses the same padding and 1.5 pixel per unit scale as the song menu, so a 180 by 120
            // menu gives a 330 by 195 pixel bitmap.
            var content = new Size(gear.DesiredSize.Width + 40, gear.DesiredSize.Height + 10);
            var previewTarget = new RenderTargetBitmap(
                (int)Math.Ceiling(content.Width * (gDpi / 96.0)),
                (int)Math.Ceiling(content.Height * (gDpi / 96.0)), gDpi, gDpi, PixelFormats.Pbgra32);
            var vg = new DrawingVisual();
            // As with the song menu, the window brush background is rendered before the menu so
            // the menu is not drawn on transparent pixels.
            using (var ctx = vg.RenderOpen()) ctx.DrawRectangle(Palette.Brush("WindowBrush"), null, new Rect(content));
            previewTarget.Render(vg);
            previewTarget.Render(gear);
            var genc = new PngBitmapEncoder();
            genc.Frames.Add(BitmapFrame.Create(previewTarget));
            var gpath = Path.Combine(outDir, "win-menu-items.png");
            // The encoder writes straight to the created file, which replaces any earlier image of
            // the same name, and the path is recorded only after Save returns.
            using (var fs = File.Create(gpath)) genc.Save(fs);
            saved.Add(gpath);
        }
    }
}
