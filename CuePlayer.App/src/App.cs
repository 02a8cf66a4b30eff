/*
 * Builds the app offscreen with a silent engine, renders chosen screens to PNG and text files, and
 * returns the list of saved paths. RenderPreview first redirects data, secure-token storage and
 * the cloud base, then seeds an engine, a playlist and a loopback remote server. The only argument
 * picks one branch, which renders and returns early; with no match it falls through to the remote,
 * settings, header and crossfade renders. Branches share Engine, Ui, Remote, Relay and Fader, so
 * each one undoes the state it changes. A shared try/finally disposes the server objects and
 * deletes the saved token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CuePlayer.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Offscreen preview renders (--render).
    /// Returns saved PNG paths.
    /// </summary>
    public static List<string> RenderPreview(string outDir, string dataDir, string? only = null)
    {
        // The output folder is created first so every later Save and File.WriteAllText can write
        // into it without checking.
        Directory.CreateDirectory(outDir);
        // Settings, library and account files are rooted in dataDir from here on, so this must run
        // before anything below reads or writes app data.
        Core.AppPaths.UseRoot(dataDir);
        // 실행 중인 CuePlayer 의 보안 저장소를 건드리지 않게 분리.
        Core.Cloud.TokenStore.TargetName = "kr.dalberix.cueplayer.render";
        // Installs a dispatcher synchronization context on this thread, so async work and the
        // RemoteControl built below can post back to the thread that owns the WPF objects.
        SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher));
        // Set before the App object is created, so the app starts in preview mode.
        previewOnly = true;
        // Loads the application's XAML resources, which the Palette, TextSize and windows built
        // below need.
        new App().InitializeComponent();
        TextSize.Install(100);
        Palette.Apply(AppTheme.Dark);
        // A token is stored under the separate target named above, and the finally block deletes
        // it again.
        Core.Cloud.TokenStore.Save("cpa_render_preview");
        var saved = new List<string>();
        try
        {
        // Points the cloud base at a loopback port, so cloud calls made while rendering stay on
        // this machine.
        Core.Cloud.DrariRiaHttp.AllowTestServer = true;
        Core.SettingsStore.Shared.Set("draririaBase", "http://127.0.0.1:9");
        // 계정 → 팩 화면: 팩 저장소를 팩 5개로 채워 목록을 렌더한다.
        if (only == "packs")
        {
            // Five packs, each with a name, a category label and a count.
            var names = new[] { ("개회식 팡파레", "팡파르·축포", 10), ("시상식 입장", "시상", 6),
                ("웨딩 입장", "신부 입장", 3), ("통기타 로비", "대기곡", 0), ("체육대회 응원", "파티·피크", 9) };
            // Numeric fields are derived from the index: for i = 0..4, i*3%5 gives 0,3,1,4,2 and
            // 4-i gives 4,3,2,1,0, so the two fields rank the packs in different orders.
            var list = names.Select((n, i) => new Core.Cloud.Pack(
                $"p{i}", n.Item1, null, 5500, 8, "", null, "", i * 3 % 5, 4 - i, n.Item2, n.Item3)).ToList();
            // The account file is written before the engine and any window exist, with checkedAt
            // set to now.
            File.WriteAllText(Path.Combine(Core.AppPaths.Roaming, "drariria-account.json"),
                System.Text.Json.JsonSerializer.Serialize(new { packs = list, checkedAt = DateTime.Now }, Core.SettingsStore.Json));
        }
        // Built with nullOutput so nothing reaches a sound device, and master gain is zeroed as
        // well.
        Engine = new Core.CueEngine(nullOutput: true);
        Engine.Audio.Mixer.MasterGain = 0;
        Ui = new UiState(Engine);
        // A "곡" folder under dataDir holds the synthetic songs this run creates.
        var music = Path.Combine(dataDir, "곡");
        Directory.CreateDirectory(music);
        var songPath = Path.Combine(music, "신랑 신부 행진 - 결혼 행진곡 (피아노 편곡).wav");
        // Writes 20 seconds of silence as 16-bit stereo at 44100 Hz: 44100 * 20 * 2 = 1,764,000
        // interleaved samples.
        using (var w = new NAudio.Wave.WaveFileWriter(songPath, new NAudio.Wave.WaveFormat(44100, 16, 2)))
            w.WriteSamples(new float[44100 * 20 * 2], 0, 44100 * 20 * 2); // 20초
        // The playlist id is kept because most branches below eject the track and delete this
        // playlist before rendering their own setup.
        var id = Engine.Library.CreatePlaylist("1부 입장", new[] { songPath });
        Ui.SelectedList = id;
        // Loads the playlist's first track as current; TogglePlayPause then flips its run state,
        // and later branches check IsPlaying or toggle again as needed.
        Engine.Player.Play(Engine.Library.Playlist(id).Tracks, 0, id);
        Engine.Player.TogglePlayPause();

        // 원격 제어 서버를 실제로 세운다(루프백에만 묶음).
        var remote = new Core.RemoteControl(Engine, new Core.RemoteHost
        {
            Locked = () => Ui.Locked,
            Theme = () => Ui.Theme == AppTheme.Dark ? "dark" : "light",
            AppVersion = () => "preview",
        }, SynchronizationContext.Current, Engine.Settings) { BindOverride = new[] { System.Net.IPAddress.Loopback } };
        // Remote and the local remote are the same object; both names are used below.
        Remote = remote;
        // 휴대폰 릴레이: 띄우지 않고 만들어만 둔다(아래에서 상태를 심어 렌더).
        Relay = new Core.RemoteRelay(Remote) { Token = () => null, DeviceId = () => "preview" };

        // Fader start is tied to the engine's settings and player; only the fader branch enables
        // it.
        Fader = new Core.FaderStart(Engine.Settings, Engine.Player);

        // This branch renders the monitor, the display settings and the EQ and dynamics popups
        // with a fixed tone.
        if (only == "bundleD")
        {
            // The editor's animation flag is saved and switched off, and the finally block
            // restores it even on the early return inside.
            var anim = Controls.ToneEditor.Animate;
            Controls.ToneEditor.Animate = false;
            try
            {
            var song = Environment.GetEnvironmentVariable("CUEPLAYER_MONITOR_SONG");
            if (song != null)
                Engine.Player.SetTone(song, new Core.Audio.TrackTone(
                    -3, 4, true, false, true, 120, 2.5, 350, 1.0, -4, 2500, 1.0, 6000, 80, 12, false, -18, 3, 10, 150, 6, 0, false, -50, -40, 1, 50, 200));
            // The preview peak always reports zero, so the meters in the monitor render are
            // silent.
            Engine.Monitor.PreviewPeak = () => (0f, 0f, 0f, 0f); // 미터는 음소거
            RenderMonitor(outDir, saved);
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                Palette.Apply(theme);
                // One display settings window per theme; its content is detached so it has no WPF
                // parent and can be rendered on its own.
                var sh = new SettingsWindow("display");
                Pump();
                var p = (FrameworkElement)sh.Content!;
                sh.Content = null;
                saved.Add(Save(p, 760, 900, Path.Combine(outDir, $"settings-display-{(theme == AppTheme.Dark ? "dark" : "light")}.png")));
            }
            // Read again here with a null-forgiving operator; the decoder below opens this same
            // file.
            var rq = Environment.GetEnvironmentVariable("CUEPLAYER_MONITOR_SONG")!;
            var eqT = new Core.Track(rq, Path.GetFileNameWithoutExtension(rq), "EQ 검증");
            var eqTone = new Core.Audio.TrackTone(
                -3, 4, true, false, true, 120, 2.5, 350, 1.0, -4, 2500, 1.0, 6000, 80, 12, true, -18, 3, 10, 150, 6, 0, false, -50, -40, 1, 50, 200);
            // The tone is registered under the track's path, which is the environment song itself.
            Engine.Player.SetTone(eqT.Path, eqTone);

            // 곡 56초(또는 1/3 지점)에서 EQ 모듈까지 통과시킨 스펙트럼.
            using (var reader = Core.Audio.Decoders.Open(rq))
            {
                // Seeks to 56 s or a third of the song, whichever is earlier: a 120 s song gives
                // min(56, 40) = 40 s, a 240 s song gives 56 s.
                reader.CurrentTime = TimeSpan.FromSeconds(Math.Min(56, reader.TotalTime.TotalSeconds / 3));
                var eqBox = new Core.Audio.TrimBox { Tone = eqTone };
                eqBox.Telemetry.Enabled = true; // DSP 통과분의 좌·우 표본 계측
                // The decoded reader goes through TrimProvider with the tone box, so the samples
                // read pass through the EQ and dynamics chain.
                var eqTrim = new Core.Audio.TrimProvider(NAudio.Wave.WaveExtensionMethods.ToSampleProvider(reader), eqBox);
                // Holds 8192 frames for all channels, e.g. 16384 floats for stereo.
                var eqBuf = new float[8192 * reader.WaveFormat.Channels];
                // One Read call drives the DSP, and the enabled telemetry records the left and
                // right samples it produces.
                eqTrim.Read(eqBuf, 0, eqBuf.Length);
                var eqTel = eqBox.Telemetry.Drain();
                // Telemetry is drained first and switched off afterwards, so nothing read later is
                // recorded.
                eqBox.Telemetry.Enabled = false;
                var eqL = eqTel.Select(s => s.L).ToArray();
                var eqR = eqTel.Select(s => s.R).ToArray();
                // The block length passed is the sample count over the rate: 8192 samples at 44100
                // Hz would give about 0.186 s.
                var spectrum = new Core.Audio.MonitorDsp(false, true)
                    .Process(eqL, eqR, eqL.Length, reader.WaveFormat.SampleRate, (double)eqL.Length / reader.WaveFormat.SampleRate, null);
                foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
                {
                    Palette.Apply(theme);
                    var dir = theme == AppTheme.Dark ? "dark" : "light";
                    Controls.GainPopup.Show(new Border(), eqT, true, 0, 1);
                    // The onDark hook sets the rendered element's BlurTint resource to its HoverBg
                    // value.
                    saved.Add(Save(Controls.GainPopup.RenderedContent!, 760, 500, Path.Combine(outDir, $"eq-{dir}.png"),
                        onDark: v => { if (v is FrameworkElement fe) fe.Resources["BlurTint"] = fe.Resources["HoverBg"]; }));
                    Controls.GainPopup.Show(new Border(), eqT, true, 1);
                    saved.Add(Save(Controls.GainPopup.RenderedContent!, 760, 500, Path.Combine(outDir, $"dynamics-{dir}.png")));
                }
                // Returning here still runs the finally that restores Animate and the outer
                // finally that disposes the servers.
                return saved;
            }
            }
            finally { Controls.ToneEditor.Animate = anim; }
        }
        if (only == "monitor")
        {
            RenderMonitor(outDir, saved);
            return saved;
        }
        // Both mixer variants measure CPU while the meter window is open, then save a picture and
        // a text report.
        if (only is "mixer" or "mixer-wing")
        {
            Engine.Player.EjectCurrent();
            var link = Core.MixerLink.Shared;
            // Sweeping is switched off and the target is set by hand, so the link talks only to
            // the given local address.
            link.SweepEnabled = false;
            if (only == "mixer-wing")
            {
                link.ExtraTargets = new();
                link.Connect("127.0.0.1:19223");
            }
            else link.ExtraTargets = new() { ("127.0.0.1", 19023) };
            var proc = System.Diagnostics.Process.GetCurrentProcess();
            MixerMeterWindow.Open(); var meterWin = MixerMeterWindow.Current!;

            // 믹서 미터 창을 연 동안의 CPU 부하.
            Run(3); var rebuilds0 = meterWin.Surface.RebuildCount;
            proc.Refresh(); var cpu0 = proc.TotalProcessorTime;
            Run(10);
            // CPU time used over the 10 s wait, times 10, gives percent of one core: 0.5 s of CPU
            // over 10 s gives 5.0%.
            proc.Refresh(); var openCpu = (proc.TotalProcessorTime - cpu0).TotalSeconds * 10;
            // Counts surface rebuilds during that same 10 s span.
            var ticks = meterWin.Surface.RebuildCount - rebuilds0;
            Run(2);
            proc.Refresh(); var cpu0b = proc.TotalProcessorTime;
            Run(10);
            proc.Refresh(); var detailCpu = (proc.TotalProcessorTime - cpu0b).TotalSeconds * 10;

            Run(1);
            Run(2);
            foreach (var theme in new[] { AppTheme.Dark })
            {
                Run(1.5);
                var content = (FrameworkElement)meterWin.Content!;
                // The bitmap is sized in device pixels: an 800×600 element at 150% scaling becomes
                // 1200×900 at 144 DPI.
                var dpi = VisualTreeHelper.GetDpi(content);
                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY),
                    96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, System.Windows.Media.PixelFormats.Pbgra32);
                // RenderTargetBitmap 은 투명 배경이라 창 배경을 바탕에 깐다
                var bgv = new System.Windows.Media.DrawingVisual();
                // The background is drawn first and the content over it, so the saved picture has
                // the window background instead of transparency.
                using (var bgc = bgv.RenderOpen()) bgc.DrawRectangle(
                    meterWin.Background, null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
                rtb.Render(bgv);
                rtb.Render(content);
                var path = Path.Combine(outDir, $"{only}-{(theme == AppTheme.Dark ? "dark" : "light")}.png");
                using (var fs = File.Create(path))
                {
                    var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb)); png.Save(fs);
                }
                saved.Add(path);
            }

            // Status text is read before the window client is released.
            var status = $"{link.Status} {link.Mixer?.Label} 칸 {meterWin.Surface.StripCount} 켜짐 {meterWin.Surface.LitCount}";
            // With the window client released, the next 10 s span measures the cost of the window
            // staying open while its meters are stopped.
            link.Release(Core.MixerLink.Client.Window);
            Run(2);
            proc.Refresh(); var cpu1 = proc.TotalProcessorTime;
            Run(10);
            proc.Refresh(); var paused = (proc.TotalProcessorTime - cpu1).TotalSeconds * 10;

            // RenderCapability.Tier keeps the tier in its high word, so shifting right by 16 gives
            // the tier number 0, 1 or 2.
            status += $" · 그리기 등급 {RenderCapability.Tier >> 16} · 창만 열림(미터 멈춤) {paused:0.0}%";

            meterWin.Close();
            // Waits 1 s after Close so the last span measures the cost after the window has really
            // closed.
            Run(1); // 창이 실제로 닫힌 뒤의 비용
            proc.Refresh(); var cpu2 = proc.TotalProcessorTime;
            Run(10);
            proc.Refresh(); var closed = (proc.TotalProcessorTime - cpu2).TotalSeconds * 10;
            // All three percentages use the same times-10 rule for a 10 s span.
            var cpuPath = Path.Combine(outDir, $"{only}-cpu.txt");
            File.WriteAllText(cpuPath,
                $"{status}\nCPU 믹서 미터 창 열림 {openCpu:0.0}% (판 다시 그림 {ticks}번) · 채널 자세히 {detailCpu:0.0}%" +
                $" · 닫힘 {closed:0.0}% (코어 하나 기준)\n");
            saved.Add(cpuPath);
            return saved;
        }
        // These branches eject the seeded song and delete its playlist, so only what their helper
        // creates appears in the pictures.
        if (only == "cuesheet")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderCueSheet(outDir, music, saved);
            return saved;
        }
        if (only == "prompter1121")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            // Exclusive output is switched on only for these two settings pictures and then
            // restored to its earlier value.
            var wasExcl = Engine.Output.Exclusive;
            Engine.Output.Exclusive = true;
            foreach (var seg in new[] { "output", "display" })
            {
                var w = new SettingsWindow(seg);
                Pump();
                // TakePanel may return null; the picture for that segment is then skipped.
                var sub = w.TakePanel();
                if (sub != null)
                {
                    sub.Margin = new Thickness(22, 10, 22, 18);
                    saved.Add(Save(sub, 550, null, Path.Combine(outDir, $"win-settings-{seg}-1121.png")));
                }
            }
            Engine.Output.Exclusive = wasExcl;
            RenderBundleA(outDir, saved);
            return saved;
        }
        if (only == "bundleA")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderBundleA(outDir, saved);
            return saved;
        }
        if (only == "dpi")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderDpi(outDir, music, saved);
            return saved;
        }
        if (only == "packs")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            // 각 정렬을 표시 상태로 같은 보기에 태운다.
            foreach (var s in Core.Cloud.PackSorting.All)
            {
                var sort = s.Item1;
                Ui.PackSort = sort;
                var w = new SettingsWindow("account");
                Pump();
                var sub = w.TakePanel();
                if (sub != null)
                {
                    sub.Margin = new Thickness(22, 10, 22, 18);
                    saved.Add(Save(sub, 550, null, Path.Combine(outDir, $"settings-packs-{sort.ToString().ToLowerInvariant()}.png")));
                }
            }
            // Put back to Recommended afterwards so later renders in this process see the usual
            // sort.
            Ui.PackSort = Core.Cloud.PackSort.Recommended;
            return saved;
        }
        if (only == "feedback")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            foreach (var theme in new[] { AppTheme.Dark })
            {
                var taken = new FeedbackWindow(true).TakeContent();
                // Measured at 480 wide with unlimited height, and the desired height rounded up is
                // used, so the picture fits the whole form.
                taken.Measure(new System.Windows.Size(480, double.PositiveInfinity));
                saved.Add(Save(taken, 480, Math.Ceiling(taken.DesiredSize.Height), Path.Combine(outDir, $"win-feedback-{(theme == AppTheme.Dark ? "dark" : "light")}.png")));
            }
            return saved;
        }
        if (only == "placement")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderPlacement(outDir, music, saved);
            return saved;
        }
        if (only == "dropnew")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderDropNew(outDir, music, saved);
            return saved;
        }
        if (only == "dropat")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderDropAt(outDir, music, saved);
            return saved;
        }
        if (only == "textscale")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderTextScale(outDir, music, saved);
            return saved;
        }
        if (only == "polish")
        {
            Engine.Player.EjectCurrent();
            Engine.Library.DeletePlaylist(id);
            RenderPolish(outDir, music, saved);
            return saved;
        }
        if (only == "edit")
        {
            // 곡 편집 상자 조각: 90초 합성 곡을 만들어 구간·페이드·반복을 건다.
            var editSong = Path.Combine(outDir, "입장곡.wav");
            // Writes 90 seconds of stereo float at 22050 Hz; each pass fills 22050 frames, i.e.
            // 44100 interleaved floats.
            using (var w = new NAudio.Wave.WaveFileWriter(editSong, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(22050, 2)))
            {
                var buf = new float[44100];
                for (int s = 0; s < 90; s++)
                {
                    for (int i = 0; i < 22050; i++)
                    {
                        double t = s + i / 22050.0;
                        // Loudness over time: a 0→0.35 ramp over 6 s, then 0.45, 0.85, 0.5 and 0.9
                        // in turn, then a fall from 0.6 to 0 over the last 10 s; t = 3 gives
                        // 0.175, t = 85 gives 0.3.
                        double burst = t < 6 ? t / 6 * 0.35 : t < 30 ? 0.45 : t < 50 ? 0.85 : t < 62 ? 0.5 : t < 80 ? 0.9 : Math.Max(0, (90 - t) / 10) * 0.6;
                        // Swings between 0.65 and 1.0; |sin(2πt)| repeats every half second, so
                        // the level pulses twice a second.
                        double env = 0.65 + 0.35 * Math.Abs(Math.Sin(Math.PI * t * 2));
                        buf[i * 2] = buf[i * 2 + 1] = (float)(Math.Sin(1382.3007675795089 * t) * burst * env * (0.85 + 0.15 * Math.Sin(t * 0.7)));
                    }
                    w.WriteSamples(buf, 0, buf.Length);
                }
            }
            var track = new Core.Track(editSong, "신랑 입장 - 결혼 행진곡 (편집본)", "");
            var player = Engine.Player;
            // Play range 4.2–74 s, fades of 2.5 s in and 4 s out, and a loop of 31–49.5 s that
            // lies inside the 30–50 s loud section.
            player.SetMarks(track, 4.2, 74.0);
            player.SetFades(track, fadeIn: 2.5, fadeOut: 4.0);
            player.SetLoop(track, (31.0, 49.5));
            // Blocks until the waveform outline is loaded, so the popup renders with it.
            Core.EditWave.Load(editSong).Wait(); // 파형 윤곽
            foreach (var (theme, onAir) in new[] { (AppTheme.Dark, false), (AppTheme.Light, false), (AppTheme.Dark, true) })
            {
                Palette.Apply(theme);
                // Only the third pass sets the on-air position to 22 s; the others clear it.
                Controls.TrackEditPopup.RenderOnAirAt = onAir ? 22 : null;
                Controls.TrackEditPopup.Show(new Border(), track, true);
                Pump();
                saved.Add(Save(Controls.TrackEditPopup.RenderedContent!, 760, null, Path.Combine(outDir, $"edit-{(theme == AppTheme.Dark ? "dark" : "light")}{(onAir ? "-onair" : "")}.png")));
                ((Controls.TrackEditView)Controls.TrackEditPopup.RenderedContent!).Detach();
            }
            // On-air position, edit marks and loop are cleared afterwards, so nothing set for this
            // render carries over.
            Controls.TrackEditPopup.RenderOnAirAt = null;
            player.ClearEdit(track);
            player.ClearLoop(track);
            return saved;
        }
        if (only == "drawer-gate")
        {
            var lines = new List<string>();
            // Each check becomes an "OK|name|detail" or "NG|name|detail" line in the text file.
            DrawerGateNotes((name, ok, detail) => lines.Add($"{(ok ? "OK" : "NG")}|{name}|{detail}"));
            File.WriteAllLines(Path.Combine(outDir, "drawer-gate-check.txt"), lines);
            saved.Add(Path.Combine(outDir, "drawer-gate-check.txt"));
            return saved;
        }
        if (only == "esc")
        {
            // Esc 는 재생이 보이는 곳에서만 멈춘다. 로컬 진단 전용.
            var checks = new List<string>();
            // Collects checks in the same "OK|name|detail" line format as the drawer gate file.
            void ok(string name, bool pass, string detail) => checks.Add($"{(pass ? "OK" : "NG")}|{name}|{detail}");

            var player = Engine.Player;
            var esc = Path.Combine(music, "축하 공연.wav");
            using (var w = new NAudio.Wave.WaveFileWriter(esc, new NAudio.Wave.WaveFormat(44100, 16, 2)))
                w.WriteSamples(new float[44100 * 5 * 2], 0, 44100 * 5 * 2);
            var plB = Engine.Library.CreatePlaylist("2부 축하", new[] { esc });
            var w2 = new MainWindow(); Pump();
            if (!player.IsPlaying) player.TogglePlayPause();
            // A different playlist is selected, so Esc is tested while the view is not on the
            // playing list.
            Ui.SelectedList = plB;
            player.Seek(5); Pump();
            // Uses the first pad slot whose file exists; with none, the pad checks below pass with
            // a skipped note.
            var pad = Engine.Pads.Slots.FirstOrDefault(sl => sl.Path is { } pp && File.Exists(pp));
            if (pad != null) Engine.Pads.Trigger(pad.Id);
            Pump();
            var padPlayerCount = Engine.Pads.Playing.Count;
            var padsStillPlaying = player.IsPlaying || player.PadHolding;
            var stopped = w2.HandleKey(System.Windows.Input.Key.Escape, System.Windows.Input.ModifierKeys.None);
            var easedBefore = player.Clock.Position;
            // The stop counts only if the pad was playing, the player is neither running nor
            // fading, and the current track is back within 0.05 s of its start point.
            ok("Esc: 다른 플레이리스트를 보는 중에도 지금 곡을 바로 멈추고 그 곡 처음 자리에 대기",
                stopped && padsStillPlaying && !player.IsPlaying && !player.IsFadingOut
                    && player.Current?.Path == songPath && Math.Abs(easedBefore - player.StartPoint(player.Current!)) < 0.05,
                $"위치 {easedBefore:0.00} · 탭 {Ui.SelectedList == plB}");
            var padSw = Stopwatch.StartNew();
            // Ticks the pads for at most 1.5 s; the check then needs them silent in under 0.6 s,
            // so a fade-out would fail it.
            while (padSw.Elapsed.TotalSeconds < 1.5 && Engine.Pads.Playing.Count > 0)
            {
                Engine.Pads.Tick(); Pump(); Thread.Sleep(20);
            }
            ok("Esc: 나오던 효과음도 바로 멈춤 (페이드 없이)",
                padPlayerCount == 0 || (Engine.Pads.Playing.Count == 0 && padSw.Elapsed.TotalSeconds < 0.6),
                padPlayerCount != 0 ? $"{padPlayerCount} → {Engine.Pads.Playing.Count} · {padSw.Elapsed.TotalSeconds:0.00}초" : "효과음 칸 없음(건너뜀)");
            player.TogglePlayPause(); Pump();

            // 방송 창이 열려 있으면 Esc 는 창만 닫는다.
            w2.WindowStartupLocation = WindowStartupLocation.Manual; w2.Left = -20000; w2.ShowActivated = false; w2.Show();
            System.Windows.Application.Current.MainWindow = w2;
            Pump();
            ToggleAnnounce(); Pump();
            var wasOpen = Ui.AnnounceOpen;
            w2.HandleKey(System.Windows.Input.Key.Escape, System.Windows.Input.ModifierKeys.None);
            Pump();
            // Passes only if the announce window was open, Esc closed it, and playback kept
            // running.
            ok("방송 창이 열려 있으면 Esc = 창 닫기만 (음악 계속)", wasOpen && !Ui.AnnounceOpen && player.IsPlaying,
                $"열림 {wasOpen} → {Ui.AnnounceOpen} · 재생 {player.IsPlaying}");

            // 잠금 중에도 Esc 는 즉시 정지.
            Ui.Locked = true;
            w2.HandleKey(System.Windows.Input.Key.Escape, System.Windows.Input.ModifierKeys.None);
            ok("잠금 중에도 Esc = 즉시 정지", !player.IsPlaying && !player.IsFadingOut, "");
            Ui.Locked = false;
            player.TogglePlayPause(); Pump();
            // HandleKey must report Shift+Esc as not handled and playback must continue.
            var shiftEsc = w2.HandleKey(System.Windows.Input.Key.Escape, System.Windows.Input.ModifierKeys.Shift);
            ok("Shift+Esc 는 정지 아님", !shiftEsc && player.IsPlaying, "");
            player.StopAndEnd();

            // 효과음 칸을 숨기면 1~9 누름도 안 나온다.
            Engine.Pads.StopAllNow();
            for (int i = 0; i < 30 && Engine.Pads.Playing.Count > 0; i++) { Engine.Pads.Tick(); Pump(); Thread.Sleep(20); }
            // FindIndex gives -1 when no slot has a file, which becomes 0 here and fails the 1–9
            // range check below.
            var padSlot = Engine.Pads.Slots.ToList().FindIndex(sl => sl.Path is { } pp && File.Exists(pp)) + 1;
            if (padSlot is >= 1 and <= 9)
            {
                // The Key enum lists D0 to D9 in a row, so slot 3 maps to Key.D3.
                var padKey = System.Windows.Input.Key.D0 + padSlot;
                Engine.Pads.Visible = false; Pump();
                var handled = w2.HandleKey(padKey, System.Windows.Input.ModifierKeys.None); Pump();
                var hiddenPlaying = Engine.Pads.Playing.Count;
                Engine.Pads.Visible = true; Pump();
                w2.HandleKey(padKey, System.Windows.Input.ModifierKeys.None); Pump();
                var shownPlaying = Engine.Pads.Playing.Count;
                Engine.Pads.StopAllNow();
                ok("효과음 숨기면 숫자 키도 안 나옴 · 보이면 나옴",
                    handled && hiddenPlaying == 0 && shownPlaying > 0,
                    $"{padSlot}번 · 숨김 {hiddenPlaying} · 보임 {shownPlaying}");
            }
            else
                ok("효과음 숨기면 숫자 키도 안 나옴", true, "1~9번 칸에 소리 없음(건너뜀)");
            // Static checks only: with pads hidden, D0, Subtract and Add must not be muted, while
            // Decimal and Multiply must be.
            ok("효과음 숨김: 0 · 숫자 패드 − · + 는 그대로",
                !CuePlayer.App.MainWindow.PadKeyMuted(System.Windows.Input.Key.D0, false)
                    && !CuePlayer.App.MainWindow.PadKeyMuted(System.Windows.Input.Key.Subtract, false)
                    && !CuePlayer.App.MainWindow.PadKeyMuted(System.Windows.Input.Key.Add, false)
                    && CuePlayer.App.MainWindow.PadKeyMuted(System.Windows.Input.Key.Decimal, false)
                    && CuePlayer.App.MainWindow.PadKeyMuted(System.Windows.Input.Key.Multiply, false), "");

            w2.Hide();

            // These note helpers add their checks through the same ok callback into esc-check.txt.
            PlacementNotes(ok);
            TextScaleNotes(ok);
            DrawerGateNotes(ok);

            File.WriteAllLines(Path.Combine(outDir, "esc-check.txt"), checks);
            saved.Add(Path.Combine(outDir, "esc-check.txt"));
            return saved;
        }
        if (only == "fader")
        {
            // 페이더 시작: 믹서 채널의 페이더 상태를 감시한다.
            var fLink = Core.MixerLink.Shared;
            fLink.SweepEnabled = false;
            fLink.ExtraTargets = new() { ("127.0.0.1", 19023) };
            Fader.Enabled = true;
            Fader.Channel = "/auxin/03";
            // Polls up to 100 times at 50 ms, about 5 s, until the fader is Ready with a known
            // level and at least one named option.
            for (var i = 0; i < 100 && (Fader.Phase != Core.FaderStart.FaderPhase.Ready || Fader.Level is null || !Fader.Options.Any(o => o.Name.Length > 0)); i++)
            { Fader.Tick(); Pump(); Thread.Sleep(50); }
            foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
            {
                Palette.Apply(theme);
                var dir = theme == AppTheme.Dark ? "dark" : "light";
                var s = new SettingsWindow("remote");
                Pump();
                var sub = s.TakePanel();
                if (sub != null)
                {
                    sub.Margin = new Thickness(22, 10, 22, 18);
                    saved.Add(Save(sub, 550, null, Path.Combine(outDir, $"fader-settings-{dir}.png")));
                }
                foreach (var ws in new[] { "한 판", "계기판" })
                {
                    // Each window style gets a main window picture; the fader popup is saved only
                    // for the "한 판" style.
                    Ui.WindowStyle = ws;
                    Remote.Enabled = true;
                    var am = new MainWindow();
                    am.AttachRemote(Remote); am.AttachFader(Fader);
                    Pump();
                    var c = (FrameworkElement)am.Content!;
                    am.Content = null;
                    saved.Add(Save(c, 900, 640, Path.Combine(outDir, $"fader-main-{(ws == "한 판" ? "board" : "console")}-{dir}.png")));
                    if (ws == "한 판") saved.Add(Save(am.BuildFaderPanel(), 350, null,
                        Path.Combine(outDir, $"fader-popup-{dir}.png")));
                }
                // The style is set back to "한 판" after each theme.
                Ui.WindowStyle = "한 판";
            }
            // Phase and status text are written as seen after the renders, before the fader is
            // switched off.
            File.WriteAllText(Path.Combine(outDir, "fader-status.txt"), $"{Fader.Phase} · {Fader.StatusText}\n");
            Fader.Enabled = false;
            return saved;
        }
        if (only == "drawer")
        {
            Engine.Player.EjectCurrent();
            RenderDrawerBig(outDir, saved);
            return saved;
        }
        if (only == "pads") { Engine.Player.EjectCurrent(); Engine.Library.DeletePlaylist(id); RenderPolishSetup(music); RenderPads(outDir, saved); return saved; }
        if (only == "console") { Engine.Player.EjectCurrent(); Engine.Library.DeletePlaylist(id); RenderPolishSetup(music); RenderConsole(outDir, saved); return saved; }
        // The fallback path: remote pictures per theme, then every settings panel, the info tip,
        // the headers and the crossfade moment.
        foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
        {
            Palette.Apply(theme);
            // 원격 그림: 정상 상태와 포트를 못 잡은 상태를 나란히 찍는다.
            var td = theme == AppTheme.Dark ? "dark" : "light";
            // Remote settings are reset at the start of each theme so the dark and light pictures
            // begin from the same state.
            Remote.Port = Core.RemoteControl.DefaultPort; Remote.ReceiveFrom = Core.RemoteControl.Scope.Local;
            Remote.Enabled = true; Remote.PhoneAllowed = true;
            // Seeds the relay as online with a device label and a code that lasts 252 s, without
            // starting it.
            Relay.Preview(Core.RemoteRelay.LinkState.Online, "휴대폰 · 김 대리 아이폰", ("K7QM-3XPA", DateTime.Now.AddSeconds(252)));
            // 휴대폰이 건 것으로 보이는 제어
            Remote.HandleRelay("POST", "/api/v1/transport/pause", null, "preview-1", "휴대폰 · 김 대리 아이폰");
            // Simulated relay requests make the remote look used by a phone; the pads they trigger
            // are stopped at once.
            Remote.HandleRelay("POST", "/api/v1/pads/3/trigger", null, "preview-2", "휴대폰 · 김 대리 아이폰");
            Engine.Pads.StopAll();
            var sw = new SettingsWindow("remote"); sw.PreviewShowToken(); Pump();
            var swPanel = (FrameworkElement)sw.Content!; sw.Content = null;
            saved.Add(Save(swPanel, 760, 560, Path.Combine(outDir, $"settings-remote-window-{td}.png")));
            var s = new SettingsWindow("remote");
            s.PreviewShowToken();
                Pump();
            var sub = s.TakePanel();
            if (sub != null) { sub.Margin = new Thickness(22, 10, 22, 18); saved.Add(Save(sub, 550, null, Path.Combine(outDir, $"settings-remote-full-{td}.png"))); }
            // Port 80 is the state in which the port can't be taken; each port gets a 900-wide and
            // a 480-wide main window picture.
            foreach (var port in new[] { Core.RemoteControl.DefaultPort, 80 })
            {
                remote.Port = port;
                var am = new MainWindow();
                am.AttachRemote(Remote);
                Pump();
                var c = (FrameworkElement)am.Content!;
                am.Content = null;
                saved.Add(Save(c, 900, 640, Path.Combine(outDir, $"main-badge{(port == 80 ? "-error" : "")}-{td}.png")));
                // 좁은 창
                var aw = new MainWindow();
                aw.AttachRemote(Remote);
                Pump();
                var n = (FrameworkElement)aw.Content!;
                aw.Content = null;
                saved.Add(Save(n, 480, 640, Path.Combine(outDir, $"main-badge{(port == 80 ? "-error" : "")}-narrow-{td}.png")));
            }
            // Port is restored so the next theme starts on the default.
            Remote.Port = Core.RemoteControl.DefaultPort;
        }
        Palette.Apply(AppTheme.Dark);
        Remote.Port = Core.RemoteControl.DefaultPort; Remote.ReceiveFrom = Core.RemoteControl.Scope.Local;
        Remote.Enabled = true; Remote.PhoneAllowed = true;
        // Every settings segment is rendered in dark; only the remote segment shows its token.
        foreach (var seg in new[] { "playback", "output", "pads", "announce", "sets", "account", "display", "remote" })
        {
            var w = new SettingsWindow(seg);
            if (seg == "remote") w.PreviewShowToken();
            Pump();
            var sub = w.TakePanel();
            if (sub != null)
            {
                sub.Margin = new Thickness(22, 10, 22, 18);
                saved.Add(Save(sub, 550, null, Path.Combine(outDir, $"settings-{seg}-dark.png")));
            }
        }
        // 설명 풍선 그림
        var infoIcon = CuePlayer.App.Ui.InfoTip("다 줄이면 그 곡 처음 자리에서 기다려요. 줄이는 중에 다시 누르면 취소");
        // The tooltip's brushes, padding and text are copied into a plain Border, so the tip can
        // be rendered without opening it; non-TextBlock content gives an empty box.
        if (infoIcon?.ToolTip is System.Windows.Controls.ToolTip tt)
        {
            var probe = new Border { Padding = new Thickness(16), Child = new Grid() };
            var probeChildren = ((Grid)probe.Child).Children;
            probeChildren.Add(new ContentControl
            {
                Content = tt.Content is TextBlock tmpl
                    ? new Border
                    {
                        Background = tt.Background, BorderBrush = tt.BorderBrush,
                        BorderThickness = new Thickness(1), Padding = tt.Padding,
                        Child = new TextBlock { Text = tmpl.Text, TextWrapping = TextWrapping.Wrap, Width = tmpl.Width,
                            FontSize = tmpl.FontSize, Foreground = tmpl.Foreground },
                    } : null
            });
            saved.Add(Save(probe, 340, null, Path.Combine(outDir, "settings-infotip-dark.png")));
        }

        Palette.Apply(AppTheme.Dark);
        var heights = new List<string>();
        var mainKey = id;

        // Each header render locks the UI and then runs its setup, so a setup that sets Locked to
        // false renders unlocked; setups build on the state left by earlier ones.
        void header(string name, Action act)
        {
            Ui.Locked = true;
            act();
            var hw = new MainWindow();
            Pump();
            var child = (FrameworkElement)hw.Content!;
            hw.Content = null;
            child.Measure(new System.Windows.Size(900, double.PositiveInfinity));
            heights.Add($"{name} {Math.Ceiling(child.DesiredSize.Height)}");
            saved.Add(Save(child, 900, null, Path.Combine(outDir, $"main-header-{name}.png")));
        }
        header("plain", () => { });
        header("memo", () => { Engine.Player.SetNote(songPath, "신부 입장 뒤 박수 유도"); });
        header("remote", () => {
            Core.SettingsStore.Shared.Set("remoteEnabled", true);
            Core.SettingsStore.Shared.Set("remoteReceiveFrom", 1);
            remote.Port = Core.RemoteControl.DefaultPort;
        });
        header("remote-problem", () => {
            Remote.Port = 80;
            Relay.Preview(Core.RemoteRelay.LinkState.Retrying, null, null);
        });
        header("long-subtitle", () => {
            Ui.Locked = false;
            // Add copies of the song to the first playlist until it has 24 tracks, with a cap of
            // 600 tries so the loop always ends.
            var first = Engine.Library.Playlists[0];
            // Re-fetches the playlist after each add because the count is read from the fetched
            // object.
            for (int n = 0; n < 600 && first.Tracks.Count < 24; n++)
            {
                var copy = Path.Combine(music, $"행진 {n:00}.wav");
                File.Copy(songPath, copy, true);
                Engine.Library.AddFiles([copy], first.Id);
                first = Engine.Library.Playlist(first.Id)!;
            }
            Ui.SelectedList = first.Id;
        });
        header("crossfade", () => {
            Ui.SelectedList = mainKey;
            Engine.Player.EjectCurrent();
            // Five engine ticks after ejecting let the player settle before the new play starts.
            for (int i = 0; i < 5; i++) { Engine.Tick(); Pump(); }
            Engine.Player.Crossfade = 2;
            Engine.Player.Play(Engine.Library.Playlist(mainKey).Tracks, 0, mainKey);
            // Starts half a second before the end, so the crossfade begins almost at once.
            Engine.Player.Seek(Engine.Player.PlayEnd - 0.5); // 끝나기 0.5초 전
            var cfSw = Stopwatch.StartNew();
            System.DateTime? cfSeen = null;
            // Waits at most 8 s, stopping 0.4 s after an ending track first appears, so the
            // picture catches the overlap in progress.
            while (cfSw.Elapsed.TotalSeconds < 8.0)
            {
                Engine.Tick(); Pump(); Thread.Sleep(15);
                if (cfSeen == null && Engine.Player.EndingTrack != null) cfSeen = DateTime.Now;
                if (cfSeen != null && (DateTime.Now - cfSeen.Value).TotalSeconds >= 0.4) break;
            }
            Console.WriteLine($"[겹치기 그림] 앞 곡 {Engine.Player.EndingTrack?.Title ?? "없음"} · 남은 {Engine.Player.Outgoing?.Item2:0.0}초 · 지금 {Engine.Player.Current?.Title}");
            Engine.Player.TogglePlayPause();
        });
        Console.WriteLine("[위 카드 높이] " + string.Join(" · ", heights));

        // 겹치기 그림: 짧은 곡 다음 긴 곡으로 넘어가는 순간을 찍는다.
        var isShort = Path.Combine(music, "신랑 신부 입장 (짧게).wav");
        var isLong = Path.Combine(music, "축하 공연 - 브라스 밴드 메들리.wav");
        // A 5 s and a 20 s silent file, so the overlap moves from a short song into a long one.
        using (var w = new NAudio.Wave.WaveFileWriter(isShort, new NAudio.Wave.WaveFormat(44100, 16, 2)))
            w.WriteSamples(new float[44100 * 5 * 2], 0, 44100 * 5 * 2); // 5초
        using (var w = new NAudio.Wave.WaveFileWriter(isLong, new NAudio.Wave.WaveFormat(44100, 16, 2)))
            w.WriteSamples(new float[44100 * 20 * 2], 0, 44100 * 20 * 2); // 20초
        var playlistId = Engine.Library.CreatePlaylist("2부 공연", new[] { isShort, isLong });
        Ui.SelectedList = playlistId;
        // All remote features are switched off so the crossfade pictures carry no remote state.
        remote.TurnAllOff();

        foreach (var theme in new[] { AppTheme.Dark, AppTheme.Light })
        {
        Palette.Apply(theme);
        Engine.Player.EjectCurrent();
        for (int i = 0; i < 5; i++) { Engine.Tick(); Pump(); }

        Engine.Player.Crossfade = 2;
        Engine.Player.Play(Engine.Library.Playlist(playlistId).Tracks, 0, playlistId);
        // Seeking to 2 s into the 5 s song leaves 3 s before it ends.
        Engine.Player.Seek(2);
        var sw = Stopwatch.StartNew();
        System.DateTime? endSeen = null;
        // Same wait rule as the header crossfade: at most 8 s, ending 0.4 s after the ending track
        // is seen.
        while (sw.Elapsed.TotalSeconds < 8.0)
        {
            Engine.Tick(); Pump(); Thread.Sleep(15);
            if (endSeen == null && Engine.Player.EndingTrack != null) endSeen = DateTime.Now;
            if (endSeen != null && (DateTime.Now - endSeen.Value).TotalSeconds >= 0.4) break;
        }
        Console.WriteLine($"[겹치기 그림] 앞 곡 {Engine.Player.EndingTrack?.Title ?? "없음"} · 남은 {Engine.Player.Outgoing?.Item2:0.0}초 · 지금 {Engine.Player.Current?.Title}");
        var mw = new MainWindow();
        Pump();
        var mc = (FrameworkElement)mw.Content!;
        mw.Content = null;
        saved.Add(Save(mc, 900, 640,
            Path.Combine(outDir, $"main-crossfade-{(theme == AppTheme.Dark ? "dark" : "light")}.png")));
        // TogglePlayPause flips the run state again after each theme's capture.
        Engine.Player.TogglePlayPause();
        }

            }
            finally
            {
                // Relay, built from Remote, is disposed first, then Remote, then the Engine both
                // were built on.
                Relay?.Dispose();
                Remote?.Dispose();
            Engine?.Dispose();
            // Removes the token saved at the start under the separate target.
            Core.Cloud.TokenStore.Delete();
            }
        return saved;

        // Waits by pushing a nested dispatcher frame that a one-shot timer ends, so rendering,
        // timers and posted work keep running during the wait, unlike Thread.Sleep.
        void Run(double seconds)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            var tmr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            tmr.Tick += (_, _) => { tmr.Stop(); frame.Continue = false; };
            tmr.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
    }
}
