/*
 * Binds the engine's player, library, effect pads, output routing, announcer and UI state to the
 * main window's controls. The constructor subscribes to their change notifications and routes each
 * into the Update and Rebuild methods that redraw the header, transport, tabs, footer and badges.
 * Several DispatcherTimers drive repainting: pad progress and video frames tick every 33 ms, about
 * 30 times a second. UpdateHeader is the central header refresh: it picks one status line by
 * priority, and it starts or stops the video timer depending on whether a picture is on screen.
 * LoadVideo and LoadArtwork finish asynchronously and drop their result if the playing track
 * changed while they waited.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CuePlayer.Core;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using DataObject = System.Windows.DataObject;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;
namespace CuePlayer.App;

public partial class MainWindow
{
	/// <summary>
	/// The engine and UI state are taken from App once, at construction; Player, Lib and Pads read
	/// through the engine on every use.
	/// </summary>
	CueEngine engine = App.Engine;
	Player Player => engine.Player;
	Library Lib => engine.Library;
	EffectPads Pads => engine.Pads;
	UiState ui = App.Ui;
	/// <summary>
	/// Started by the Pads handler while any pad plays, and it stops itself once none do.
	/// </summary>
	DispatcherTimer padTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };

	/// <summary>
	/// The current feed. videoFor is set before the asynchronous open, so a feed that finishes
	/// opening after the track changed can be recognised and discarded.
	/// </summary>
	VideoFeed? video;
	Track? videoFor;
	WriteableBitmap? videoBitmap;
	/// <summary>
	/// Passed by ref to CopyLatest so only frames not yet copied are written. It is reset to 0 for
	/// each new feed.
	/// </summary>
	long videoSeen;
	/// <summary>
	/// A scratch buffer that is reallocated whenever the feed's Stride × Height changes.
	/// </summary>
	byte[] videoPixels = Array.Empty<byte>();
	readonly DispatcherTimer videoTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
	/// <summary>
	/// The last track whose artwork load was started, so repeated Current notifications don't load
	/// it again.
	/// </summary>
	Track? artworkFor;
	bool padNowPulsing;
	bool sideFolded;
	Panel? searchHome;
	Button? tabPlus;
	string? sideScrolledTo;
	bool sideRebuildQueued;
	const double ListMinWidth = 400;
	double? dragWidth;
	const string TabDragFormat = "CuePlayerTab";
	string? draggingTab;
	readonly DispatcherTimer consoleClock = new() { Interval = TimeSpan.FromSeconds(1) };
	int goShown = -1;
	DispatcherTimer? goHoldTimer;
	bool goHeld;
	readonly DispatcherTimer airBlink = new() { Interval = TimeSpan.FromMilliseconds(550) };
	/// <summary>
	/// File-dialog filter with two entries: the listed audio and video extensions, and all files.
	/// </summary>
	internal const string AudioFilter = "음악 파일|*.mp3;*.m4a;*.aac;*.wav;*.aif;*.aiff;*.flac;*.mp4|모든 파일|*.*";
	readonly DragHoverGuard dropGuard = new();
	readonly DispatcherTimer dropTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
	string? dropShownFor;

	public MainWindow()
	{
		// Must run first, because every later step uses named controls.
		InitializeComponent();
		SetupDropGuard();
		TextSize.Track(this, ApplyTextSize);
		// Converts the screen point into window coordinates before hit-testing the playlist
		// targets.
		List.TabAt = p => DropTargetAt(PointFromScreen(p), ui.ShownPlaylistID());
		// The border whose Tag equals the hovered id gets the accent brush and every other border
		// goes transparent, so a null id clears them all. The new-list key shows a hint with the
		// selection count; any other id hides a visible drop box.
		List.TabHover = id => { foreach (Border b in PlaylistTargets()) b.BorderBrush = id != null && Equals(b.Tag, id) ? Palette.Brush("AccentBrush") : Brushes.Transparent; if (id == UiState.NewListKey) ShowTrackNewListHint(ui.Selection.Count); else if (DropBox.Visibility == Visibility.Visible) HideDrop(); };
		List.FileDropped = () => { dropGuard.Clear(); HideDrop(); };
		SetupSideGrip();
		// Must register before the window is ever shown — SourceInitialized
		// doesn't fire for a window already shown
		SourceInitialized += (_, _) => { Palette.DarkTitleBar(this, Palette.Current == AppTheme.Dark); UpdatePreview(); };
		Topmost = ui.FloatOnTop;
		// Ten pads, numbered 1 to 10.
		for (int i = 1; i <= 10; i++) PadPanel.Children.Add(MakePad(i, false));
		// Each pad draws its own progress, so each is redrawn; the timer stops once no pad plays.
		padTimer.Tick += (_, _) => { foreach (Controls.PadButton pad in PadPanel.Children) pad.InvalidateVisual(); if (Pads.Playing.Count == 0) padTimer.Stop(); };
		// An empty property name means that everything changed. Artwork, video and selection
		// follow only a change of track, but the video clock and the header, transport and footer
		// refresh on every notification.
		Player.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Player.Current) or "") { LoadArtwork(); LoadVideo(); FollowSelection(); } video?.SetClock(Player.Clock.Position, Player.IsPlaying); UpdateHeader(); UpdateTransport(); UpdateFooter(); if (e.PropertyName is nameof(Player.Current) or nameof(Player.IsPlaying) or "") RebuildTabs(); };
		// Times follow the playback clock, and so does the video's picture.
		Player.Clock.PropertyChanged += (_, _) => { UpdateTimes(); video?.SetClock(Player.Clock.Position, Player.IsPlaying); };
		// Each tick takes the feed's newest frame into the picture, which the full-screen window
		// shares when it shows this same feed.
		videoTimer.Tick += (_, _) => { if (Hidden() || video is not { } v || videoBitmap is not { } target || target.PixelWidth != v.Width) return; if (videoPixels.Length != v.Stride * v.Height) videoPixels = new byte[v.Stride * v.Height]; if (!v.CopyLatest(ref videoSeen, videoPixels)) return; using (HangWatch.Mark("영상 장면 그리기")) target.WritePixels(new Int32Rect(0, 0, v.Width, v.Height), videoPixels, v.Stride, 0); if (Fullscreen.Single is FullScreenWindow s && ReferenceEquals(s.VideoHost.DataContext, video)) s.VideoImage.InvalidateVisual(); };
		BuildPadPageBar();
		// This also starts the redraw timer as soon as any pad is playing; the page bar is rebuilt
		// only when pages or the page index change.
		Pads.PropertyChanged += (_, e) => { UpdateHeader(); if (e.PropertyName == nameof(EffectPads.Visible)) UpdatePadPlacement(); if (e.PropertyName is nameof(EffectPads.Pages) or nameof(EffectPads.PageIndex) or "") BuildPadPageBar(); if (e.PropertyName == nameof(EffectPads.Arranging)) PadDone.Visibility = Pads.Arranging ? Visibility.Visible : Visibility.Collapsed; if (Pads.Playing.Count > 0 && !padTimer.IsEnabled) padTimer.Start(); UpdatePadNow(); foreach (Controls.PadButton pad in PadPanel.Children) pad.InvalidateVisual(); };
		engine.Output.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OutputRouting.Holding)) UpdateHolding(); if (e.PropertyName == nameof(OutputRouting.Alert)) UpdateHeader(); };
		UpdateHolding();
		Lib.Changed += RebuildTabs;
		// Locking turns pad arranging off. A placement change unfolds the side list before it is
		// reapplied. A theme change redraws every view that paints with theme brushes.
		ui.PropertyChanged += (_, e) => { switch (e.PropertyName) { case nameof(UiState.SelectedList) or nameof(UiState.RenamingKey) or nameof(UiState.Locked): if (ui.Locked) Pads.Arranging = false; RebuildTabs(); UpdateMissing(); break; case nameof(UiState.ShowArtwork): UpdateHeader(); break; case nameof(UiState.FloatOnTop): Topmost = ui.FloatOnTop; break; case nameof(UiState.Selection): UpdateFooter(); break; case nameof(UiState.Unified) or nameof(UiState.Console): ApplyDesign(); break; case nameof(UiState.PlaylistPlacement): sideFolded = false; ApplyPlacement(); break; case nameof(UiState.SideListWidth): FitSide(); break; case nameof(UiState.PadWindow): UpdatePadPlacement(); break; case nameof(UiState.PlainBar): Wave.InvalidateVisual(); break; case nameof(UiState.Theme): StyleSide(); RebuildTabs(); UpdateHeader(); UpdateTimes(); UpdateMegaphone(); UpdatePreview(); List.InvalidateVisual(); Wave.InvalidateVisual(); foreach (Controls.PadButton pad in PadPanel.Children) pad.InvalidateVisual(); BuildPadPageBar(); if (ui.Console) ApplyDesign(); break; } };
		List.TracksChanged += () => { RebuildTabs(); UpdateEmpty(); UpdateMissing(); UpdateFooter(); };
		engine.Library.DurationsChanged += UpdateFooter;
		// The side list is rebuilt only when it is shown, and the rebuild is deferred through
		// RebuildSideSoon.
		engine.Library.DurationsChanged += () => { UpdateTimes(); UpdateMissing(); if (SideShown) RebuildSideSoon(); };
		UpdatePadPlacement();
		consoleClock.Tick += (_, _) => ConsoleClock.Text = DateTime.Now.ToString("HH:mm:ss");
		engine.Previewer.PropertyChanged += (_, _) => UpdatePreview();
		engine.Announcer.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Announcer.Status) or nameof(Announcer.NextSchedule) or nameof(Announcer.Schedules)) UpdateMegaphone(); };
		airBlink.Tick += (_, _) => { OnAirDot.Opacity = OnAirDot.Opacity > 0.5 ? 0.15 : 1; UpdateMegaphone(); };

		GearButton.MouseRightButtonUp += Gear_RightClick;
		ApplyDesign();
		UpdatePreview();
		UpdateMegaphone();
		// App.Updates may be absent. The banner also depends on whether playback is running, hence
		// the second handler.
		if (App.Updates is { } u) u.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UpdateService.State)) UpdateUpdateBanner(); };
		Player.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Player.IsPlaying)) UpdateUpdateBanner(); };
		// When the remembered list is unset or no longer exists, selection falls back to the first
		// playlist, or to null when there are none.
		if (ui.SelectedList is null || Lib.Playlist(ui.SelectedList) is null) ui.SelectedList = Lib.Playlists.FirstOrDefault()?.Id;
		followed = Player.Current;
		NowCard.SizeChanged += (_, _) => FitTitle();
		// The equaliser animates live only while it is visible and the now-playing card is taller
		// than 300.
		Eq.IsVisibleChanged += (_, _) => Eq.Live = Eq.IsVisible && NowCard.ActualHeight > 300;
		RebuildTabs();
		UpdateHeader();
		UpdateTransport();
		UpdateTimes();
		UpdateMissing();
		UpdateEmpty();
		IsVisibleChanged += (_, _) => { if (IsVisible && IsLoaded) UpdatePadPlacement(); };
		// The keys go to the list, and the separate pad window opens when that layout is on.
		Loaded += (_, _) => { List.Focus(); if (ui.PadWindow && Pads.Visible) App.ShowPads(); };
		// Coming back to the window re-checks the files and the account, so changes made meanwhile show.
		Activated += (_, _) => { Lib.RecheckFiles(); engine.Account.Refresh(); engine.Account.LoadOwned(); };
	}

	#region Header

	/// <summary>
	/// Shows the output alert, the title and one status line. The first matching case wins: ending
	/// track, resume offer, fade-out, voiceover, loop, cue, upcoming track, then a fallback. For
	/// example, a playing track with an upcoming track, not in RepeatOne and where EndsHere is
	/// true, gives "끝나면 멈춤 · 다음  " plus the next title in orange.
	/// </summary>
	void UpdateHeader()
	{
		var alert = engine.Output.Alert;
		AlertBanner.Visibility = alert is null ? Visibility.Collapsed : Visibility.Visible;
		if (alert is not null)
		{
			AlertText.Text = alert.Text;
			AlertBanner.ToolTip = alert.OpensOutput ? "눌러서 설정 → 출력 열기" : "눌러서 닫기";
			AlertPill.Background = Palette.Brush(alert.IsProblem ? "RedBrush" : "GreenBrush");
		}

		var track = Player.Current;
		// While a track is ending, its title stays in the header and the new track is named in the
		// status line.
		TitleText.Text = Player.EndingTrack?.Title ?? track?.Title ?? "재생 중인 곡 없음";
		TitleText.SetResourceReference(TextBlock.ForegroundProperty, track is null ? "SecondaryBrush" : "TextBrush");

		Eq.Visibility = track is null ? Visibility.Collapsed : Visibility.Visible;
		Eq.Playing = Player.IsPlaying && !Player.IsFadingOut;

		// Only the first six cases count as big; those are also passed to the console view.
		string text; bool big = true;
		var color = Palette.Brush("SecondaryBrush");
		if (Player.EndingTrack is not null && track is not null) { text = "다음 곡 시작됨 · " + track.Title; color = Palette.Brush("AccentBrush"); }
		else if (Player.ResumeOffered && track is not null) { text = "이어서 " + Formats.Time(Player.Clock.Position) + "부터 · Space"; color = Palette.Brush("AccentBrush"); }
		else if (Player.IsFadingOut) { text = "페이드아웃 중 · " + (ui.Locked ? "Space" : "F") + " 다시 누르면 취소"; color = Palette.Brush("OrangeBrush"); }
		else if (Player.VoiceoverActive) { text = $"{(Pads.AnyPlaying ? "효과음 " : "")}보이스오버 {Player.BackgroundDb:0} dB · D 다시 누르면 원래대로"; color = Palette.Brush("OrangeBrush"); }
		else if (Player.IsPlaying && Player.IsLooping) { text = "구간 반복 중 · \\ 누르면 반복 없애기"; color = Palette.Brush("PurpleBrush"); }
		else if (Player.Cued is { } c) { text = c.Equals(track) ? "대기 · Space 누르면 시작" : "대기: " + c.Title + " · Space"; color = Palette.Brush("OrangeBrush"); }
		else if (Player.Mode != PlayMode.RepeatOne && Player.Upcoming is { } up && track is not null) { text = (Player.EndsHere(track) ? "끝나면 멈춤 · 다음  " : "다음  ") + up.Title; big = false; color = Player.EndsHere(track) ? Palette.Brush("OrangeBrush") : color; }
		else { big = false; text = track?.Group ?? (Lib.Playlists.Count == 0 ? "곡이나 폴더를 창에 끌어다 놓으세요" : "곡을 두 번 누르거나 Space"); }

		UpdateConsole(big ? text : null, color);

		SubText.Text = text;
		SubText.Foreground = color;

		var memo = track is null ? null : Player.Note(track.Path);
		MemoText.Text = memo is null ? " " : "📝 " + memo;
		// Hidden rather than Collapsed, and with a single space as its text, so the memo line
		// keeps its space in the layout.
		MemoText.Visibility = memo is null ? Visibility.Hidden : Visibility.Visible;

		bool showArtwork = ui.ShowArtwork && track is not null, showVideo = ui.Console && track is not null && video is not null;
		TitleButton.Visibility = showArtwork ? Visibility.Collapsed : Visibility.Visible;
		ArtworkButton.Visibility = showArtwork ? Visibility.Visible : Visibility.Collapsed;
		ConsoleVideo.Visibility = showVideo ? Visibility.Visible : Visibility.Collapsed;
		// The wide frame holds the video: in the header when artwork is on outside console mode,
		// or in console mode whenever a video exists. The feed is active and the frame timer runs
		// only while this frame shows.
		var wideFrame = (showArtwork && video is not null && !ui.Console) || showVideo;
		VideoBox.Visibility = wideFrame ? Visibility.Visible : Visibility.Collapsed;
		ArtworkBox.Visibility = wideFrame ? Visibility.Collapsed : Visibility.Visible;
		VideoGlyph.Visibility = track is not null && video is not null ? Visibility.Visible : Visibility.Collapsed;
		TitleButton.ToolTip = video is not null ? "누르면 영상" : "누르면 앨범 표지";
		if (video is not null) video.Active = wideFrame;
		if (wideFrame)
		{
			if (!videoTimer.IsEnabled) videoTimer.Start();
		}
		else videoTimer.Stop();
	}
	Track? followed; long footerAt;

	/// <summary>
	/// async void, so it runs without being awaited. The old feed is disposed and the header
	/// refreshed before the new open starts.
	/// </summary>
	async void LoadVideo()
	{
		var track = Player.Current;
		if (Equals(track, videoFor)) return;
		videoFor = track;
		video?.Dispose(); video = null;
		UpdateHeader();
		if (track is null || !Formats.IsVideo(track.Path)) return;

		// The open runs off the UI thread.
		var opened = await Task.Run(() => VideoFeed.Open(track.Path, 480));
		if (opened is null) return;
		// The track changed during the open, so this feed is stale and is released.
		if (!Equals(track, videoFor)) { opened.Dispose(); return; }
		video = opened;

		videoSeen = 0;
		videoBitmap = new WriteableBitmap(opened.Width, opened.Height, 96, 96, PixelFormats.Bgr32, null);
		VideoImage.Source = videoBitmap;
		VideoImage.LayoutTransform = opened.Rotation == 0 ? Transform.Identity : new RotateTransform(opened.Rotation);
		ConsoleVideoImage.Source = videoBitmap; ConsoleVideoImage.LayoutTransform = VideoImage.LayoutTransform;
		// The aspect ratio is clamped to 0.5–2.4. Example: 16:9 (about 1.78) gives height min(168,
		// 168.75) = 168 and width about 299. An aspect of 2.4 gives 125 × 300. An aspect of 0.5
		// gives 200 high and 100 wide.
		ConsoleVideo.Width = 58 * Math.Clamp(opened.Aspect, 0.5, 2.4);
		var aspect = Math.Clamp(opened.Aspect, 0.5, 2.4);
		double height = aspect >= 1 ? Math.Min(168, 300 / aspect) : 200;
		VideoBox.Width = height * aspect; VideoBox.Height = height;
		VideoBox.Clip = new RectangleGeometry(new Rect(0, 0, height * aspect, height), 14, 14);
		// Playback may have moved on during the open, so the feed is synced to the current
		// position.
		opened.SetClock(Player.Clock.Position, Player.IsPlaying);
		UpdateHeader();
	}

	// A double click on the picture shows the playing feed full screen, or closes it.
	void Video_Down(object sender, MouseButtonEventArgs e)
	{
		if (e.ClickCount == 2) FullScreenWindow.Toggle(video, videoBitmap, VideoImage.LayoutTransform);
	}

	async void LoadArtwork()
	{
		var track = Player.Current;
		// With no track playing, the last artwork is left in place.
		if (track is null || track.Equals(artworkFor)) return;
		artworkFor = track;
		var result = await Artwork.LoadAsync(track);
		// A result that arrives after the track changed is discarded.
		if (!track.Equals(Player.Current)) return;
		ArtworkBrush.ImageSource = result.Item1;
	}
	#endregion Header

	void AlertBanner_Click(object sender, RoutedEventArgs e)
	{
		// Output settings open only for alerts marked OpensOutput; either way, the alert is
		// dismissed.
		if (engine.Output.Alert is { OpensOutput: true }) App.ShowSettings("output");
		engine.Output.DismissAlert();
	}

	/// <summary>
	/// Clicking the badge releases exclusive use of the output.
	/// </summary>
	void HoldingBadge_Click(object sender, RoutedEventArgs e) => engine.Output.Exclusive = false;

	void RemoteBadge_Click(object sender, RoutedEventArgs e)
	{
		// Toggles the popup, and builds the panel fresh on each open so it shows current state.
		if (RemotePopup.IsOpen) { RemotePopup.IsOpen = false; return; }
		RemotePopup.Child = BuildRemotePanel();
		RemotePopup.IsOpen = true;
	}

	/// <summary>
	/// True when the remote is enabled with a problem, or when phone access is allowed and the
	/// relay is retrying. With no relay, the second test is false.
	/// </summary>
	static bool RemoteTrouble =>
		(App.Remote.Enabled && App.Remote.Problem is not null)
		|| (App.Remote.PhoneAllowed && App.Relay?.Link == RemoteRelay.LinkState.Retrying);

	void UpdateRemoteBadge()
	{
		var remote = App.Remote;
		RemoteBadge.Visibility = remote.AnyOn ? Visibility.Visible : Visibility.Collapsed;
		if (!remote.AnyOn) RemotePopup.IsOpen = false;
		RemoteGlyph.SetResourceReference(TextBlock.ForegroundProperty, RemoteTrouble ? "OrangeBrush" : "GreenBrush");
		// The problem text is used only while the remote is enabled; otherwise the default tooltip
		// shows.
		RemoteBadge.ToolTip = (remote.Enabled ? remote.Problem : null) ?? "원격 조작을 받는 중이에요";
		if (RemotePopup.IsOpen) RemotePopup.Child = BuildRemotePanel();
	}

	void FlashRemoteBadge()
	{
		if (RemoteBadge.Visibility != Visibility.Visible) return;
		// The glyph pops from 1.3× scale and 55% opacity back to normal over 0.6 s, easing out.
		// One animation drives both scale axes.
		var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
		var pop = new DoubleAnimation(1.3, 1, TimeSpan.FromSeconds(0.6)) { EasingFunction = ease };
		RemoteScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
		RemoteScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
		var glow = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(0.6)) { EasingFunction = ease };
		RemoteGlyph.BeginAnimation(OpacityProperty, glow);
		if (RemotePopup.IsOpen) RemotePopup.Child = BuildRemotePanel();
	}

	/// <summary>
	/// A new Last value flashes the badge, and enabled, phase or stop-on-down changes restyle it.
	/// Level and mixer changes matter only while the popup is open, when it is rebuilt.
	/// </summary>
	public void AttachFader(FaderStart f)
	{
		f.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(FaderStart.Last)) { FlashFaderBadge(); return; }
			if (e.PropertyName is nameof(FaderStart.Enabled) or nameof(FaderStart.Phase) or nameof(FaderStart.StopOnDown)) { UpdateFaderBadge(); return; }
			if (e.PropertyName is nameof(FaderStart.Level) or nameof(FaderStart.MixerName) && FaderPopup.IsOpen) FaderPopup.Child = BuildFaderPanel();
		};
		UpdateFaderBadge();
	}

	void FaderBadge_Click(object sender, RoutedEventArgs e)
	{
		if (FaderPopup.IsOpen) { FaderPopup.IsOpen = false; return; }
		FaderPopup.Child = BuildFaderPanel();
		FaderPopup.IsOpen = true;
	}

	/// <summary>
	/// Off is grey and Ready is green; any other phase shows orange.
	/// </summary>
	static string FaderBrush => App.Fader.Phase switch
	{
		FaderStart.FaderPhase.Off => "SecondaryBrush",
		FaderStart.FaderPhase.Ready => "GreenBrush",
		_ => "OrangeBrush",
	};

	void UpdateFaderBadge()
	{
		var fader = App.Fader;
		// Returns early when no fader service exists.
		if (fader is null) return;
		FaderBadge.Visibility = fader.Enabled ? Visibility.Visible : Visibility.Collapsed;
		if (!fader.Enabled) FaderPopup.IsOpen = false;
		FaderGlyph.SetResourceReference(TextBlock.ForegroundProperty, FaderBrush);
		FaderBadge.ToolTip = "페이더 스타트 · " + fader.StatusText;
		if (FaderPopup.IsOpen) FaderPopup.Child = BuildFaderPanel();
	}

	void FlashFaderBadge()
	{
		// Uses the same pop and glow as the remote badge, and is skipped while the badge is
		// hidden.
		if (FaderBadge.Visibility != Visibility.Visible) return;
		var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
		var pop = new DoubleAnimation(1.3, 1, TimeSpan.FromSeconds(0.6)) { EasingFunction = ease };
		FaderScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
		FaderScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
		var glow = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(0.6)) { EasingFunction = ease };
		FaderGlyph.BeginAnimation(OpacityProperty, glow);
		if (FaderPopup.IsOpen) FaderPopup.Child = BuildFaderPanel();
	}
}
