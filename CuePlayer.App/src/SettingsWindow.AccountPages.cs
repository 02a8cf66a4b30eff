/*
 * Builds the account side of the settings window: the announcer voice page, the account page that
 * ends with the pack catalog, and a single pack's track list. The track list takes over the
 * account page whenever the openPack field holds a pack. Each method appends controls to the
 * StackPanel it is given and wires them straight to engine state (Announcer, Account, Previewer),
 * so changing a control writes the value back at once. Choices that change the layout (sort,
 * scene, opening or leaving a pack) call Show(current) to rebuild the page. The fields packQuery,
 * packScene, onlyOwned, packLimit and openPack carry the page's state across those rebuilds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CuePlayer.App.Controls;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.App;

/// <summary>
/// 설정 창. 큐톤 음원(사이트와 같은 카탈로그)은 계정·음원 섹션에서 검색·구매·받기한다.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    void Announce(StackPanel p)
    {
        var a = engine.Announcer;
        // linked picks the voice row's hint text and is passed, negated, as the row's last flag.
        var linked = engine.Account.IsLinked;

        p.Children.Add(Ui.Header("목소리"));
        var voice = Ui.Picker(Announcer.Voices.Select(v => (v.Id, v.Name)).ToList(),
                              a.VoiceID, id => a.VoiceID = id, 220, true);
        // 미리듣기는 샘플 문구라 충전 글자를 쓰지 않는다.
        var preview = new Button { Style = Ui.Style("Outline"), Width = 34, Height = 30, Content = Ui.Glyph("\uE768", 12), ToolTip = "미리듣기" };
        // The preview button is enabled only when a preview device exists and there is no preview
        // conflict.
        preview.IsEnabled = engine.Output.PreviewDevice != null && !engine.Output.PreviewConflict;
        preview.Click += async (_, _) =>
        {
            // The button is off while the toggle is awaited, so repeated clicks do not stack. If
            // VoiceID matches no voice, nothing plays, and the device test below is run again
            // before the button comes back on.
            preview.IsEnabled = false;
            if (Announcer.Voices.FirstOrDefault(v => v.Id == a.VoiceID) is { } sample)
                await engine.Previewer.ToggleUrl(sample.Preview, sample.Name);
            preview.IsEnabled = engine.Output.PreviewDevice != null && !engine.Output.PreviewConflict;
        };
        // The toggle receives the TtsStyle labels in enum order and the current style as an index,
        // and Changed casts the index straight back. This relies on enum values matching their
        // positions (0, 1, 2, …).
        var style = new SlideToggle(System.Enum.GetValues<TtsStyle>().Select(TtsStyleNames.Label), (int)a.Style, 160);
        style.Changed += i => a.Style = (TtsStyle)i;
        var rate = new SpeedControl(a.Tempo);
        rate.Changed += t => a.Tempo = t;
        p.Children.Add(Ui.Card(
            Ui.Row("목소리", linked ? "미리듣기는 샘플이라 충전 글자가 들지 않아요 (미리듣기 장치로)"
                              : "방송은 큐톤 회원 전용이에요. 큐톤 계정에 로그인하면 고른 목소리로 방송해요",
                   Ui.Horizontal(8, voice, preview), false, !linked),
            Ui.Row("말투", "안내는 차분하고 또렷하게, MC는 밝고 힘있게 나가요", style),
            Ui.Row("말 빠르기", null, rate, true)));

        p.Children.Add(Ui.Header("방송할 때"));
        // Same index-to-enum mapping as the speaking style, here for MusicDuck.
        var music = new SlideToggle(System.Enum.GetValues<MusicDuck>().Select(ModeNames.Label), (int)a.MusicMode, 230);
        music.Changed += i => a.MusicMode = (MusicDuck)i;
        // Picking a chime set stores it and immediately plays it through PreviewChime. The picker
        // starts enabled only when chimes are switched on.
        var chimes = Ui.Picker(ChimeSet.All.Select(c => (c.Id, c.Name)).ToList(),
                               a.ChimeSetID, s => { a.ChimeSetID = s; a.PreviewChime(a.CurrentChimeSet); }, 220, a.Chime);
        p.Children.Add(Ui.Card(
            Ui.Row("음악", null, music),
            Ui.Row("알림음 (시작음 · 종료음)", null, Ui.Switch(a.Chime, v => { a.Chime = v; chimes.IsEnabled = v; })),
            Ui.Row("알림음 세트", "고르면 시작음을 미리듣기 장치로 들려줘요", chimes, true)));
    }

    void Account(StackPanel p)
    {
        var account = engine.Account;

        // While a pack is open, only its detail is shown and the rest of the page is skipped.
        // openPack is set by clicking a catalog row and cleared by the detail page's back button.
        if (openPack is { } pack) { PackDetail(p, pack); return; }

        var head = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 4) };
        // Avatar gets the display name, or a fallback, when linked, and null when not linked.
        var avatar = Avatar(account.IsLinked ? account.DisplayName ?? "큐" : null, 64);
        avatar.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        head.Children.Add(avatar);
        var name = Ui.Text(account.IsLinked ? account.DisplayName ?? "큐톤 계정" : "큐톤 계정", 18, "TextBrush", bold: true);
        name.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 8, 0, 2);
        head.Children.Add(name);
        var sub = Ui.Text(account.IsLinked ? account.Email ?? "" : "연결하면 방송 음성과 구매한 음원을 여기서 써요",
                          13, "SecondaryBrush");
        sub.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        head.Children.Add(sub);
        // The stale notice needs all three: linked, offline and a known sync time. A sync from
        // today shows only hour and minute (e.g. 09:05 becomes "오늘 09:05"); an older sync adds
        // month and day.
        if (account.IsLinked && account.Offline && account.SyncedAt is { } at)
        {
            var stale = Ui.Text($"인터넷 없음 · {(at.Date == System.DateTime.Today ? $"오늘 {at:HH:mm}" : $"{at:M월 d일 HH:mm}")} 정보로 보여 주는 중",
                                12, "OrangeBrush");
            stale.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            stale.Margin = new Thickness(0, 4, 0, 0);
            head.Children.Add(stale);
        }
        p.Children.Add(head);

        if (account.IsLinked)
        {
            p.Children.Add(Ui.Header("프로필"));
            var nick = Ui.Field(account.Nickname ?? "", account.GoogleName ?? "닉네임", 230);
            nick.MaxLength = 20;
            var org = Ui.Field(account.Organization ?? "", "예: 하늘기획", 230);
            org.MaxLength = 40;
            // The button is created with an empty action and disabled. The real async handler is
            // attached below, and edits switch the button on.
            var save = Ui.Button("저장", () => { }, false, "Outline");
            var saved = Ui.Text("저장됨", 12, "GreenBrush");
            saved.Visibility = Visibility.Collapsed;
            // Every keystroke in either field asks DirtyProfile about both current values, so the
            // button is on only while they differ from what is stored.
            nick.TextChanged += (_, _) => save.IsEnabled = account.DirtyProfile(nick.Text, org.Text);
            org.TextChanged += (_, _) => save.IsEnabled = account.DirtyProfile(nick.Text, org.Text);
            save.Click += async (_, _) =>
            {
                // After a save the button stays off until a later edit makes DirtyProfile true
                // again. The saved label appears only when SaveProfile reports success.
                save.IsEnabled = false;
                save.Content = "저장 중…";
                var ok = await account.SaveProfile(nick.Text, org.Text);
                save.Content = "저장";
                saved.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            };
            p.Children.Add(Ui.Card(
                Ui.Row("닉네임", "앱과 큐톤 마이페이지에 보여요", nick),
                Ui.Row("소속", null, org),
                Ui.Row("메일", "구글 계정이라 여기서는 못 바꿔요", Ui.Horizontal(10, saved, Ui.Text(account.Email ?? "", 13.5, "SecondaryBrush"), save), true)));

            // The balance uses thousands separators (12345 shows as "12,345자"). A null balance
            // shows a dash.
            var balance = Ui.Horizontal(12,
                Ui.Text(account.Balance is { } b ? $"{b:N0}자" : "—", 20, "TextBrush", bold: true),
                Ui.Button("충전", account.OpenCharge, true, "Outline"));
            p.Children.Add(new Border { Height = 14 });
            p.Children.Add(Ui.Card(
                Ui.Row("방송 음성 남은 글자", account.Offline && account.SyncedAt is { } s
                    ? $"{s:M월 d일 HH:mm} 기준이에요. 인터넷이 없으면 새 방송은 못 만들어요 (즐겨찾기 · 최근 방송처럼 미리 만든 것은 돼요)"
                    : "공백은 세지 않아요. 잔액이 없으면 방송이 안 나가요 — 행사 전에 넉넉히 충전해 두세요",
                    balance, false, account.Offline),
                Ui.Row("연결 끊기", "이 PC에서만 끊겨요", Ui.Button("연결 끊기", () => account.Unlink(), true, "Outline"), true)));
        }
        else
        {
            p.Children.Add(new Border { Height = 10 });
            p.Children.Add(Ui.Card(
                Ui.Row("큐톤 계정 연결", "연결하면 즉시·예약 방송이 고른 목소리로 나가요. 처음 연결하면 500자 체험",
                       Ui.Button("연결하기", () => account.Link(), true, "Outline"), true)));
        }

        // Any account error is shown under the cards, whether or not the account is linked.
        if (account.Error is { } problem)
        {
            var msg = Ui.Text(problem, 12.5, "OrangeBrush", wrap: true);
            msg.Margin = new Thickness(6, 8, 0, 0);
            p.Children.Add(msg);
        }

        // The catalog section follows in both the linked and unlinked cases.
        Packs(p);
    }

    void Packs(StackPanel p)
    {
        var account = engine.Account;
        p.Children.Add(Ui.Header("큐톤 음원"));
        var packs = new StackPanel();
        var search = Ui.Field(packQuery, "팩 검색 (예: 통기타, 시상, 웨딩)");
        // The owned-only filter can be changed only while an account is linked. Its state lives in
        // onlyOwned, so it survives rebuilds.
        var own = new CheckBox { Content = Ui.Text("구매한 팩만", 13, "TextBrush"), IsChecked = onlyOwned, IsEnabled = account.IsLinked, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 4, 0), Foreground = Palette.Brush("TextBrush") };
        // The async void wrapper lets the text and checkbox handlers start a load without awaiting
        // it; an exception from LoadCatalog is not caught here. The rows are redrawn when the load is done.
        async void Refresh() { await account.LoadCatalog(packQuery, onlyOwned); PackList(); }
        // Handed to FieldHold.Settle under the "pack-search" key together with the current text.
        // The token is ignored.
        Task One(CancellationToken _)
        {
            packQuery = search.Text;
            // A non-blank query clears the scene filter; a blank one leaves packScene as it was.
            packScene = packQuery.Trim() == "" ? packScene : null;
            Refresh();
            return Task.CompletedTask;
        }
        search.TextChanged += (_, _) => FieldHold.Settle("pack-search", search.Text, One);
        // Ticking the box stores the choice and reloads the catalog with the current query.
        own.Click += (_, _) => { onlyOwned = own.IsChecked == true; Refresh(); };
        // Changing the sort rebuilds the whole page, which runs this method again and redraws the
        // list in the new order.
        var sort = Ui.Picker(PackSorting.All, ui.PackSort, s => { ui.PackSort = s; Show(current); }, 76, true);
        sort.ToolTip = "추천 = 큐톤이 고른 순서 · 인기 = 최근 60일 많이 산 팩 · 최신 = 새로 나온 팩";
        search.Margin = new Thickness(0, 14, 0, 8);

        var controls = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(own, Dock.Right);
        controls.Children.Add(own);
        var choices = new StackPanel { Orientation = Orientation.Horizontal };
        // 사이트의 장면 줄과 같은 이름표 — 없는 장면은 끈다.
        var scenes = PackSorting.Scenes(account.Catalog);
        // A remembered scene that the current catalog no longer has is dropped, so the filter
        // cannot hide every pack.
        if (packScene is not null && !scenes.Contains(packScene)) packScene = null;
        if (scenes.Count > 0)
        {
            // The null entry stands for no scene filter and is always listed first.
            var everywhere = new List<(string?, string)> { (null, "모든 장면") };
            everywhere.AddRange(scenes.Select(n => ((string?)n, n)));
            // Choosing a scene also resets the sort to Recommended before rebuilding.
            var scene = Ui.Picker(everywhere, packScene,
                                  s => { packScene = s; ui.PackSort = PackSort.Recommended; Show(current); },
                                  110, true);
            scene.ToolTip = "행사 장면으로 고르기 (사이트와 같은 장면)";
            scene.Margin = new Thickness(0, 0, 10, 0);
            choices.Children.Add(scene);
        }
        choices.Children.Add(sort);
        controls.Children.Add(choices);
        // The first draw uses whatever catalog is already loaded; nothing is fetched here.
        PackList();

        // The catalog in the chosen scene and order, packLimit rows at a time.
        void PackList()
        {
            // Clears and rebuilds the rows. Packs are filtered by scene, then sorted, then cut to
            // packLimit.
            packs.Children.Clear();
            var shown = PackSorting.Sorted(account.Catalog.Where(k => packScene is null || k.Scene == packScene), ui.PackSort);
            foreach (var pack in shown.Take(packLimit)) packs.Children.Add(PackRow(pack));
            // An empty result shows the account error when there is one, otherwise a not-found
            // line.
            if (shown.Count == 0)
                packs.Children.Add(Ui.Text(account.Error ?? "찾는 팩이 없어요", 12.5, "SecondaryBrush", wrap: true));
            // Each click raises packLimit by 30 and redraws. With 75 packs and a limit of 30, the
            // button reads "30 / 75", then "60 / 75", then disappears once all 75 fit. packLimit
            // is a field, so the grown limit stays after a rebuild.
            if (shown.Count > packLimit)
                packs.Children.Add(Ui.Button($"더 보기  ({packLimit} / {shown.Count})", () => { packLimit += 30; PackList(); }, true, "Outline"));
        }

        p.Children.Add(Ui.Card(search, controls, packs,
            new Border { Height = 8 }));

        var note = Ui.Text("CuePlayer 는 무료예요. 방송 음성만 필요한 만큼 충전해서 써요. " +
                           "받은 곡은 음악\\DrariRia 폴더에 저장돼요.",
                           12, "SecondaryBrush", wrap: true);
        note.Margin = new Thickness(6, 10, 6, 0);
        p.Children.Add(note);
    }

    FrameworkElement PackRow(Pack pack)
    {
        var account = engine.Account;
        // 한 줄 전체가 찍으면 곡 목록을 연다 — 파일 받기는 따로 있다.
        var frame = new DockPanel { Margin = new Thickness(0, 4, 0, 4), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "눌러서 곡 목록·미리듣기" };
        // A click anywhere on the row opens the pack's detail: openPack is set, the page rebuilt
        // and scrolled to the top.
        frame.MouseLeftButtonUp += (_, _) => { openPack = pack; Show(current); content.ScrollToTop(); };
        var art = new Border { Width = 40, Height = 40, CornerRadius = new System.Windows.CornerRadius(6), Background = Palette.Brush("ChipBrush"), Margin = new Thickness(0, 0, 10, 0) };
        LoadCover(pack.Cover, art);
        DockPanel.SetDock(art, Dock.Left);
        frame.Children.Add(art);

        var side = new StackPanel { Orientation = Orientation.Horizontal };
        side.VerticalAlignment = VerticalAlignment.Center;
        side.Children.Add(PackAction(pack));
        var more = Ui.Glyph("\uE76C", 11, "SecondaryBrush");
        more.Margin = new Thickness(10, 0, 0, 0);
        side.Children.Add(more);
        DockPanel.SetDock(side, Dock.Right);
        frame.Children.Add(side);
        var meta = new StackPanel();
        meta.VerticalAlignment = VerticalAlignment.Center;
        // The title is bold when the linked account owns this pack.
        meta.Children.Add(Ui.Text(pack.Title, 13.5, "TextBrush", bold: account.IsOwned(pack.Slug)));
        // Track count and won price with separators, e.g. 12 tracks at 9900 become "12곡 · ₩9,900".
        meta.Children.Add(Ui.Text($"{pack.TrackCount}곡 · ₩{pack.Price:N0}",
                                  12, "SecondaryBrush"));
        frame.Children.Add(meta);
        return frame;
    }

    /// <summary>
    /// 한 팩의 받기·구매 단추 — 받는 중이면 진행 막대와 취소 단추를 보여 준다.
    /// </summary>
    FrameworkElement PackAction(Pack pack)
    {
        var account = engine.Account;
        // Ownership is found by matching the slug in the owned list; the matched entry is what
        // Download receives.
        var bought = account.Owned.FirstOrDefault(o => o.Slug == pack.Slug);
        if (bought is not null)
        {
            // A progress bar appears only when the running download's slug is this pack's, scaled
            // to its total with done as the value.
            if (account.Downloading is { } work && work.slug == pack.Slug)
            {
                var stack = new StackPanel { Orientation = Orientation.Horizontal };
                stack.Children.Add(new ProgressBar { Width = 90, Height = 6, Maximum = work.total, Value = work.done, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                stack.Children.Add(Ui.Button("취소", account.CancelDownload, true, "Outline"));
                return stack;
            }
            // Download is enabled only while nothing else is downloading, so this UI starts one
            // pack at a time.
            return Ui.Button("받기", () => account.Download(bought, files =>
            {
                // No playlist is made when the download delivered no files.
                if (files.Count == 0) return;
                // The new playlist is named after the pack's title.
                var to = engine.Library.CreatePlaylist(bought.Title, files);
                // 받은 곡으로 재생목록을 만들고 그 목록을 고른다.
                ui.Search = ""; ui.SelectedList = to;
            }), account.Downloading is null, "Outline");
        }
        // Packs not owned get a buy button that opens the pack's BuyUrl in the browser.
        return Ui.Button("구매", () => DrariRiaAccount.OpenBrowser(new Uri(pack.BuyUrl)), true, "Outline");
    }

    /// <summary>한 팩의 곡 목록 — 계정 섹션 안에서 보여 준다.</summary>
    void PackDetail(StackPanel p, Pack pack)
    {
        var account = engine.Account;
        var pv = engine.Previewer;

        var back = new Button { Style = Ui.Style("Plain"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 4), Padding = new Thickness(4, 4, 8, 4), Content = Ui.Horizontal(6, Ui.Glyph("\uE72B", 12, "AccentBrush"), Ui.Text("큐톤 음원", 13.5, "AccentBrush")) };
        p.Children.Add(back);

        var head = new DockPanel { Margin = new Thickness(0, 6, 0, 4) };
        var art = new Border { Width = 72, Height = 72, CornerRadius = new System.Windows.CornerRadius(10), Background = Palette.Brush("ChipBrush"), Margin = new Thickness(0, 0, 14, 0) };
        LoadCover(pack.Cover, art);
        DockPanel.SetDock(art, Dock.Left);
        head.Children.Add(art);
        // The header reuses the same buy, download or progress control as the catalog rows.
        var action = PackAction(pack);
        action.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(action, Dock.Right);
        head.Children.Add(action);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.Text(pack.Title, 18, "TextBrush", bold: true));
        // " · 산 팩" is appended only when the pack is owned.
        var count = Ui.Text($"{pack.TrackCount}곡 · ₩{pack.Price:N0}{(account.IsOwned(pack.Slug) ? " · 산 팩" : "")}", 12.5, "SecondaryBrush");
        count.Margin = new Thickness(0, 3, 0, 0);
        info.Children.Add(count);
        head.Children.Add(info);
        p.Children.Add(head);

        p.Children.Add(Ui.Header("곡 목록 · 누르면 30초 미리듣기 (미리듣기 장치로)"));
        var list = new StackPanel();
        p.Children.Add(Ui.Card(list));

        // Starts empty; watch fills it with the previewer's error text.
        var err = Ui.Text("", 12, "OrangeBrush", wrap: true);
        err.Margin = new Thickness(6, 8, 6, 0);
        p.Children.Add(err);

        // Reassigned by Fill. Because watch reads the variable, it always sees the latest rows.
        var rows = new List<(string slug, TextBlock toggle, TextBlock note)>();
        // The previewer names a sample it plays as "url:" and its address; the row whose address
        // that is counts as the live one.
        string? Live() => pv.Kind is string k && k.StartsWith("url:") ? k[4..] : null;
        PropertyChangedEventHandler watch = (_, e) =>
        {
            // The handler re-derives every row's glyph, colour and note on each property change;
            // the error shows only while the previewer is on this pack.
            var toggles = rows.Any(r => r.slug == Live());
            foreach (var (slug, toggle, note) in rows)
            {
                var showing = slug == Live();
                // The live row shows stop while playing and the warning glyph when stopped with an
                // error. Every other row shows play.
                toggle.Text = showing && pv.IsPlaying ? Glyphs.Stop
                            : showing && toggles && pv.Error is not null ? Glyphs.Warning
                            : Glyphs.Play;
                toggle.Foreground = Palette.Brush(showing && toggles && pv.Error is not null ? "OrangeBrush" : "AccentBrush");
                // While playing, the live row's note shows position and duration formatted by
                // TextUtil.Clock; all other notes are blank.
                note.Text = showing && pv.IsPlaying ? $"{TextUtil.Clock(pv.Position)} / {TextUtil.Clock(pv.Duration)}" : "";
            }
            // The error line mirrors pv.Error whichever sample is live, and clears when Error is
            // null.
            err.Text = pv.Error ?? "";
        };
        pv.PropertyChanged += watch;
        // The unsubscribe is recorded in detach so the handler can be removed from the previewer
        // when the page is torn down.
        detach.Add(() => pv.PropertyChanged -= watch);
        back.Click += (_, _) => { openPack = null; Show(current); content.ScrollToTop(); };

        // Cached tracks fill the list at once. Otherwise a loading line shows, and the fetch's
        // continuation runs on the thread pool and marshals Fill back to the UI thread through
        // Dispatcher.
        if (account.CachedPackTracks(pack.Slug) is { } cached) Fill(cached);
        else
        {
            var loading = Ui.Text("불러오는 중…", 13, "SecondaryBrush");
            loading.Margin = new Thickness(0, 14, 0, 14);
            list.Children.Add(loading);
            _ = account.PackTracks(pack.Slug).ContinueWith(t => Dispatcher.InvokeAsync(() => Fill(t.Result)), TaskScheduler.Default);
        }
        // Runs watch once with a null property name, so the glyphs and error line match the
        // previewer before any change arrives.
        Refresh();

        void Refresh() => watch(pv, new PropertyChangedEventArgs(null));

        void Fill(List<PackTrack>? tracks)
        {
            // Rows from an earlier fill are dropped so they no longer take part in matching the
            // live sample.
            rows = [];
            list.Children.Clear();
            // A null list means the fetch failed and gets its own message, separate from an empty
            // pack.
            if (tracks is null)
            {
                var failed = Ui.Text("불러오지 못했어요", 13, "SecondaryBrush");
                failed.Margin = new Thickness(0, 14, 0, 14);
                list.Children.Add(failed);
                return;
            }
            if (tracks.Count == 0)
            {
                var empty = Ui.Text("들어 있는 곡이 없어요", 13, "SecondaryBrush");
                empty.Margin = new Thickness(0, 14, 0, 14);
                list.Children.Add(empty);
                return;
            }
            for (var i = 0; i < tracks.Count; i++)
            {
                // The second argument is true for every track except the last.
                var item = new TrackItem(tracks[i], i + 1 < tracks.Count);
                // Activation toggles that track's preview under the pack title; the returned task
                // is not awaited.
                item.Activated += url => _ = pv.ToggleUrl(url, pack.Title);
                item.Stopped += () => pv.Stop();
                list.Children.Add(item);
                // A row's key is its preview address, which is what the previewer reports while it
                // plays that row.
                rows.Add((tracks[i].PreviewUrl ?? "", item.Toggle, item.Note));
            }
            // Run after the rows exist, so a sample from this pack that is already playing shows
            // its stop glyph at once.
            Refresh();
        }
    }
}
