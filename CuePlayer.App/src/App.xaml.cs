/*
 * Renders the player's windows, cue-sheet pages and pad screens into PNG files so their look can
 * be checked. Each Render method puts the engine and the shared UI settings into a known state,
 * builds a window, takes its content out, passes it to Save and adds the returned value to the
 * shared saved list. RenderPolishSetup writes silent WAV files and playlists, and RenderTextScale
 * and RenderCueSheet build on that state. RenderPads first writes a local sound-effect cache.
 * Paginated documents are written page by page through SavePages, either directly or after an XPS
 * round trip. Settings such as window style and text percent are global, so several methods set
 * them back when done.
 */
using CuePlayer.App.Controls;
using CuePlayer.Core;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace CuePlayer.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Writes four images at each text percent: 80, 100 and 120. It then writes one more image in
    /// which the text size changes while a main window is already built.
    /// </summary>
    static void RenderTextScale(string outDir, string music, List<string> saved)
    {
        RenderPolishSetup(music);
        Palette.Apply(AppTheme.Dark);
        foreach (int d in new[] { 80, 100, 120 })
        {
            Ui.TextPercent = d; TextSize.Apply(d);
            // The style is set again before each main window, because the console capture just
            // before changes it. Settings and announce captures use the "한 판" style.
            Ui.WindowStyle = "한 판";
            saved.Add(Save(Detach(new MainWindow()), 760, 680, Path.Combine(outDir, $"text{d}-main.png")));
            Ui.WindowStyle = "계기판";
            saved.Add(Save(Detach(new MainWindow()), 760, 680, Path.Combine(outDir, $"text{d}-console.png")));
            Ui.WindowStyle = "한 판";
            saved.Add(Save(Detach(new SettingsWindow(topic: "display")), 760, 900, Path.Combine(outDir, $"text{d}-settings.png")));
            saved.Add(Save(Detach(new AnnounceWindow()), 540, null, Path.Combine(outDir, $"text{d}-announce.png")));
        }
        // 창을 연 채로 글자 크기를 바꿨을 때도 화면이 따라가는지 본다.
        Ui.TextPercent = 100; TextSize.Apply(100);
        // The window is built and pumped at 100 percent and only then switched to 120. The
        // captured content must therefore have picked up the change after it was laid out.
        var m = new MainWindow();
        Pump();
        Ui.TextPercent = 120; TextSize.Apply(120);
        saved.Add(Save(Detach(m), 760, 680, Path.Combine(outDir, "text-live-100to120-main.png")));
        // Resets to 100 so that later renders do not inherit the 120 percent size.
        Ui.TextPercent = 100; TextSize.Apply(100);

        // Pumps first so the window is laid out, then clears Content. The element can then be
        // hosted and saved on its own, since an element cannot stay in the window while it is used
        // elsewhere.
        static FrameworkElement Detach(Window w)
        {
            Pump();
            var e = (FrameworkElement)w.Content;
            w.Content = null;
            TextSize.Fs(e, 12);
            return e;
        }
    }

    /// 송년 행사 목록과 웨딩 목록을 만들고, 재생 중인 상태로 맞춰 둔다.
    static void RenderPolishSetup(string music)
    {
        // Remote.TurnAllOff runs before anything else is set up.
        Remote.TurnAllOff();
        // titles and secs are parallel arrays: the entry at index i in secs is the length in
        // seconds of the track at index i in titles. Both must keep nine matching entries.
        string[] titles = { "01 식전 대기 · 감성 피아노", "02 입장 · 재즈 환영", "03 개회 · 웅장한 오프닝", "04 내빈 소개 · 웅장한 팡파르", "05 시상 · 드라마틱 시상", "06 만찬 · 보사노바 카페", "07 축하 공연 · 빅밴드 스윙", "08 송년 영상 · 따뜻한 송년", "09 폐회 · 벅찬 마무리" };
        int[] secs = { 212, 95, 48, 37, 64, 245, 182, 131, 76 };
        var programDir = Path.Combine(music, "송년의밤"); Directory.CreateDirectory(programDir);
        var paths = new List<string>();
        for (int i = 0; i < titles.Length; i++)
        {
            var path = Path.Combine(programDir, titles[i] + ".wav");
            // With 8000 samples per second at 16-bit mono, one second is 16000 bytes. The
            // zero-filled buffer is secs[i] seconds of silence, for example 212 × 16000 =
            // 3,392,000 bytes.
            using var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(8000, 16, 1));
            writer.Write(new byte[16000 * secs[i]], 0, 16000 * secs[i]); paths.Add(path);
        }
        var wedding = Path.Combine(music, "웨딩"); Directory.CreateDirectory(wedding);
        var reservedPath = Path.Combine(wedding, "01 하객 맞이 · 클래식 현악.wav");
        using (var writer = new NAudio.Wave.WaveFileWriter(reservedPath, new NAudio.Wave.WaveFormat(8000, 16, 1))) writer.Write(new byte[16000 * 90], 0, 16000 * 90);
        var plist = Engine.Library.CreatePlaylist("송년의 밤", paths);
        Engine.Library.CreatePlaylist("웨딩", new[] { reservedPath });
        // Sections start at tracks 1, 3 and 6. Only the first section passes false.
        Engine.Library.SetSection(new ListSection("식전", false), paths[0], plist);
        Engine.Library.SetSection(new ListSection("1부 · 개회식", true), paths[2], plist);
        Engine.Library.SetSection(new ListSection("2부 · 만찬과 공연", true), paths[5], plist);
        // 모든 곡의 길이가 잡힐 때까지 기다린다(최대 10초).
        var loaded = System.Diagnostics.Stopwatch.StartNew();
        while (loaded.Elapsed.TotalSeconds < 10 && paths.Any(p => Engine.Library.Duration(p) == null)) { Pump(); Thread.Sleep(20); }
        Ui.SelectedList = plist;
        Engine.Player.Crossfade = 0;
        // Crossfade is cleared before Play starts on the program list with 3. The seek to 14 then
        // applies to the track just started.
        Engine.Player.Play(Engine.Library.Playlist(plist).Tracks, 3, plist);
        Engine.Player.Seek(14);
        Engine.Player.SetGain(paths[1], 3); Engine.Player.SetNote(paths[4], "수상자 호명 뒤 팡파르 · 조명 스폿");
        Ui.Select(new[] { paths[6] });
        // Five tick and pump rounds let the engine state reach the UI before any capture.
        for (int i = 0; i < 5; i++) { Engine.Tick(); Pump(); }
    }

    /// <summary>
    /// Renders cue-sheet pages twice. The first run uses the setup list with a long note, a
    /// stop-after mark and a 3-second crossfade. The second run uses a generated 48-track list long
    /// enough to span several pages.
    /// </summary>
    static void RenderCueSheet(string outDir, string music, List<string> saved)
    {
        RenderPolishSetup(music);
        var plist = Ui.SelectedList; var tracks = Engine.Library.Playlist(plist).Tracks;
        Engine.Player.SetNote(tracks[6].Path, "아주 긴 메모: 공연팀 입장 신호 받고 시작, 2절 끝나면 사회자 멘트 · 조명 전환 확인, 앵콜 나오면 그대로 두기");
        Engine.Player.ToggleStopAfter(new[] { tracks[7].Path });
        Engine.Player.Crossfade = 3;
        // Ticks so the note, stop-after mark and crossfade reach the UI before the pages are
        // rendered.
        for (int i = 0; i < 3; i++) { Engine.Tick(); Pump(); }
        RenderCueSheetPages(outDir, "after", "송년의 밤", tracks, plist, saved);
        var longDir = Path.Combine(music, "긴목록"); Directory.CreateDirectory(longDir);
        var paths = new List<string>();
        for (int i = 1; i <= 48; i++)
        {
            // Every seventh file gets a very long title: 07, 14, 21, 28, 35 and 42. These test
            // wrapping.
            var path = Path.Combine(longDir, i % 7 == 0 ? $"{i:00} 아주 긴 제목의 축하 공연 메들리 (브라스 밴드 · 피아노 · 현악 사중주 편곡 버전).wav" : $"{i:00} 행사 음악 {i}.wav");
            // % binds tighter than +, so s = 30 + (i*7 % 200). For i=1, s is 37; for i=48, 336 %
            // 200 = 136 gives 166. Lengths stay between 30 and 229 seconds.
            int s = 30 + i * 7 % 200;
            using var w = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(8000, 16, 1));
            w.Write(new byte[16000 * s], 0, 16000 * s); paths.Add(path);
        }
        var plist2 = Engine.Library.CreatePlaylist("체육대회 (하루 종일)", paths);
        // Adds sections at tracks 0, 10, 20, 30 and 40, named 1부 to 5부. Only the first section
        // passes false.
        for (int i = 0; i < 48; i += 10) Engine.Library.SetSection(new ListSection($"{i / 10 + 1}부 · 순서 {i / 10 + 1}", i > 0), paths[i], plist2);
        var loaded = System.Diagnostics.Stopwatch.StartNew();
        // 페이지가 넘는 정확한 시점부터 점검하려고 모든 곡의 길이가 잡힐 때까지 기다린다(최대 10초).
        while (loaded.Elapsed.TotalSeconds < 10 && paths.Any(p => Engine.Library.Duration(p) == null)) { Pump(); Thread.Sleep(20); }
        RenderCueSheetPages(outDir, "long", "체육대회 (하루 종일)", Engine.Library.Playlist(plist2).Tracks, plist2, saved);
    }

    /// <summary>
    /// ComputePageCount must run before PageCount is read.
    /// </summary>
    static void SavePages(System.Windows.Documents.DocumentPaginator p, string outDir, string prefix, List<string> saved)
    {
        p.ComputePageCount();
        for (int i = 0; i < p.PageCount; i++)
        {
            var page = p.GetPage(i); var size = page.Size;
            // 이미지 전부에 흰 배경을 칠한다. 두루마리 캡처는 테마가 어두우면 어두운 배경만 남는다.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(size.Width * 1.5), (int)Math.Ceiling(size.Height * 1.5), 144, 144, System.Windows.Media.PixelFormats.Pbgra32);
            var backdrop = new System.Windows.Media.DrawingVisual();
            using (var paint = backdrop.RenderOpen()) paint.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(size));
            bmp.Render(backdrop);
            // The backdrop is drawn first so the page content lands on top of the white.
            bmp.Render(page.Visual);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            var path = Path.Combine(outDir, $"{prefix}-{i + 1}.png");
            using var fs = File.Create(path); enc.Save(fs); saved.Add(path);
        }
    }

    // WPF 쪽 직렬화를 한번 지나면 문서가 실제로 몇 페이지인지 남는다 — 디자인 기준의 마지막 장을 바로 확인할 수 있다.
    static void SaveXpsRoundTrip(System.Windows.Documents.DocumentPaginator p, string outDir, string prefix, List<string> saved)
    {
        // File.Delete does nothing if the file is missing. It ensures the package is written from
        // scratch rather than into an earlier file.
        var xps = Path.Combine(outDir, prefix + ".xps"); File.Delete(xps);
        using (var doc = new System.Windows.Xps.Packaging.XpsDocument(xps, FileAccess.ReadWrite))
            System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(doc).Write(p);
        // The write block has already closed the package. Reading it back paginates the serialized
        // document, not the original paginator.
        using var opened = new System.Windows.Xps.Packaging.XpsDocument(xps, FileAccess.Read);
        SavePages(opened.GetFixedDocumentSequence().DocumentPaginator, outDir, prefix, saved);
    }

    /// <summary>
    /// Captures the console style in dark and light themes: playing, paused, and the separate pad
    /// window.
    /// </summary>
    static void RenderConsole(string outDir, List<string> saved)
    {
        Ui.WindowStyle = "계기판";
        foreach (var th in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(th); Ui.Theme = th;
            var suf = th == AppTheme.Dark ? "dark" : "light";
            // The previous theme's pass ends paused, so playback is restarted here whenever it is
            // not already running.
            if (!Engine.Player.IsPlaying) Engine.Player.TogglePlayPause();
            for (int i = 0; i < 5; i++) { Engine.Tick(); Pump(); }
            var m = new MainWindow(); Pump();
            var mView = (FrameworkElement)m.Content;
            m.Content = null;
            saved.Add(Save(mView, 760, 700, Path.Combine(outDir, "console-" + suf + ".png")));
            // 일시정지 상태도 남긴다.
            Engine.Player.TogglePlayPause();
            for (int i = 0; i < 3; i++) { Engine.Tick(); Pump(); }
            var mPaused = new MainWindow(); Pump();
            var mpView = (FrameworkElement)mPaused.Content;
            mPaused.Content = null;
            saved.Add(Save(mpView, 760, 260, Path.Combine(outDir, "console-paused-" + suf + ".png")));
            // 별도 패드 창.
            var pw = new PadWindow(i => m.MakePad(i, true), m.BuildPageMenu); Pump();
            var pView = (FrameworkElement)pw.Content;
            pw.Content = null;
            // The detached content loses the window's background, so a Border repaints the pad
            // window's background behind it.
            var host = new System.Windows.Controls.Border { Background = pw.Background, Child = pView };
            saved.Add(Save(host, 364, 496, Path.Combine(outDir, "pads-" + suf + ".png")));
        }
        Ui.WindowStyle = "한 판";
    }

    static void RenderPads(string outDir, List<string> saved)
    {
        var bank = Engine.Pads;
        // 효과음은 네트워크에서 받지 않고, 같은 클립의 번들 사본으로 캐시를 채운다.
        Environment.SetEnvironmentVariable("CUEPLAYER_SFX_BASE", "http://127.0.0.1:9/");
        var sfxDir = Path.Combine(AppPaths.Roaming, "sfx"); Directory.CreateDirectory(sfxDir);
        // 엔진 SfxLibrary는 서명 확인과 최신 확인이 끝난 파일만 채택한다 — 데모는 번들 사본을 직접 두고 출처 표시도 같은 해시로 만든다.
        var demo = new (string Id, string Cat, string Name, string Src, bool T, bool Loop)[]
        {
            ("fanfare-sting", "팡파레·시상", "팡파레 스팅", "01", true, false),
            ("award-reveal", "팡파레·시상", "수상자 발표", "04", true, false),
            ("applause-big", "박수·환호", "큰 박수", "09", false, false),
            ("quiz-ding", "게임·퀴즈", "정답 딩동댕", "05", true, false),
            ("quiz-buzz", "게임·퀴즈", "꽝 부저", "06", false, false),
            ("sad-trombone", "코믹", "꽝 트롬본", "06", true, false),
            ("curtain-up", "연극·무대", "막 오름", "08", false, false),
            ("tension-bed", "긴장·대기", "긴장 배경", "10", true, true),
        };
        // For each demo entry, the first bundled file whose name starts with Src plus "_" is read;
        // First throws if none exists. Entries with T true are copied into the cache and recorded
        // in verified.json. Entries with T false are listed in the manifest only; there are three
        // of these. Both files carry the same lowercase SHA-256.
        var manifest = new List<string>(); var verified = new Dictionary<string, CuePlayer.Core.SfxLibrary.Verified>();
        foreach (var d in demo)
        {
            var srcFile = Directory.GetFiles(EffectPads.DefaultsDir, d.Src + "_*.m4a").First();
            var bytes = File.ReadAllBytes(srcFile);
            var sha = System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
            // Length and last-write ticks are read after the copy is written, so the recorded
            // values match the cached file.
            if (d.T) { var p = Path.Combine(sfxDir, d.Id + ".m4a"); File.WriteAllBytes(p, bytes); var fi = new FileInfo(p); verified[d.Id + ".m4a"] = new CuePlayer.Core.SfxLibrary.Verified(sha, fi.Length, fi.LastWriteTimeUtc.Ticks); }
            var dur = CuePlayer.Core.Audio.Decoders.ReadDuration(srcFile);
            // A missing duration becomes 0.0. The invariant culture keeps a dot as the decimal
            // point inside the JSON text.
            var durText = (dur ?? 0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            manifest.Add($"{{\"id\":\"{d.Id}\",\"category\":\"{d.Cat}\",\"name\":\"{d.Name}\",\"file\":\"{d.Id}.m4a\",\"duration\":{durText},\"loop\":{(d.Loop ? "true" : "false")},\"bytes\":{bytes.Length},\"sha256\":\"{sha}\"}}");
        }
        File.WriteAllText(Path.Combine(sfxDir, "index.json"), "{\"version\":1,\"sounds\":[" + string.Join(",", manifest) + "]}");
        File.WriteAllText(Path.Combine(sfxDir, "verified.json"), System.Text.Json.JsonSerializer.Serialize(verified, SettingsStore.Json));
        // The cache is reloaded only after both index.json and verified.json exist.
        bank.Sfx.ReloadCache();
        bank.ApplyPages(new[] { new PadPage { Id = "P1", Name = "기본", Defaults = true },
            new PadPage { Id = "P2", Name = "2부 레크리에이션", Custom = { ["1"] = "sfx:quiz-ding", ["2"] = "lib:pads/06_오답.m4a", ["3"] = "lib:pads/03_드럼롤.m4a", ["4"] = "lib:pads/07_시간 종료.m4a", ["5"] = "lib:pads/08_깜짝 공개.m4a" }, Names = { ["3"] = "두구두구" }, Edits = { ["3"] = new PadEdit { Start = 2, End = 9.5, FadeIn = 0.4, GainDB = -2, Loop = true } } },
            new PadPage { Id = "P3", Name = "경품 추첨" } }, index: 1);
        // P2의 3번을 구간·페이드·게인·반복이 조정된 상태로 보여 주려고 웨이브폼을 먼저 얹는다.
        var tuned = bank.Slots.FirstOrDefault(s => s.Id == 3)?.Path;
        // Wait blocks until the waveform of the tuned slot is loaded, so the edit popup has data
        // to draw.
        if (tuned != null) EditWave.Load(tuned).Wait();
        var spin = System.Diagnostics.Stopwatch.StartNew();
        // Pumps for up to 8 seconds until every library clip has a duration.
        while (bank.Library.Any(x => x.Duration == null) && spin.Elapsed.TotalSeconds < 8) { Pump(); Thread.Sleep(30); }
        MiniWave.Preload(bank.Library.Select(x => x.Path));
        Ui.WindowStyle = "계기판";
        foreach (var th in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(th); Ui.Theme = th;
            var suf = th == AppTheme.Dark ? "dark" : "light";
            Ui.PadWindow = true;
            var m = new MainWindow(); Pump();
            var pw = new PadWindow(i => m.MakePad(i, true), m.BuildPageMenu); Pump();
            var pView = (FrameworkElement)pw.Content;
            pw.Content = null;
            var page = new System.Windows.Controls.Border { Background = pw.Background, Child = pView };
            saved.Add(Save(page, 376, 486, Path.Combine(outDir, $"pads-page-{suf}.png")));
            // Each magnification gets its own file; 1.25 gives the suffix 125. The 1.0 pass
            // repeats the plain capture under the name ending in -100.
            foreach (var mag in new[] { 1.0, 1.25, 1.5, 2.0 })
                saved.Add(Save(page, 376, 486, Path.Combine(outDir, $"pads-page-{suf}-{mag * 100:0}.png"), mag));
            Ui.PadWindow = false;
            Ui.WindowStyle = "한 판"; // 한 판 화면의 패드 줄.
            var m2 = new MainWindow(); Pump();
            var mView = (FrameworkElement)m2.Content;
            m2.Content = null;
            saved.Add(Save(mView, 760, 680, Path.Combine(outDir, $"pads-strip-{suf}.png")));
            Ui.WindowStyle = "계기판";
            // 클립별 구간·페이드·게인 조정. 웨이브폼을 지도로 보고 구간·페이드를 드래그 하나로 고친다(콘솔식).
            PadEditPopup.Show(new System.Windows.Controls.Border(), 3, renderOnly: true);
            Pump();
            saved.Add(Save(PadEditPopup.RenderedContent, 760, null, Path.Combine(outDir, $"pad-edit-{suf}.png")));
            ((CuePlayer.App.Controls.PadEditView)PadEditPopup.RenderedContent).Detach();
            // 효과 음원 서랍: 기본, 대상 슬롯 지정, 범주 미리보기.
            foreach (var (target, preview) in suf == "dark"
                ? new (int? Target, string? Category)[] { (null, null), (6, null), (null, "게임·퀴즈") }
                : new (int? Target, string? Category)[] { (null, null) })
            {
                bank.DrawerTarget = target;
                var drawer = PadDrawerWindow.ForPreview(preview); Pump();
                var dView = (FrameworkElement)drawer.Content;
                drawer.Content = null;
                var host = new System.Windows.Controls.Border { Background = drawer.Background, Child = dView };
                saved.Add(Save(host, 470, 536, Path.Combine(outDir, $"pad-drawer{(target != null ? "-target" : "")}{(preview != null ? "-category" : "")}-{suf}.png")));
                foreach (var mag in new[] { 1.0, 1.25, 1.5, 2.0 })
                    saved.Add(Save(host, 470, 536, Path.Combine(outDir, $"pad-drawer{(target != null ? "-target" : "")}{(preview != null ? "-category" : "")}-{suf}-{mag * 100:0}.png"), mag));
                // The target is cleared and the drawer closed each pass, so the next variant
                // starts from the default.
                bank.DrawerTarget = null;
                drawer.Close();
            }
        }
        Ui.WindowStyle = "한 판";
        // 다른 기준들이 현재 상태에 의존하니 취향을 비운다
        bank.ApplyLayout(new Dictionary<string, string>(), new Dictionary<string, string>(), new List<int>());
    }
}
