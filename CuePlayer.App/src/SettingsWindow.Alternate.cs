/*
 * Builds several pages of the settings window. Each method assembles controls from the Ui helpers,
 * wires their handlers to write straight into engine or account objects, and hands the result to
 * Show with a title. Fields such as current, sheetList, sheetDay, packQuery, packLimit, onlyOwned,
 * packScene, openPack and showToken hold page state across rebuilds, so many handlers update a
 * field and then call Show(current) to rebuild the page from it. Local Render or Refresh closures
 * redraw only a list inside a page. Subscriptions to longer-lived objects are removed on Closed or
 * through OnLeave.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CuePlayer.Core;
using CuePlayer.Core.Cloud;

namespace CuePlayer.App;

public sealed partial class SettingsWindow : Window
{
    // 지켜보는 값이 바뀌면, 같은 화면이 떠 있을 때만 다시 그린다. 창이 닫히면 구독을 푼다.
    void HandleKeyRow(INotifyPropertyChanged src, string[] props)
    {
        // The page shown at subscribe time is captured, so that later events can tell whether the
        // window has moved to another page.
        var topic = current;
        void reload(object? sender, PropertyChangedEventArgs e)
        {
            // The event is ignored while the window is active, after a page change, or for
            // properties outside props; a null PropertyName, which by INotifyPropertyChanged
            // convention means every property, is ignored too.
            if (IsActive || current != topic
                || e.PropertyName == null || !props.Contains(e.PropertyName)) return;
            // The redraw is queued on the UI thread, so the source may raise events from any
            // thread; the checks are repeated because the window may unload or change page before
            // the queued call runs.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLoaded && current == topic) Show(current);
            });
        }
        src.PropertyChanged += reload;
        // Without this, src would keep a reference to the handler and through it to this window
        // after closing.
        Closed += (_, _) => src.PropertyChanged -= reload;
    }

    void LoadSheet(string ids)
    {
        // A null selection is stored as an empty string.
        sheetList = ids ?? "";
        // Picking another list resets the day to today before the rebuild.
        sheetDay = PlayLog.Today;
        Show(current);
    }

    // 곡목록: 고른 목록의 큐시트와 날짜별 재생 기록을 새 창으로 연다.
    void ShowSheets(Panel col, string name, string key, List<Track> tracks, IEnumerable<string> listIds)
    {
        var ids = new HashSet<string>(listIds);
        // The menu follows the order of Library.PlaylistIds, not listIds, and skips null ids.
        var lists = engine.Library.PlaylistIds.Where(c => c != null && ids.Contains(c)).ToArray();
        col.Children.Add(Ui.Row("곡목록", "", Ui.SelectMenu(lists, sheetList, LoadSheet), false, true));
        col.Children.Add(Ui.Button("큐시트 보기 (새 창)", () => CueSheetPreview.Show(this, name, tracks, key), true, "Outline"));
        // Choosing a date only stores sheetDay without a rebuild; the button below reads it when
        // clicked.
        col.Children.Add(Ui.Row("날짜", "", Ui.SelectMenu(PlayLog.Dates.ToArray(), sheetDay, v => sheetDay = v), true, true));
        col.Children.Add(Ui.Button("차림표 보기 (새 창)", () => PlayLogPreview.Show(this, name, key, sheetDay), true, "Outline"));
    }

    void SaveSet(EventSets sets, string name)
    {
        var box = new TextBox { Text = name, FontSize = 16 };
        void Save()
        {
            // Enter reaches Save directly, even when the button is disabled, so a blank name must
            // be rejected here as well.
            var used = box.Text.Trim();
            if (used.Length == 0) return;
            // 불러오기 직전에 자동으로 남기는 백업과 같은 이름은 받지 않는다.
            if (used == "불러오기 전 자동 백업")
            {
                MessageBox.Show(this, $"'{used}'은 자동 백업 이름이에요. 다른 이름으로 저장해 주세요.", "행사 저장");
                return;
            }
            // An existing name needs confirmation; anything but OK leaves the stored set
            // untouched.
            if (sets.Exists(used) && MessageBox.Show(this, $"'{used}' 지금 상태로 덮어쓸까요?", "행사 저장", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // On failure the exception message is shown and the page is not rebuilt.
            try { sets.Save(used, engine.Library, engine.Pads); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "저장하지 못했어요"); return; }
            Show(current);
        }
        var save = Ui.Button("저장하기", Save);
        // The button's enabled state is only recomputed when the text changes.
        box.TextChanged += (_, _) => save.IsEnabled = box.Text.Trim().Length > 0;
        // Marking the key handled keeps Enter from being processed further after Save runs.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Save(); e.Handled = true; } };

        // 지금 적은 글자로 찾아 좁혀 주고, 보여 주는 수는 8개씩 늘린다.
        var list = new StackPanel();
        var find = Ui.TextBox("");
        // shown is shared by the search handler, Render and the more button through closure
        // capture.
        var shown = 8;
        // A new search starts again from the first 8 matches.
        find.TextChanged += (_, _) => { shown = 8; Render(); };

        void Render()
        {
            var q = find.Text.Trim();
            // An empty query lists every set; otherwise the match is a case-insensitive substring
            // under the current culture.
            var all = q.Length == 0
                ? sets.Items
                : sets.Items.Where(s => s.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
            var visible = all.Take(shown).ToList();

            // The row flag is true only for the last visible row when no more button follows it:
            // with 10 sets and shown 8, row 8 gets false; after one click shown is 16, so row 10
            // gets true.
            var rows = visible.Select((s, i) => Ui.Row(s.Name, s.SavedAt.ToString("M월 d일 HH:mm") + " · " + s.Summary,
                Ui.Horizontal(6, Ui.Button("불러오기", () => LoadSet(sets, s), true, "Outline"),
                              Ui.Button("내보내기…", () => ExportSet(s), true, "Outline"),
                              Ui.Button("지우기", () =>
                {
                    if (MessageBox.Show(this, $"'{s.Name}' 지울까요? 저장해 둔 것만 지워요. 지금 플레이리스트와 곡 파일은 그대로예요.", "행사 저장", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                    // Deletion happens only after OK, then the page is rebuilt.
                    sets.Delete(s); Show(current);
                }, true, "Outline")), i == visible.Count - 1 && all.Count <= shown, true)).ToList<UIElement>();

            if (all.Count == 0) rows.Add(Ui.Row($"'{q}' 이름의 행사가 없어요", "", null, true, false));
            if (all.Count > shown)
            {
                // The label counts the hidden matches: 20 matches with shown 8 gives 12; one click
                // raises shown to 16, leaving 4.
                var more = Ui.Button($"더 보기 ({all.Count - shown}개 더)", () => { shown += 8; Render(); }, true, "Outline");
                more.HorizontalAlignment = HorizontalAlignment.Center;
                more.Margin = new Thickness(0, 8, 0, 8);
                rows.Add(more);
            }
            // The whole list is rebuilt as a single card on each render.
            list.Children.Clear();
            list.Children.Add(Ui.Card(rows.ToArray()));
        }
        Render();

        Show("행사 저장", "행사마다 고치던 것을 줄이는 방법이에요", Ui.Column(20,
            Ui.Card(Ui.Row("저장할 이름", "같은 이름이 이미 있으면 지금 상태로 덮어써요", Ui.Horizontal(8, box, save), true, true)),
            find,
            list,
            Ui.Button("파일에서 불러오기…", () => ImportSet(sets), true, "Outline")));
    }

    void OpenTts()
    {
        var a = engine.Announcer;

        var listen = new Button { Content = "목소리 샘플" };
        listen.Click += async (_, _) =>
        {
            // The preview URL is looked up for the voice selected at click time; a voice without
            // one does nothing.
            var preview = Announcer.Voices.FirstOrDefault(v => v.Id == a.VoiceID)?.Preview;
            if (preview != null)
                await engine.Previewer.ToggleUrl(preview, "목소리 샘플 · " + Announcer.VoiceName(a.VoiceID));
        };

        // 종소리를 끄면 소리 고르기도 잠근다.
        var chimes = Ui.SelectMenu(Announcer.ChimePresets, a.ChimeSetID, id => { a.ChimeSetID = id; a.PreviewChime(a.CurrentChimeSet); });
        // The lock starts from the stored setting; the toggle below keeps it in step.
        chimes.IsEnabled = a.Chime;

        Show("안내 목소리", "곡·멘트를 어떻게 들려줄지 정해요", Ui.Column(20,
            Ui.Card(
                Ui.Row("목소리", Announcer.VoiceName(a.VoiceID),
                    Ui.Horizontal(8,
                        Ui.SelectMenu(Announcer.Voices.Select(v => (v.Id, Announcer.VoiceName(v.Id))).ToArray(), a.VoiceID, id => a.VoiceID = id),
                        listen), false, true),
                Ui.Row("말투", "", Ui.Segmented(Enum.GetNames<TtsStyle>(), (int)a.Style, i => a.Style = (TtsStyle)i), false, true),
                Ui.Row("빠르기", "", Ui.Slider(0.5, 2.0, a.Tempo, t => a.Tempo = t), false, true),
                Ui.Row("안내 중 배경곡", "", Ui.Segmented(Enum.GetNames<MusicDuck>(), (int)a.MusicMode, i => a.MusicMode = (MusicDuck)i), true, true)),
            Ui.Card(
                Ui.Row("종소리를 쓰시나요", "곡이 거의 다 됐을 때 종소리가 울려요",
                    Ui.Toggle(a.Chime, on => { a.Chime = on; chimes.IsEnabled = on; }), false, true),
                Ui.Row("어떤 소리로 알릴까요", a.CurrentChimeSet.Note, chimes, true, true))));
    }

    void OpenAccount()
    {
        var a = App.Account;

        // An unlinked account gets only the connect card; nothing below is built.
        if (!a.IsLinked)
        {
            Show("valritia 계정", "", Ui.Column(20,
                Ui.Card(Ui.Row("계정 연결", "이 PC를 valritia 계정에 연결해요",
                    Ui.Button("연결하기", () => App.ShowLink(this)), true, true))));
            return;
        }

        // Null profile fields appear as empty text, and Update coalesces the same way, so an
        // untouched null field counts as unchanged.
        var nick = new TextBox { Text = a.Nickname ?? "", FontSize = 14 };
        var org = new TextBox { Text = a.Organization ?? "", FontSize = 14 };
        var save = new Button { Content = "저장하기" };
        var saved = Ui.Text("저장했어요", 13, "SecondaryBrush");
        saved.Visibility = Visibility.Collapsed;

        // 바뀐 것이 있고 저장 중이거나 오프라인이 아닐 때만 저장할 수 있다.
        void Update() => save.IsEnabled = !a.SavingProfile && !a.Offline
            && (nick.Text != (a.Nickname ?? "") || org.Text != (a.Organization ?? ""));
        nick.TextChanged += (_, _) => Update();
        org.TextChanged += (_, _) => Update();
        save.Click += async (_, _) =>
        {
            // The button is disabled for the request; after it ends, success or not, it stays
            // disabled until the next text change calls Update.
            save.IsEnabled = false;
            if (await a.UpdateProfile(nick.Text, org.Text))
            {
                saved.Visibility = Visibility.Visible;
                // The saved notice stays visible for two seconds.
                await Task.Delay(2000);
                saved.Visibility = Visibility.Collapsed;
            }
        };
        // Both boxes start equal to the profile, so the button starts disabled.
        Update();

        Show("valritia 계정", "", Ui.Column(20,
            Ui.Card(
                Ui.Row("닉네임", "", nick, false, true),
                Ui.Row("소속", "", org, false, true),
                Ui.Row("", "", Ui.Horizontal(8, save, saved), true, true)),
            Ui.Card(Ui.Row("연결 끊기", "이 PC에서 계정 연결을 끊어요",
                Ui.Button("연결 끊기", () =>
                {
                    if (MessageBox.Show(this, "이 PC에서 valritia 계정 연결을 끊을까요?", "연결 끊기", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        a.Unlink();
                }, true, "Outline"), true, true))));
    }

    void OpenPacks()
    {
        var a = App.Account;
        var list = new StackPanel();
        // The query box starts from packQuery so the search survives page rebuilds.
        var q = new TextBox { Text = packQuery, FontSize = 14 };
        var own = new CheckBox { Content = "내 팩만", IsChecked = onlyOwned };

        // 정렬 기본값일 때는 가진 팩을 앞에 둔다. 30개씩 더 보여 준다.
        void Render()
        {
            list.Children.Clear();
            // Packs are sorted, then filtered by ownership, scene and title; OrderByDescending is
            // stable, so under the default sort owned packs move to the front keeping their order,
            // and under other sorts every key is false and the order stays.
            var found = PackSorting.Sorted(a.Catalog, ui.PackSort)
                .Where(c => (!onlyOwned || a.IsOwned(c.Slug))
                    && (packScene == null || c.Scene == packScene)
                    && (packQuery.Length == 0 || c.Title.Contains(packQuery, StringComparison.CurrentCultureIgnoreCase)))
                .OrderByDescending(c => ui.PackSort == PackSort.Default && a.IsOwned(c.Slug))
                .ToList();
            // An empty catalog is taken to mean it is still loading.
            if (a.Catalog.Count == 0) list.Children.Add(Ui.Text("불러오는 중…", 13, "SecondaryBrush"));
            else if (found.Count == 0) list.Children.Add(Ui.Text("맞는 팩이 없어요", 13, "SecondaryBrush"));
            foreach (var pack in found.Take(packLimit))
                list.Children.Add(PackRow(pack));
            if (found.Count > packLimit)
            {
                // With 75 matches and packLimit 30 the label shows 45; a click raises the limit to
                // 60, leaving 15.
                var more = Ui.Button($"더 보기 ({found.Count - packLimit}개 남음)", () => { packLimit += 30; Render(); }, true, "Outline");
                more.HorizontalAlignment = HorizontalAlignment.Center;
                more.Margin = new Thickness(0, 8, 0, 4);
                list.Children.Add(more);
            }
        }

        // Every filter change resets the page size to 30.
        q.TextChanged += (_, _) => { packQuery = q.Text.Trim(); packLimit = 30; Render(); };
        own.Click += (_, _) => { onlyOwned = own.IsChecked == true; packLimit = 30; Render(); };
        var sort = Ui.Segmented(Enum.GetValues<PackSort>(), ui.PackSort, v => { ui.PackSort = v; packLimit = 30; Render(); });
        // The null id labelled 전체 means no scene filter; the scene list comes from the catalog as
        // it is when the page is built.
        var scenes = new (string? Id, string Title)[] { (null, "전체") }
            .Concat(a.Catalog.Select(c => c.Scene).Distinct().Select(s => ((string?)s, s)))
            .ToArray();
        var scene = Ui.SelectMenu(scenes, packScene, v => { packScene = v; packLimit = 30; Render(); });
        Render();

        Show("팩", "", Ui.Column(12,
            Ui.Horizontal(8, q, own, sort, scene),
            list));
    }

    FrameworkElement PackRow(Pack pack)
    {
        var a = App.Account;
        // Ownership is matched by Slug.
        var owned = a.Owned.FirstOrDefault(o => o.Slug == pack.Slug);
        // 받은 곡은 팩 이름으로 새 플레이리스트가 되어 바로 선택된다.
        UIElement action = owned != null
            ? Ui.Button("받기", () => a.Download(owned, files =>
            {
                // A download that returns no files creates no playlist.
                if (files.Count == 0) return;
                var id = engine.Library.CreatePlaylist(owned.Title, files);
                ui.Search = "";
                // Clearing the search before selecting the new playlist keeps a filter from hiding
                // it.
                ui.SelectedList = id;
            }), true, "Outline")
            : Ui.Button("구매하기", () => DrariRiaAccount.OpenBrowser(new Uri(pack.BuyUrl)), true, "Outline");
        return Ui.Row(pack.Title, pack.Scene ?? "", action, false, true);
    }

    void ShowPack(Pack pack)
    {
        var pv = engine.Previewer;
        // Rows keep their icon and title so Refresh can restyle them without rebuilding.
        var rows = new List<(string Url, TextBlock Icon, TextBlock Title)>();
        var list = new StackPanel();
        var err = Ui.Text("", 12.5, "SecondaryBrush");
        err.Visibility = Visibility.Collapsed;

        // 지금 미리 듣는 곡만 강조한다.
        void Refresh()
        {
            foreach (var (url, icon, title) in rows)
            {
                // The preview key is "url:" plus the track URL, the same form the back button
                // checks.
                var on = pv.IsPreviewing("url:" + url);
                icon.Text = on ? "\uE71A" : "\uE768";
                icon.Foreground = Palette.Brush(on ? "AccentBrush" : "SecondaryBrush");
                title.Foreground = Palette.Brush(on ? "AccentBrush" : "TextBrush");
            }
            err.Text = pv.Error ?? "";
            err.Visibility = pv.Error == null ? Visibility.Collapsed : Visibility.Visible;
        }

        void Fill(List<PackTrack>? tracks)
        {
            list.Children.Clear();
            rows.Clear();
            // null means the load failed, while an empty list means the pack has no tracks.
            if (tracks == null || tracks.Count == 0)
            {
                var none = Ui.Text(tracks == null ? "곡 목록을 못 불러왔어요 (인터넷 확인)" : "곡이 없어요", 13, "SecondaryBrush");
                none.Margin = new Thickness(0, 14, 0, 14);
                list.Children.Add(none);
                return;
            }
            for (var i = 0; i < tracks.Count; i++)
            {
                var track = tracks[i];
                var row = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(0, 9, 0, 9) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });

                row.Children.Add(Ui.Text($"{i + 1}", 12.5, "SecondaryBrush"));
                var title = Ui.Text(track.Title, 13.5, "TextBrush");
                Grid.SetColumn(title, 1);
                row.Children.Add(title);
                // Duration is shown as minutes and seconds: 185.7 becomes 185, so 3:05; null or
                // non-positive values show nothing.
                var length = Ui.Text(track.Duration is double d && d > 0 ? $"{(int)d / 60}:{(int)d % 60:00}" : "", 12.5, "SecondaryBrush");
                length.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(length, 2);
                row.Children.Add(length);
                var icon = Ui.Glyph("\uE768", 13, "SecondaryBrush");
                icon.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(icon, 3);
                row.Children.Add(icon);

                var url = track.PreviewUrl;
                var label = pack.Title + " · " + track.Title;
                // url and label are per-iteration locals, so each row toggles its own track.
                row.MouseLeftButtonUp += async (_, _) => await pv.ToggleUrl(url, label);
                rows.Add((url, icon, title));
                list.Children.Add(row);
                // Separators go only between rows, not after the last.
                if (i < tracks.Count - 1)
                    list.Children.Add(new Border { Height = 1, Background = Palette.Brush("StrokeBrush"), Margin = new Thickness(30, 0, -16, 0) });
            }
            // A preview already playing gets its highlight as soon as the list is built.
            Refresh();
        }

        PropertyChangedEventHandler watch = (_, e) =>
        {
            // Only these previewer properties trigger a restyle.
            if (e.PropertyName is "Kind" or "IsPlaying" or "Error") Refresh();
        };
        pv.PropertyChanged += watch;
        OnLeave(() => pv.PropertyChanged -= watch);

        var back = new Button { Content = "← 팩 목록" };
        back.Click += (_, _) =>
        {
            // Only a preview of this pack's tracks is stopped; other previews keep playing.
            if (rows.Any(r => pv.IsPreviewing("url:" + r.Url))) pv.Stop();
            // Clearing openPack and rebuilding returns to the pack list.
            openPack = null;
            Show(current);
        };

        list.Children.Add(Ui.Text("불러오는 중…", 13, "SecondaryBrush"));
        // The continuation runs off the UI thread, so Fill is queued back onto it; the openPack
        // check drops results that arrive after the user has left or opened another pack.
        App.Account.LoadTracks(pack).ContinueWith(t => Dispatcher.BeginInvoke(() =>
        {
            if (openPack == pack) Fill(t.Result);
        }));

        Show(pack.Title, "", Ui.Column(12, back, Ui.Card(list), err));
    }

    void OpenRemote()
    {
        var r = engine.Remote;
        // The addresses use the port as it was at build time and are not refreshed when ApplyPort
        // changes it.
        var portNow = r.Port;
        var port = new TextBox { Text = r.Port.ToString(), FontSize = 14, Width = 90 };

        // 1~65535가 아니면 지금 포트로 되돌린다.
        void ApplyPort()
        {
            // "8080" is applied; "0", "70000" or "abc" puts the current port back in the box.
            if (int.TryParse(port.Text.Trim(), out var value) && value > 0 && value <= 65535)
            {
                // The port is assigned only when it differs.
                if (value != r.Port) r.Port = value;
            }
            else port.Text = r.Port.ToString();
        }
        port.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPort(); e.Handled = true; } };
        port.LostFocus += (_, _) => ApplyPort();

        var addresses = r.Addresses.Select(a => $"http://{a}:{portNow}").ToArray();

        Show("원격 제어", "다른 기기에서 재생을 제어해요", Ui.Column(20,
            Ui.Card(
                Ui.Row("원격 제어를 쓰시나요", "", Ui.Toggle(r.Enabled, on => { r.Enabled = on; ShowAfterToggle(); }), false, true),
                Ui.Row("포트", string.Join("\n", addresses), port, false, true),
                Ui.Row("받을 곳", "", Ui.Segmented(Enum.GetValues<RemoteControl.Scope>(), r.ReceiveFrom, v => { r.ReceiveFrom = v; Show(current); }), false, true),
                Ui.Row("안내 방송 허용", "", Ui.Toggle(r.AnnounceAllowed, on => r.AnnounceAllowed = on), true, true)),
            Ui.Card(
                Ui.Row("토큰", showToken ? r.Token : "••••••••",
                    Ui.Horizontal(6,
                        Ui.Button(showToken ? "숨기기" : "보기", () => { showToken = !showToken; Show(current); }, true, "Outline"),
                        Ui.Button("복사", () => Copy(r.Token), true, "Outline"),
                        Ui.Button("새로 만들기", () =>
                        {
                            if (MessageBox.Show(this, "새 토큰을 만들면 지금 토큰을 넣어 둔 기기(Companion 등)는 새 토큰으로 바꿔야 해요.", "토큰 새로 만들기", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                            // After a confirmed regeneration the page is rebuilt so the new token
                            // is what gets shown and copied.
                            r.RegenerateToken();
                            Show(current);
                        }, true, "Outline")), true, true))));
    }
}
