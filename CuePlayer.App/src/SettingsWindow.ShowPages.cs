/*
 * Builds four settings pages into the given StackPanel: cue sheet and play log, saved event sets,
 * output devices, and effect pads. Most controls write straight to the engine objects. Any change
 * that alters what the page shows calls Show(current), which rebuilds the whole page. Locals such
 * as the set list's shown count are lost on a rebuild, while the fields sheetList, sheetDay and
 * testMessage carry choices across it. The event-set actions (export, import, load) work through
 * an EventSets instance and refresh the page once they have changed something.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CuePlayer.App.Controls;
using CuePlayer.Core;
using CuePlayer.Core.Audio;
using Microsoft.Win32;

// ─────────────────────────────────────────────────
//  SettingsWindow — 큐시트 · 행사 · 출력 · 효과음 설정
// ─────────────────────────────────────────────────

namespace CuePlayer.App;

public sealed partial class SettingsWindow : Window
{
    //  큐시트 — 순서 · 곡 · 시작 · 길이 · 메모 표
    private void CueSheets(StackPanel p)
    {
        // The list shown is picked in order: the remembered sheetList if it still exists, then the
        // first existing id among the shown playlist, the selected list and the queue list, then
        // the first playlist. The result is null only when there are no playlists; e.g. a deleted
        // sheetList falls through to the shown playlist.
        var lists = engine.Library.Playlists.ToList();
        var ids = lists.Select(l => l.Id).ToHashSet();
        var listId = sheetList is not null && ids.Contains(sheetList) ? sheetList
            : new[] { ui.ShownPlaylistID(), ui.SelectedList, engine.Player.QueueListID }
                .FirstOrDefault(c => c is not null && ids.Contains(c))
              ?? lists.FirstOrDefault()?.Id;
        var list = listId is null ? null : engine.Library.Playlist(listId);
        // With no list this is empty, which disables the preview button below.
        var tracks = list?.Tracks.ToList() ?? new();
        var title = list?.Name ?? "곡 목록";

        //  진행 기록 — 오늘, 그리고 기록이 있는 지난 날만 골라요
        var days = new List<string> { PlayLog.Today };
        // Today always comes first, even with no record, followed by only those past days the log
        // holds for this list.
        days.AddRange(engine.PlayLog.Days(listId).Where(d => d != PlayLog.Today));
        // A remembered day that is missing from this list's days (for example after switching
        // playlist) falls back to today, so the day picker always has a matching entry.
        if (!days.Contains(sheetDay))
            sheetDay = PlayLog.Today;

        p.Children.Add(Ui.Header("큐시트 · 기록"));
        // Changing playlist resets the day and rebuilds the page. Changing the day only stores
        // sheetDay without a rebuild, because the view button's lambda reads the field at click
        // time.
        p.Children.Add(Ui.Card(
            Ui.Row("플레이리스트",
                lists.Count == 0 ? "아직 플레이리스트가 없어요" : null,
                Ui.Picker(lists.Select(l => (l.Id, l.Name)).ToList(), listId ?? "", v => { sheetList = v; sheetDay = PlayLog.Today; Show(current); }, 180, lists.Count > 0), false, true),
            Ui.Row("큐시트", "순서 · 곡 · 시작 · 길이 · 메모를 A4 로 (미리보기 · PDF 저장 · 인쇄)",
                Ui.Button("미리보기…", () => CueSheetPreview.Show(this, title, tracks, listId), tracks.Count > 0, "Outline"), false, true),
            Ui.Row("진행 기록", $"실제로 튼 순서 · 이 PC에만 {30}일 보관",
                Ui.Horizontal(8,
                Ui.Picker(days.Select(d => (d, d == PlayLog.Today ? "오늘" : PlayLog.DayLabel(d, true))).ToList(), sheetDay, v => sheetDay = v, 110, listId is not null),
                Ui.Button("보기…", () => PlayLogPreview.Show(this, title, listId, sheetDay), listId is not null, "Outline")), true, true)));
        var note = Ui.Text("진행 기록은 서버로 보내지 않아요. 지난 날은 기록이 있을 때만 고를 수 있어요.", 12, "SecondaryBrush", false, true);
        note.Margin = new Thickness(6, 8, 0, 0);
        p.Children.Add(note);
    }

    private void Sets(StackPanel p)
    {
        // A fresh EventSets is made on every page build, and its Items drive both the saved list
        // and the lookups below.
        var sets = new EventSets();
        var name = Ui.Field("", "예: 송년회", 170);
        // The button starts disabled because the name field starts empty; the TextChanged handler
        // below enables it once the trimmed text is non-empty.
        var save = Ui.Button("저장", () => { }, false, "Outline");
        save.Click += (_, _) => submit();
        void submit() => AddSet(SaveNamed());
        // The new set is found by its trimmed name after saving, so this returns the first item
        // with that name, or null when none matches.
        EventSet? SaveNamed()
        {
            sets.Save(name.Text, engine.Library, engine.Pads);
            return sets.Items.FirstOrDefault(s => s.Name == name.Text.Trim());
        }
        name.TextChanged += (_, _) => save.IsEnabled = name.Text.Trim().Length > 0;
        // Enter saves even when the name is blank. A blank name is refused and comes back as
        // null.
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) submit(); };

        // On null the typed name is left in place so it can be corrected. On success the field is
        // cleared before the rebuild.
        void AddSet(EventSet? added)
        {
            if (added is null)
            {
                MessageBox.Show(this, "행사 이름을 적어 주세요", "저장하지 못했어요");
                return;
            }
            name.Text = "";
            Show(current);
            // Show rebuilds the whole panel, so the rename edit is started after layout on the
            // freshly built page. Sets are listed newest first, so the new set is the first item.
            RunOnce.Defer(() => LocalNames.Begin((Panel)content.Content, 0));
        }

        p.Children.Add(Ui.Header("지금 상태 저장"));
        p.Children.Add(Ui.Card(
            Ui.Row("지금 상태를 행사로 저장", "플레이리스트 · 효과음 칸을 행사 이름으로 한 번에",
                Ui.Horizontal(8, name, save), false, false),
            Ui.Row("파일에서 가져오기", "다른 노트북에서 내보낸 행사 파일 (맥 · 윈도우 모두)",
                Ui.Button("가져오기…", () => ImportSet(sets), true, "Outline"), true, false)));

        p.Children.Add(Ui.Header("저장해 둔 행사"));
        if (sets.Items.Count == 0)
        {
            p.Children.Add(Ui.Card(Ui.Row("아직 저장해 둔 행사가 없어요",
                "행사마다 저장해 두면 다음에 그대로 불러와요", null, true, false)));
        }
        else
        {
            var list = new StackPanel();
            // Local paging size, reset to 8 on every rebuild; the "more" button grows it by 8.
            var shown = 8;
            var find = Ui.Field("", "이름으로 찾기", 220);
            find.TextChanged += (_, _) => Fill();
            // The search box is only placed on the page when there are more than 8 sets. Otherwise
            // Fill still reads its text, which stays empty.
            if (sets.Items.Count > 8)
            {
                find.Margin = new(0, 0, 0, 8);
                find.HorizontalAlignment = HorizontalAlignment.Left;
                p.Children.Add(find);
            }

            // A non-empty query shows every match regardless of paging; an empty query shows the
            // first `shown` sets. Each card gets the set's index in sets.Items, not its position
            // in the filtered view.
            void Fill()
            {
                var query = find.Text.Trim();
                var shownItems = query.Length > 0
                    ? sets.Items.Select((s, i) => new { s, i }).Where(x => x.s.Name.Contains(query, StringComparison.CurrentCulture)).ToList()
                    : sets.Items.Select((s, i) => new { s, i }).Take(shown).ToList();
                list.Children.Clear();
                foreach (var x in shownItems)
                    list.Children.Add(SetCard(sets, x.s, x.i));
                // Example: 20 sets shows 8 with "(8 / 20)"; one click shows 16, and a second click
                // shows all 20 with no button.
                if (query.Length == 0 && sets.Items.Count > shownItems.Count)
                {
                    var more = Ui.Button($"목록 더 보기  ({shownItems.Count} / {sets.Items.Count})",
                        () => { shown += 8; Fill(); }, style: "Outline");
                    more.Margin = new(0, 8, 0, 0);
                    list.Children.Add(more);
                }
            }

            Fill();
            p.Children.Add(list);
        }

        var note = Ui.Text("불러오면 지금 상태는 '불러오기 전 자동 백업'으로 남아요. 방송 즐겨찾기 · 예약 방송 · 설정은 그대로예요.",
            12, "SecondaryBrush", false, true);
        note.Margin = new Thickness(4, 10, 0, 0);
        p.Children.Add(note);
    }

    //  저장해 둔 행사를 파일로 내보내기
    private void ExportSet(EventSet s)
    {
        // Every character not allowed in a file name is replaced with '-' in the suggested file
        // name.
        var bad = Path.GetInvalidFileNameChars();
        var dialog = new SaveFileDialog
        {
            FileName = "CuePlayer 행사 - " + new string(s.Name.Select(c => bad.Contains(c) ? '-' : c).ToArray()) + ".json",
            Filter = "행사 파일 (*.json)|*.json",
            Title = "행사 내보내기 (곡 파일은 들어가지 않아요)",
        };
        // ShowDialog returns a nullable bool, so anything other than true (cancel or close) ends
        // here.
        if (dialog.ShowDialog(this) != true)
            return;
        // Any export failure is reported with its own message and nothing else changes.
        try { EventSets.Export(s, dialog.FileName); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "내보내지 못했어요"); }
    }

    //  파일에서 행사 불러오기
    private void ImportSet(EventSets sets)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "행사 파일 (*.json)|*.json",
            Title = "내보낸 행사 파일 고르기",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // Any exception from Import gives the same generic message and returns before the rebuild.
        // The page is refreshed only after a successful import.
        try
        {
            var name = sets.Import(dialog.FileName);
            MessageBox.Show(this, "불러오면 플레이리스트 · 효과음 칸이 바뀌어요. 이 노트북에 없는 곡은 빨갛게 보이니 "
                + "플레이리스트 탭 우클릭 → '못 찾는 곡 위치 다시 찾기'로 이어 주세요.", $"'{name}' 가져왔어요");
        }
        catch
        {
            MessageBox.Show(this, "CuePlayer 에서 내보낸 행사 파일인지 확인해 주세요", "가져오지 못했어요");
            return;
        }
        Show(current);
    }

    //  저장해 둔 행사를 지금 상태로 불러오기
    private void LoadSet(EventSets sets, EventSet s)
    {
        // Loading is refused first while locked, then while anything is producing sound; both
        // checks come before the confirmation.
        if (ui.Locked) { MessageBox.Show(this, "잠금 중에는 목록을 바꾸지 않아요 (Ctrl+L).", "잠금을 풀고 불러와 주세요"); return; }
        if (engine.Player.IsPlaying || engine.Announcer.IsBusy || engine.Pads.AnyPlaying)
        {
            MessageBox.Show(this, "나오는 소리가 끊기지 않게, 멈춘 상태에서만 바꿔요.", "재생 · 방송 · 효과음을 멈추고 불러와 주세요");
            return;
        }
        // Loading the automatic backup gets a shorter confirmation text than loading any other
        // set.
        var rename = s.Name == "불러오기 전 자동 백업"
            ? "불러오기 전 상태로 되돌려요."
            : "지금 플레이리스트 · 효과음 칸이 저장해 둔 것으로 바뀌어요. 지금 상태는 '불러오기 전 자동 백업'으로 남겨 둘게요.";
        if (MessageBox.Show(this, rename,
            $"'{s.Name}' 불러올까요?", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            return;
        // On failure this returns before touching the selection or rebuilding.
        try { sets.Load(s, engine.Library, engine.Pads); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "불러오지 못했어요"); return; }
        // After a load the selected list points at the first playlist in the library, or null if
        // there is none.
        ui.SelectedList = engine.Library.Playlists.FirstOrDefault()?.Id;
        Show(current);
    }

    //  출력  — 메인 / 방송 / 미리듣기 장치와 원음 출력, 방송 분리 (장치별 출력 단자가 다른 곳에 나가게)
    private void Output(StackPanel p)
    {
        var o = engine.Output;
        var devs = o.Devices.Select(d => (d.Id, d.Name)).ToList();

        p.Children.Add(Ui.Header("출력"));
        // The main picker prepends a null id meaning "follow the Windows default output". The
        // preview picker has no such entry, so it only offers real devices.
        var main = Ui.Picker(new List<(string Id, string Name)> { (null!, "윈도우 기본 출력 따라가기") }.Concat(devs).ToList(),
            o.MainId, id => o.MainId = id, 240);
        var preview = Ui.Picker(devs, o.PreviewId, id => o.PreviewId = id, 240);
        p.Children.Add(Ui.Card(
            Ui.Row("메인 출력 (음악 · 방송 · 효과음)", "외장 USB 오디오(DAC)를 고르세요. 빠지면 바로 멈추고 알려요", main),
            Ui.Row("미리듣기 장치", o.PreviewConflict ? "⚠️ 메인과 같은 장치라 미리듣기를 막아요" : "헤드폰 등 메인과 다른 장치로만 나가요", preview),
            Ui.Row("원음 출력 · 다른 앱 소리 막기",
                o.ExclusiveFailed ? "⚠️ 다른 앱이 이미 독점 중이라 못 켰어요"
                : "재생하는 동안만 메인 출력을 CuePlayer만 쓰고 곡 샘플레이트 그대로 내보내요 (카톡 알림 등 차단). 다 멈추고 3초 뒤엔 다른 앱 소리도 나요",
                Ui.Switch(o.Exclusive, on => o.Exclusive = on), true, false)));

        //  출력 시험음 — 메인 · (방송) · 미리듣기 단추
        p.Children.Add(Ui.Header("연결 확인"));
        // testMessage persists across rebuilds; null means show the default hint.
        var message = testMessage ?? "왼쪽 → 오른쪽 순서로 짧은 소리가 나요. 리허설 때 연결 확인용";
        var buttons = new List<UIElement> { Ui.Button("메인", () => RunTest(OutputTest.Target.Main), style: "Outline") };
        // The broadcast test button appears only while broadcast is split to its own output.
        if (o.IsBroadcastSplit)
            buttons.Add(Ui.Button("방송 출력", () => RunTest(OutputTest.Target.Broadcast), style: "Outline"));
        buttons.Add(Ui.Button("미리듣기", () => RunTest(OutputTest.Target.Preview), style: "Outline"));
        p.Children.Add(Ui.Card(Ui.Row("출력 시험음", message, Ui.Horizontal(6, buttons.ToArray()), true, false)));

        //  방송 — 장치 / 출력 단자 / 같이 보내기  (안 쓰려면 '끔'으로 두세요)
        p.Children.Add(Ui.Header("방송 따로 내보내기"));
        var plan = new List<UIElement>();
        // A null id here means broadcast is off and goes to the main output only.
        var bc = Ui.Picker(new List<(string Id, string Name)> { (null!, "끔 (메인으로만)") }.Concat(devs).ToList(),
            o.BroadcastId, id =>
            {
                // The pair corrections below run only when the chosen id resolves to a non-null
                // BroadcastDevice.
                o.BroadcastId = id;
                //  고른 장치의 출력 단자 수가 줄었으면 첫 단자로, 메인과 같은 장치면 메인 다음 단자로 빗겨 줘요
                if (o.BroadcastDevice is { } bd)
                {
                    var n = o.ChannelCount(bd);
                    // BroadcastChannel counts stereo pairs, so pair c needs outputs 2c and 2c+1 < n;
                    // e.g. pair 1 on a 2-output device falls back to 0.
                    if (o.BroadcastChannel * 2 + 1 >= n) o.BroadcastChannel = 0;
                    // Sharing the main device's first pair would duplicate the main output, so on
                    // a device with 4 or more outputs the broadcast moves to the next pair (Out 3 · 4).
                    if (bd.Id == o.MainDeviceId && o.BroadcastChannel == 0 && n >= 4) o.BroadcastChannel = 1;
                }
                // Rebuilding shows or hides the terminal and "also to main" rows, which depend on
                // the split state.
                Show(current);
            }, 240);
        plan.Add(Ui.Row("방송 보낼 장치", o.BroadcastNote, bc, !o.IsBroadcastSplit, false));
        if (o.IsBroadcastSplit)
        {
            // The terminal picker appears only for devices with 4 or more outputs. A 2-output
            // device has just pair 0, so there is nothing to choose.
            if (o.BroadcastDevice is { } bDev && o.ChannelCount(bDev) >= 4)
            {
                int n = o.ChannelCount(bDev);
                // One choice per stereo pair: a 6-output device gives pairs 0, 1 and 2.
                var ch = Ui.Picker(Enumerable.Range(0, n / 2).Select(i => (i, o.BroadcastChannelLabel(i))).ToList(),
                    o.BroadcastChannel, c => { o.BroadcastChannel = c; Show(current); }, 160);
                // The exclusive-mode warning takes precedence over the normal channel note.
                var chNote = o.BroadcastBlockedByExclusive ? "⚠️ 원음 출력(독점)이 켜져 있으면 같은 장치로는 못 보내요" : o.BroadcastChannelNote;
                plan.Add(Ui.Row("출력 단자", chNote, ch));
            }
            // Index 0 ("not sent") means BroadcastOnly is true and index 1 means false, so the
            // initial index is the inverse of the flag.
            var also = new SlideToggle(new[] { "안 보냄", "같이 보냄" }, o.BroadcastOnly ? 0 : 1, 180);
            also.Changed += i => { o.BroadcastOnly = i == 0; Show(current); };
            plan.Add(Ui.Row("메인(행사장)에도",
                o.BroadcastOnly ? "방송은 이 장치로만 나가고, 행사장 음악은 줄이지 않아요"
                : "행사장에도 같이 나가요 (행사장 음악은 방송 설정대로 줄여요)", also, true, false));
        }
        p.Children.Add(Ui.Card(plan.ToArray()));
        var note = Ui.Text("소리 크기는 믹서에서 잡아요. 앱 볼륨은 없고, 윈도우 출력 볼륨은 100%로 두세요.", 12, "SecondaryBrush", false, true);
        note.Margin = new Thickness(6, 10, 6, 0);
        p.Children.Add(note);
    }

    //  출력 시험음 — 낼 수 없으면 그 이유를 적어요
    private void RunTest(OutputTest.Target target)
    {
        // Play returns a problem text or null on success.
        var problem = outputTest.Play(target, engine);
        var next = problem is null ? null : $"⚠️ {problem}";
        // The page is rebuilt only when the message actually changes. Two successful tests in a
        // row both yield null and skip the rebuild, while a success after a failure clears the
        // warning.
        if (next == testMessage) return;
        testMessage = next;
        Show(current);
    }

    //  효과음 — 보이기 · 패드 모양 · 크기 · 음악, 그리고 누르기 · 멈추기
    private void Pads(StackPanel p)
    {
        var pads = engine.Pads;
        p.Children.Add(Ui.Header("효과음"));
        // Each SlideToggle index is cast straight to and from the enum, so the enum values must
        // run 0, 1, 2… in the same order as Enum.GetValues lists them.
        var boost = new SlideToggle(Enum.GetValues<PadBoost>().Select(b => PadBoostInfo.Label(b)),
            (int)pads.Boost, 200);
        boost.Changed += i => pads.Boost = (PadBoost)i;
        var music = new SlideToggle(Enum.GetValues<PadMusic>().Select(m => ModeNames.Label(m)),
            (int)pads.MusicMode, 200);
        music.Changed += i => pads.MusicMode = (PadMusic)i;
        var visibleSwitch = Ui.Switch(pads.Visible, on => pads.Visible = on);
        var place = PadPlaceToggle();
        // These handlers keep the switch and the placement toggle in step when Visible or
        // PadWindow change elsewhere. placeSync only writes when the value differs from what is
        // already selected.
        PropertyChangedEventHandler padsSync = (_, e) =>
        {
            if (e.PropertyName == nameof(engine.Pads.Visible)) visibleSwitch.IsChecked = pads.Visible;
        };
        PropertyChangedEventHandler placeSync = (_, e) =>
        {
            if (e.PropertyName == nameof(UiState.PadWindow) && place.Selected != (App.Ui.PadWindow ? 1 : 0))
                place.Selected = App.Ui.PadWindow ? 1 : 0;
        };
        pads.PropertyChanged += padsSync;
        App.Ui.PropertyChanged += placeSync;
        // Both subscriptions are removed when this page's switch unloads, which happens when a
        // rebuild replaces the page.
        visibleSwitch.Unloaded += (_, _) => { pads.PropertyChanged -= padsSync; App.Ui.PropertyChanged -= placeSync; };

        p.Children.Add(Ui.Card(
            Ui.Row("효과음 패드 보이기", "끄면 아래 한 줄과 효과음 창을 숨기고, 숫자 키로도 효과음이 안 나와요", visibleSwitch),
            Ui.Row("패드 모양", "아래 한 줄: 목록 아래 가로로 · 따로 창: 숫자 키패드 모양 창 (7 8 9 / 4 5 6 / 1 2 3). 닫았다가 다시 열기: 곡 목록 빈 곳 우클릭 · 톱니 우클릭 → 효과음 창", place),
            Ui.Row("효과음 크기", "효과음은 대개 음악보다 작게 만들어져서 키워서 내보내요. 넘치는 부분은 깨지지 않게 부드럽게 눌러요", boost),
            Ui.Row("효과음 나올 때 음악", null, music, true)));

        //  누르기 · 멈추기 — 나오는 칸을 다시 누를 때 / 멈출 때 / 다른 칸을 누를 때
        var repress = new SlideToggle(Enum.GetValues<PadRepress>().Select(r => PadModeInfo.Label(r)),
            (int)pads.Repress, 200);
        repress.Changed += i => pads.Repress = (PadRepress)i;
        // A value of 0 is labelled as an instant stop; other values use invariant formatting with
        // at most one decimal, e.g. 1.5 gives "1.5초" and 2 gives "2초".
        var stopFade = Ui.Picker(EffectPads.StopFadeOptions
                .Select(v => (v, v == 0 ? "바로 꺼짐" : v.ToString("0.#", CultureInfo.InvariantCulture) + "초 페이드아웃")).ToList(),
            pads.StopFade, v => pads.StopFade = v, 170);
        var switchMode = new SlideToggle(Enum.GetValues<PadSwitch>().Select(m => PadModeInfo.Label(m)),
            (int)pads.SwitchMode, 200);
        switchMode.Changed += i => pads.SwitchMode = (PadSwitch)i;
        p.Children.Add(Ui.Header("누르기 · 멈추기"));
        p.Children.Add(Ui.Card(
            Ui.Row("나오는 칸을 다시 누르면", "멈춤: 아래 '멈출 때'대로 꺼져요 · 처음부터: 그 소리를 처음부터 다시. 반복 칸은 늘 멈춤이고, 줄어드는 중에 한 번 더 누르면 바로 꺼져요", repress),
            Ui.Row("멈출 때", "다시 누르기 · 0 키(전부 멈춤) · 휴대폰 리모컨으로 끌 때. Esc 즉시 정지는 늘 바로 꺼져요", stopFade),
            Ui.Row("다른 칸을 누르면", "효과음은 한 번에 하나씩 나와요. 나오던 소리를 0.3초 동안 줄이거나 바로 끊고 새 소리로 넘어가요", switchMode, true)));
        var note = Ui.Text("뱅크는 효과음 창 윗줄 표시창의 ⋯ 단추(또는 우클릭)로 추가 · 이름 바꾸기 · 지우기, / · * 키로 앞 · 다음 뱅크. 칸 소리 · 이름은 칸을 우클릭해서, 자르기 · 페이드 · 음량 · 반복은 칸 편집에서 정해요.",
            12, "SecondaryBrush", false, true);
        note.Margin = new Thickness(6, 10, 6, 0);
        p.Children.Add(note);
    }
}
