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
	CueEngine engine = App.Engine;
	Player Player => engine.Player;
	Library Lib => engine.Library;
	EffectPads Pads => engine.Pads;
	UiState ui = App.Ui;
	DispatcherTimer padTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };

	VideoFeed? video;
	Track? videoFor;
	WriteableBitmap? videoBitmap;
	long videoSeen;
	byte[] videoPixels = Array.Empty<byte>();
	readonly DispatcherTimer videoTimer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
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
	internal const string AudioFilter = "음악 파일|*.mp3;*.m4a;*.aac;*.wav;*.aif;*.aiff;*.flac;*.mp4|모든 파일|*.*";
	readonly DragHoverGuard dropGuard = new(null);
	readonly DispatcherTimer dropTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
	string? dropShownFor;

	public MainWindow()
	{
		InitializeComponent();
		SetupDropGuard();
		TextSize.Track(this, ApplyTextSize);
		// Maps a point to the tab under it, or null when no tab is hit.
		List.TabAt = p => { var w = this.Hit(p); return w is null ? null : ui.Find(w).FirstOrDefault()?.Id; };
		List.TabHover = id => DropTabPull(id, false);
		List.FileDropped = () => JustDropped = Game.Now;
		SetupSideGrip();
		// Must register before the window is ever shown — SourceInitialized
		// doesn't fire for a window already shown
		SourceInitialized += (_, _) => { hwnd = new WindowInteropHelper(this).Handle; UpdatePreview(); ApplyRemote(); WinKeys.Attach(this, KeyCaptured); Pad.Watch(hwnd); Gamepad.Attach(this); App.Mobile.FadeWindows.Add(this); App.TabHidden.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(RebuildTabs); };
		Topmost = ui.FloatOnTop;
		for (int i = 1; i <= 10; i++) PadPanel.Children.Add(MakePad(i, false));
		padTimer.Tick += (_, _) => PadPanel.InvalidateVisual();
		Player.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Player.Current) or nameof(Player.EndingTrack) or nameof(Player.State) or nameof(Player.IsFadingOut) or nameof(Player.MixdownStatus) or nameof(Player.StatusText)) UpdateHeader(); if (e.PropertyName is nameof(Player.Current) or nameof(Player.EndingTrack) or nameof(Player.State) or nameof(Player.ResumeOffered) or nameof(Player.Upcoming) or nameof(Player.Cued) or nameof(Player.VoiceoverActive) or nameof(Player.Mode) or nameof(Player.TimeMode)) UpdateConsole(); if (e.PropertyName is nameof(Player.State) or nameof(Player.IsFadingOut)) UpdateTransport(); };
		// Times refresh on whichever clock the elapsed display follows; captions only follow the
		// audio position.
		Player.Clock.PropertyChanged += (_, e) => { if (ui.ElapsedIsWall && e.PropertyName == nameof(AudioClock.WallPosition)) UpdateTimes(); else if (!ui.ElapsedIsWall && e.PropertyName == nameof(AudioClock.Position)) { UpdateTimes(); if (ui.VideoClock) UpdateCaption(); } };
		// Redraws every visible surface bound to the feed, including the fullscreen window only
		// when it shows this same feed.
		videoTimer.Tick += (_, _) => { if (video is not null) { VideoImage.InvalidateVisual(); ConsoleVideoImage.InvalidateVisual(); if (Fullscreen.Single is FullScreenWindow s && ReferenceEquals(s.VideoHost.DataContext, video)) s.VideoImage.InvalidateVisual(); } };
		BuildPadPageBar();
		Pads.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(EffectPads.Pages)) BuildPadPageBar(); if (e.PropertyName == nameof(EffectPads.AnyPlaying)) PadScroll.InvalidateVisual(); };
		engine.Output.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OutputService.Holding)) UpdateHolding(); if (e.PropertyName == nameof(OutputService.Alert)) UpdateHeader(); };
		UpdateHolding();
		Lib.Changed += RebuildTabs;
		ui.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UiState.ElapsedIsWall)) UpdateTimes(); if (e.PropertyName == nameof(UiState.DimManuallyOff)) UpdateDim(); if (e.PropertyName == nameof(UiState.VideoSubtitles)) UpdateCaption(); };
		List.TracksChanged += () => { RebuildTabs(); UpdateEmpty(); };
		engine.Library.DurationsChanged += UpdateFooter;
		engine.Library.DurationsChanged += () => { UpdateTimes(); UpdateMissing(); UpdateFullscreen(); };
		UpdatePadPlacement();
		consoleClock.Tick += (_, _) => UpdateConsoleClock();
		engine.Previewer.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Previewer.Active)) UpdateTransport(); };
		engine.Announcer.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Announcer.Active)) UpdateMegaphone(); };
		airBlink.Tick += (_, _) => { OnAirDot.Opacity = OnAirDot.Opacity > 0.5 ? 0.15 : 1; UpdateMegaphone(); };

		GearButton.MouseRightButtonUp += Gear_RightClick;
		ApplyDesign();
		UpdatePreview();
		UpdateMegaphone();
		if (App.Updates is { } u) u.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UpdateService.State)) UpdateBanner(); };
		Player.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Player.State) && nudge is not null && App.Remote.Wants(Remote.Scope.Playback)) App.Sender?.NudgeState(); };
		// If the remembered list no longer exists, falls back to the first list, or null when the
		// library is empty.
		if (ui.SelectedList is null || Lib.Playlist(ui.SelectedList) is null) ui.SelectedList = Lib.Playlists.FirstOrDefault()?.Id;
		followed = Player.Current;
		NowCard.SizeChanged += (_, _) => UpdateEqSize();
		Eq.IsVisibleChanged += (_, _) => Eq.Live = Eq.IsVisible && NowCard.ActualHeight > 300;
		RebuildTabs();
		UpdateHeader();
		UpdateTransport();
		UpdateTimes();
		UpdateMissing();
		UpdateEmpty();
		IsVisibleChanged += (_, _) => FlashingLamp.Render(FlashCanvas).Tick = IsVisible;
		// When a reconnect was requested, the flag is cleared and the automatic reconnect is
		// skipped for this start.
		Loaded += (_, _) => { FlashingLamp.Render(FlashCanvas); SetupFader(); FillPolicies(); if (ui.ReconnectRemote) ui.ReconnectRemote = false; else AutoReconnect(); if (App.Remote.Wants(Remote.Scope.ControlBar)) ShowControlBar(); if (App.MobileWanted()) App.Mobile.Open(ui.PhonePort, App.Fader, this); };
		// Each activation retries the relay only while it is not linked.
		Activated += (_, _) => { if (!App.Relay.Linked) { App.Relay.Reconnect(); App.Pair.Touch(); } };
	}

	#region Header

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
		// During a crossfade the outgoing track's title stays in the title line while the sub line
		// names the new one.
		TitleText.Text = Player.EndingTrack?.Title ?? track?.Title ?? "재생 중인 곡 없음";
		TitleText.SetResourceReference(TextBlock.ForegroundProperty, track is null ? "SecondaryBrush" : "TextBrush");

		Eq.Visibility = track is null ? Visibility.Collapsed : Visibility.Visible;
		Eq.Playing = Player.IsPlaying && !Player.IsFadingOut;

		string text; bool big = true;
		var color = Palette.Brush("SecondaryBrush");
		// The first matching state wins, so order matters: a crossfade into the next track
		// outranks a resume offer, which outranks fade-out, voiceover, loop, cue and upcoming.
		if (Player.EndingTrack is not null && track is not null) { text = "다음 곡 시작됨 · " + track.Title; color = Palette.Brush("AccentBrush"); }
		else if (Player.ResumeOffered && track is not null) { text = "이어서 " + Formats.Time(Player.Clock.Position) + "부터 · Space"; color = Palette.Brush("AccentBrush"); }
		else if (Player.IsFadingOut) { text = "페이드아웃 중 · " + (ui.Locked ? "Space" : "F") + " 다시 누르면 취소"; color = Palette.Brush("OrangeBrush"); }
		else if (Player.VoiceoverActive) { text = $"{(Pads.AnyPlaying ? "효과음 " : "")}보이스오버 {Player.BackgroundDb:0} dB · D 다시 누르면 원래대로"; color = Palette.Brush("OrangeBrush"); }
		else if (Player.IsPlaying && Player.IsLooping) { text = "구간 반복 중 · \\ 누르면 반복 없애기"; color = Palette.Brush("PurpleBrush"); }
		else if (Player.Cued is { } c) { text = c.Equals(track) ? "대기 · Space 누르면 시작" : "대기: " + c.Title + " · Space"; color = Palette.Brush("OrangeBrush"); }
		else if (Player.Mode != PlayMode.Track && Player.Upcoming is { } up && track is not null) { text = (Player.EndsHere(track) ? "끝나면 멈춤 · 다음  " : "다음  ") + up.Title; big = false; color = Player.EndsHere(track) ? Palette.Brush("OrangeBrush") : color; }
		else { big = false; text = track?.Group ?? (Lib.Playlists.Count == 0 ? "곡이나 폴더를 창에 끌어다 놓으세요" : "곡을 두 번 누르거나 Space"); }

		// Only prominent states are sent to the console; the quiet "next" and hint lines pass
		// null.
		UpdateConsole(big ? text : null, color);

		SubText.Text = text;
		SubText.Foreground = color;

		var memo = track is null ? null : Player.Note(track.Path);
		// A single space rather than empty keeps the memo line's height so the layout does not
		// jump; Hidden rather than Collapsed serves the same purpose.
		MemoText.Text = memo is null ? " " : "📝 " + memo;
		MemoText.Visibility = memo is null ? Visibility.Hidden : Visibility.Visible;

		bool showArtwork = ui.ShowArtwork && track is not null, showVideo = ui.Console && track is not null && video is not null;
		TitleButton.Visibility = showArtwork ? Visibility.Collapsed : Visibility.Visible;
		ArtworkButton.Visibility = showArtwork ? Visibility.Visible : Visibility.Collapsed;
		ConsoleVideo.Visibility = showVideo ? Visibility.Visible : Visibility.Collapsed;
		// The wide frame appears either for a video in place of artwork on the normal view, or for
		// the console video; in both cases it replaces the square artwork box.
		var wideFrame = (showArtwork && video is not null && !ui.Console) || showVideo;
		VideoBox.Visibility = wideFrame ? Visibility.Visible : Visibility.Collapsed;
		ArtworkBox.Visibility = wideFrame ? Visibility.Collapsed : Visibility.Visible;
		VideoGlyph.Visibility = track is not null && video is not null ? Visibility.Visible : Visibility.Collapsed;
		TitleButton.ToolTip = video is not null ? "누르면 영상" : "누르면 앨범 표지";
		// The feed only decodes while its frame is visible.
		if (video is not null) video.Active = wideFrame;
		if (wideFrame)
		{
			// Start is guarded so a running timer is not restarted on every header refresh.
			if (!videoTimer.IsEnabled) videoTimer.Start();
		}
		else videoTimer.Stop();
	}
	Track? followed; long footerAt;

	async void LoadVideo()
	{
		var track = Player.Current;
		// Equals rather than == so two nulls count as the same; with no track and no feed nothing
		// is torn down again.
		if (Equals(track, videoFor)) return;
		videoFor = track;
		// The old feed is dropped before the new one opens, so the header never shows a feed that
		// belongs to a previous track.
		video?.Dispose(); video = null;
		// Refreshes the header with no feed, which hides the video frame and stops the video timer
		// until the new feed arrives.
		UpdateHeader();
		if (track is null || !Formats.IsVideo(track.Path)) return;

		var opened = await Task.Run(() => VideoFeed.Open(track.Path, 480));
		if (opened is null) return;
		// The feed was opened off the UI thread, so the track may have changed meanwhile; a stale
		// feed is disposed here rather than shown, otherwise it would leak and play the wrong
		// picture.
		if (!Equals(track, videoFor)) { opened.Dispose(); return; }
		video = opened;

		// A fresh bitmap sized to this feed, since a different video may have other dimensions;
		// videoSeen restarts so the first frame of the new feed is taken.
		videoSeen = 0;
		videoBitmap = new WriteableBitmap(opened.Width, opened.Height, 96, 96, PixelFormats.Bgr32, null);
		VideoImage.Source = videoBitmap;
		VideoImage.LayoutTransform = opened.Rotation == 0 ? Transform.Identity : new RotateTransform(opened.Rotation);
		ConsoleVideoImage.Source = videoBitmap; ConsoleVideoImage.LayoutTransform = VideoImage.LayoutTransform;
		// The console thumbnail is 58 units tall-equivalent, scaled by the same clamped aspect.
		ConsoleVideo.Width = 58 * Math.Clamp(opened.Aspect, 0.5, 2.4);
		// Aspect is clamped to 0.5–2.4 so extreme files cannot make the box huge or a sliver.
		// Landscape is capped at 168 high and 300 wide: at aspect 16/9 the height is min(168,
		// 168.75) = 168, width about 298.7. Portrait is fixed at 200 high, so aspect 0.5 gives 100
		// wide.
		var aspect = Math.Clamp(opened.Aspect, 0.5, 2.4);
		double height = aspect >= 1 ? Math.Min(168, 300 / aspect) : 200;
		VideoBox.Width = height * aspect; VideoBox.Height = height;
		VideoBox.Clip = new RectangleGeometry(new Rect(0, 0, height * aspect, height), 14, 14);
		// The new feed starts at the player's current position and play state so picture and audio
		// line up from the first frame.
		opened.SetClock(Player.Clock.Position, Player.IsPlaying);
		UpdateHeader();
	}

	async void LoadArtwork()
	{
		var track = Player.Current;
		// Skips reloading when the same track is already shown, and keeps the last cover when
		// nothing is playing.
		if (track is null || track.Equals(artworkFor)) return;
		artworkFor = track;
		var result = await Artwork.LoadAsync(track);
		// Artwork loads asynchronously; if playback moved on meanwhile, the result is discarded so
		// the old cover does not overwrite the new track's.
		if (!track.Equals(Player.Current)) return;
		ArtworkBrush.ImageSource = result.Item1;
	}
	#endregion Header

	void AlertBanner_Click(object sender, RoutedEventArgs e)
	{
		// Only alerts marked for it open the output settings; every alert is dismissed on click.
		if (engine.Output.Alert is { OpensOutput: true }) App.ShowSettings("output");
		engine.Output.DismissAlert();
	}

	void HoldingBadge_Click(object sender, RoutedEventArgs e) => engine.Output.Exclusive = false;

	void RemoteBadge_Click(object sender, RoutedEventArgs e)
	{
		// A second click on the badge closes the popup instead of rebuilding it.
		if (RemotePopup.IsOpen) { RemotePopup.IsOpen = false; return; }
		RemotePopup.Child = BuildRemotePanel();
		RemotePopup.IsOpen = true;
	}

	/// <summary>
	/// Remote problems count only while remote is enabled, and a failed relay only while phones are
	/// allowed.
	/// </summary>
	static bool RemoteTrouble =>
		(App.Remote.Enabled && App.Remote.Problem is not null)
		|| (App.Remote.PhoneAllowed && App.Relay?.Link == RemoteRelay.LinkState.Failed);

	void UpdateRemoteBadge()
	{
		var remote = App.Remote;
		RemoteBadge.Visibility = remote.AnyOn ? Visibility.Visible : Visibility.Collapsed;
		// The popup closes with the badge so it is not left floating over nothing.
		if (!remote.AnyOn) RemotePopup.IsOpen = false;
		RemoteGlyph.SetResourceReference(TextBlock.ForegroundProperty, RemoteTrouble ? "OrangeBrush" : "GreenBrush");
		RemoteBadge.ToolTip = (remote.Enabled ? remote.Problem : null) ?? "원격 조작을 받는 중이에요";
		if (RemotePopup.IsOpen) RemotePopup.Child = BuildRemotePanel();
	}

	void FlashRemoteBadge()
	{
		// Flashing is skipped while the badge is hidden.
		if (RemoteBadge.Visibility != Visibility.Visible) return;
		var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
		var pop = new DoubleAnimation(1.3, 1, TimeSpan.FromSeconds(0.6)) { EasingFunction = ease };
		RemoteScale.BeginAnimation(ScaleTransform.ScaleXProperty, pop);
		RemoteScale.BeginAnimation(ScaleTransform.ScaleYProperty, pop);
		var glow = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(0.6)) { EasingFunction = ease };
		RemoteGlyph.BeginAnimation(OpacityProperty, glow);
		// An open popup is rebuilt so it shows the activity that caused the flash.
		if (RemotePopup.IsOpen) RemotePopup.Child = BuildRemotePanel();
	}

	public void AttachFader(FaderStart f)
	{
		f.PropertyChanged += (_, e) =>
		{
			// A new fader value only flashes the badge; state changes redraw it; level or mixer
			// changes touch only an open popup.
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
	/// Any phase other than idle or live shows orange.
	/// </summary>
	static string FaderBrush => App.Fader.Phase switch
	{
		FaderStart.FaderPhase.Idle => "SecondaryBrush",
		FaderStart.FaderPhase.Live => "GreenBrush",
		_ => "OrangeBrush",
	};

	void UpdateFaderBadge()
	{
		var fader = App.Fader;
		// Returns early when no fader is set.
		if (fader is null) return;
		FaderBadge.Visibility = fader.Enabled ? Visibility.Visible : Visibility.Collapsed;
		if (!fader.Enabled) FaderPopup.IsOpen = false;
		FaderGlyph.SetResourceReference(TextBlock.ForegroundProperty, FaderBrush);
		FaderBadge.ToolTip = "페이더 스타트 · " + fader.StatusText;
		if (FaderPopup.IsOpen) FaderPopup.Child = BuildFaderPanel();
	}

	void FlashFaderBadge()
	{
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
