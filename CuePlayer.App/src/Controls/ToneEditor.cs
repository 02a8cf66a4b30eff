/*
 * A WPF panel that edits a TrackTone through the get and set delegates it is given, with an EQ
 * page and a dynamics page switched by two tab buttons. Each switch, number box and slope button
 * adds an action to the sync list, and every graph goes into the graphs list. An edit goes through
 * Change, which sanitizes and stores the tone and then runs Sync to push the stored tone back into
 * all of them. While loaded, a render hook throttled to about 15 ms drains telemetry samples from
 * source, runs them through one shared MonitorDsp and hands the band levels to every graph. Hiding
 * or unloading releases the feed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CuePlayer.Core.Audio;

namespace CuePlayer.App.Controls;

public sealed class ToneEditor : StackPanel
{
	/// <summary>
	/// get returns the stored tone, set stores a new one, and source may return null when there is
	/// no telemetry to show.
	/// </summary>
	private readonly Func<TrackTone> get;
	private readonly Action<TrackTone> set;
	private readonly Func<ToneTelemetry?> source;
	/// <summary>
	/// Run by Sync in the order they were added, each one taking the tone just read from get.
	/// </summary>
	private readonly List<Action<TrackTone>> sync = [];
	/// <summary>
	/// Holds the large graphs and the small header graphs alike, and all of them get the same tone,
	/// redraws and meter data.
	/// </summary>
	private readonly List<ToneGraph> graphs = [];
	/// <summary>
	/// One processor is shared by every graph, so Tick resets it whenever the feed or sample rate
	/// changes; otherwise filter state from the old stream would carry over.
	/// </summary>
	private readonly MonitorDsp dsp = new(false, true);
	private readonly Stopwatch clock = Stopwatch.StartNew();
	/// <summary>
	/// last is the previous Tick time, used for the frame delta. lastSample is when samples last
	/// arrived, used for the 0.2 s hold. lastRate is the rate the DSP state belongs to.
	/// </summary>
	private double last, lastSample, lastRate;
	/// <summary>
	/// The telemetry object currently enabled, compared by reference with source() on every tick.
	/// </summary>
	private ToneTelemetry? feed;
	/// <summary>
	/// syncing stops switch callbacks from writing back while Sync sets them. rendering records
	/// whether OnRendering is subscribed, so a repeated Loaded does not add it twice.
	/// </summary>
	private bool syncing, rendering;
	/// <summary>
	/// 0 is the EQ page and 1 is dynamics. The reset button also passes tab == 0 to Resetting at
	/// click time.
	/// </summary>
	private int tab;
	private readonly StackPanel eq = new();
	private readonly StackPanel dynamics = new();
	private double lastRender;

	/// <summary>
	/// initialTab is passed straight to the local SelectTab. previewHover reaches only the main EQ
	/// graph.
	/// </summary>
	public ToneEditor(Func<TrackTone> get, Action<TrackTone> set, Func<ToneTelemetry?> source, int initialTab = 0, int? previewHover = null)
	{
		this.get = get; this.set = set; this.source = source;
		Width = 517;
		var title = new Grid { Height = 28, Margin = new(0, 0, 0, 12) };
		title.ColumnDefinitions.Add(new() { Width = new(180) });
		title.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		title.ColumnDefinitions.Add(new());
		title.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		var reset = Ui.Button("처음값", () => Change(get().Resetting(tab == 0)), true, "Outline");
		reset.Background = Brushes.Transparent; reset.BorderThickness = new(0); reset.Padding = new(0); reset.VerticalAlignment = VerticalAlignment.Center;
		TextSize.Fs((TextBlock)reset.Content, 11); ((TextBlock)reset.Content).Foreground = Palette.Brush("SecondaryBrush");
		Grid.SetColumn(reset, 3); title.Children.Add(reset);
		var modes = new UniformGrid { Columns = 2 };
		var eqButton = TabButton("EQ"); var dynButton = TabButton("다이내믹");
		modes.Children.Add(eqButton); modes.Children.Add(dynButton);
		title.Children.Add(new Border { Child = modes, Height = 26, Padding = new(2), CornerRadius = new(13), Background = Palette.Brush("ChipBrush") });
		var apply = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) };
		Header(apply, "EQ 적용", t => t.EqEnabled, (t, v) => t with { EqEnabled = v }, compact: true);
		Grid.SetColumn(apply, 1);
		title.Children.Add(apply);
		Children.Add(title);

		// This local function shadows the static SelectTab(Button, bool), which is why that one is
		// called with the ToneEditor prefix.
		void SelectTab(int selected)
		{
			tab = selected;
			eq.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
			dynamics.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
			// The EQ enable switch only shows on the EQ page.
			apply.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
			ToneEditor.SelectTab(eqButton, tab == 0); ToneEditor.SelectTab(dynButton, tab == 1);
			// Any running fade is cleared and opacity is set to 1 first, so an interrupted fade
			// cannot leave the page dim when Animate is false.
			var page = tab == 0 ? eq : dynamics; page.BeginAnimation(OpacityProperty, null); page.Opacity = 1;
			if (Animate) page.BeginAnimation(OpacityProperty, new DoubleAnimation(0.3, 1, TimeSpan.FromSeconds(0.15)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
			foreach (var graph in graphs) graph.Redraw();
		}

		Graph(eq, 0, 230, previewHover);
		var bands = new UniformGrid { Columns = 5, Margin = new(-3, 10, -3, 0) };
		var high = new StackPanel();
		Header(high, "HP", t => t.LowCut, (t, v) => t with { LowCut = v });
		Number(high, "", "Hz", t => t.LowCutFrequency, (t, v) => t with { LowCutFrequency = v }, 1, 20, 300);
		var slopes = new UniformGrid { Columns = 3, Margin = new(0, 5, 0, 0) };
		// Each button captures its own slope. The sync action highlights only the one equal to the
		// stored LowCutSlope, so a stored slope other than 12, 18 or 24 highlights none.
		foreach (var slope in new[] { 12, 18, 24 })
		{
			var button = Ui.Button(slope.ToString(), () => Change(get() with { LowCutSlope = slope }), true, "Outline");
			button.Padding = new(0); button.MinWidth = 0; button.Height = 20; button.BorderThickness = new(0);
			TextSize.Fs((TextBlock)button.Content, 9);
			sync.Add(t => button.Background = t.LowCutSlope == slope ? Palette.Brush("StrokeBrush") : Brushes.Transparent);
			slopes.Children.Add(button);
		}
		high.Children.Add(slopes);
		high.Children.Add(Ui.Text("dB/oct", 10, "SecondaryBrush"));
		bands.Children.Add(Card(high, 126, 8, true));
		for (var i = 0; i < 4; i++)
		{
			// The loop variable i is shared across iterations, so the lambdas below capture this
			// copy. Otherwise all of them would see 4.
			var band = i;
			var section = new StackPanel();
			var title2 = Ui.Text("●  " + ToneGraph.Names[band], 10, "TextBrush", bold: true);
			title2.Foreground = new SolidColorBrush(ToneGraph.BandColors[band]); title2.Height = 20;
			section.Children.Add(title2);
			Number(section, "", "Hz", t => t.Frequency(band), (t, v) => t.Band(band, frequency: v), 1, 20, 20000);
			// dB uses step 0.1 over −12 to 12, and it is the only band value created with snap
			// set.
			Number(section, "", "dB", t => t.Db(band), (t, v) => t.Band(band, db: v), 0.1, -12, 12, true);
			// Only the two middle bands (1 and 2) get a Q control; bands 0 and 3 show a Shelf
			// label instead.
			if (band is 1 or 2) Number(section, "", "Q", t => t.Q(band), (t, v) => t.Band(band, q: v), 0.1, 0.3, 6);
			else section.Children.Add(TextSize.Fs(new TextBlock { Text = "Shelf", Foreground = Palette.Brush("SecondaryBrush"), Margin = new(0, 5, 0, 0) }, 11));
			bands.Children.Add(Card(section, 126, 8, true));
		}
		eq.Children.Add(bands);
		var footer = new DockPanel { Margin = new(0, 8, 0, 0) };
		var hint = Ui.Text("끌기 Hz · dB   Alt / 휠 Q   두 번 클릭 0 dB", 9, "SecondaryBrush");
		DockPanel.SetDock(hint, Dock.Bottom); footer.Children.Add(hint);
		var mono = new StackPanel { Width = 120 };
		Header(mono, "Mono Sum", t => t.Mono, (t, v) => t with { Mono = v });
		footer.Children.Add(mono);
		eq.Children.Add(footer);
		var processors = new UniformGrid { Columns = 2 };
		processors.Children.Add(DynamicsCard(true));
		processors.Children.Add(DynamicsCard(false));
		dynamics.Children.Add(processors);
		Children.Add(eq); Children.Add(dynamics);

		eqButton.Click += (_, _) => SelectTab(0); dynButton.Click += (_, _) => SelectTab(1);
		// A value other than 0 or 1 collapses both pages and the EQ switch.
		SelectTab(initialTab);
		// The flag check keeps a second Loaded, for example after the control is re-parented, from
		// adding a second handler.
		Loaded += (_, _) => { if (!rendering) { rendering = true; CompositionTarget.Rendering += OnRendering; } };
		Unloaded += (_, _) => Stop();
		// This first Sync fills every control and graph from the stored tone.
		Sync();
	}

	/// <summary>
	/// Static, so it switches the tab fade on or off for every editor at once.
	/// </summary>
	public static bool Animate = true;

	/// <summary>
	/// The template is a rounded Border whose background is template-bound to the button, so the
	/// static SelectTab can recolour a tab by setting Background alone.
	/// </summary>
	private static Button TabButton(string title)
	{
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
		border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
		content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
		border.AppendChild(content);
		return new Button { Content = Ui.Text(title, 12), Cursor = Cursors.Hand, Focusable = false, Template = new(typeof(Button)) { VisualTree = border } };
	}

	private static void SelectTab(Button button, bool selected)
	{
		// Selected tabs use translucent white (alpha 40) on the dark theme and solid white
		// otherwise. Unselected tabs are transparent.
		button.Background = selected ? Palette.Current == AppTheme.Dark ? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)) : Brushes.White : Brushes.Transparent;
		var text = (TextBlock)button.Content; text.Foreground = Palette.Brush(selected ? "TextBrush" : "SecondaryBrush"); text.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
	}

	/// <summary>
	/// Raised cards use the fixed EQ card colour. Others use the Well colour of the theme that is
	/// current when the card is built.
	/// </summary>
	private static Border Card(UIElement content, double height, int padding, bool raised = false) => new()
	{
		Child = content, Height = height, Padding = new(padding), Margin = new(3, 0, 3, 0), CornerRadius = new(8),
		Background = new SolidColorBrush(raised ? MonitorColors.EqCard : MonitorColors.For(Palette.Current).Well)
	};

	/// <summary>
	/// comp true builds the compressor card, with header graph mode 3 and main graph mode 1. false
	/// builds the gate card, with header graph mode 4 and main graph mode 2.
	/// </summary>
	private UIElement DynamicsCard(bool comp)
	{
		var section = new StackPanel();
		Header(section, comp ? "Comp" : "Gate", t => comp ? t.CompEnabled : t.GateEnabled, (t, v) => comp ? t with { CompEnabled = v } : t with { GateEnabled = v }, grMode: comp ? 3 : 4);
		Graph(section, comp ? 1 : 2, 196);
		var values = new UniformGrid { Columns = 2, Margin = new(0, 10, 0, 0) };
		if (comp)
		{
			Number(values, "Threshold", "dB", t => t.CompThreshold, (t, v) => t with { CompThreshold = v }, 0.1, -40, 0);
			Number(values, "Ratio", ":1", t => t.CompRatio, (t, v) => t with { CompRatio = v }, 0.1, 1.5, 10);
			Number(values, "Attack", "ms", t => t.CompAttack, (t, v) => t with { CompAttack = v }, 1, 1, 100);
			Number(values, "Release", "ms", t => t.CompRelease, (t, v) => t with { CompRelease = v }, 1, 20, 1000);
			Number(values, "Knee", "dB", t => t.CompKnee, (t, v) => t with { CompKnee = v }, 0.1, 0, 12);
			Number(values, "Makeup", "dB", t => t.CompMakeup, (t, v) => t with { CompMakeup = v }, 0.1, 0, 12);
		}
		else
		{
			Number(values, "Threshold", "dB", t => t.GateThreshold, (t, v) => t with { GateThreshold = v }, 0.1, -80, -20);
			Number(values, "Range", "dB", t => t.GateRange, (t, v) => t with { GateRange = v }, 0.1, -80, 0);
			Number(values, "Attack", "ms", t => t.GateAttack, (t, v) => t with { GateAttack = v }, 0.1, 0.1, 10);
			Number(values, "Hold", "ms", t => t.GateHold, (t, v) => t with { GateHold = v }, 1, 0, 500);
			Number(values, "Release", "ms", t => t.GateRelease, (t, v) => t with { GateRelease = v }, 1, 20, 1000);
		}
		section.Children.Add(values);
		var card = Card(section, 410, 12);
		// When a processor is off its values dim to 0.55 opacity, but they stay editable.
		sync.Add(t => values.Opacity = comp ? t.CompEnabled ? 1 : 0.55 : t.GateEnabled ? 1 : 0.55);
		return card;
	}

	/// <summary>
	/// set gets the sanitized tone, and Sync then reads back through get, so the controls show what
	/// was stored rather than the raw input.
	/// </summary>
	private void Change(TrackTone t)
	{
		set(t.Sanitized());
		Sync();
	}

	/// <summary>
	/// The finally block clears syncing even if a sync action throws, so later switch clicks are
	/// not ignored.
	/// </summary>
	public void Sync()
	{
		syncing = true;
		try
		{
			var t = get(); foreach (var action in sync) action(t);
			foreach (var graph in graphs) { graph.Tone = t; graph.Redraw(); }
		}
		finally { syncing = false; }
	}

	/// <summary>
	/// With grMode or compact, the switch sits in column 1 right after the name and any mini graph
	/// sits in column 3. Otherwise a star column 1 pushes the switch into column 2 at the right.
	/// The name text has no column set, so it lands in column 0.
	/// </summary>
	private void Header(Panel panel, string name, Func<TrackTone, bool> read, Func<TrackTone, bool, TrackTone> write, int grMode = 0, bool compact = false)
	{
		var grid = new Grid { Height = 25 };
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new() { Width = grMode > 0 || compact ? GridLength.Auto : new(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new() { Width = grMode > 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		if (grMode > 0)
		{
			var mini = new ToneGraph { Mode = grMode, Width = 68, Height = 20, HorizontalAlignment = HorizontalAlignment.Right };
			graphs.Add(mini); Grid.SetColumn(mini, 3); grid.Children.Add(mini);
		}
		// The callback is ignored while syncing, because setting IsChecked from a sync action
		// would otherwise call Change again.
		var toggle = Ui.Switch(read(get()), v => { if (!syncing) Change(write(get(), v)); });
		toggle.LayoutTransform = new ScaleTransform(0.75, 0.75); toggle.Margin = new(grMode > 0 || compact ? 8 : 0, 0, 0, 0);
		Grid.SetColumn(toggle, grMode > 0 || compact ? 1 : 2);
		grid.Children.Add(toggle);
		grid.Children.Add(Ui.Text(name, 11, "TextBrush", !compact));
		panel.Children.Add(grid);
		sync.Add(t => toggle.IsChecked = read(t));
	}

	private void Number(Panel panel, string label, string unit, Func<TrackTone, double> read, Func<TrackTone, double, TrackTone> write, double step = .1, double min = -100000, double max = 100000, bool snap = false)
	{
		// A labelled field gets a caption and a 12 px bottom gap. An unlabelled one gets 5 px.
		var column = new StackPanel { Margin = new(0, 0, 0, label.Length > 0 ? 12 : 5) };
		if (label.Length > 0) column.Children.Add(Ui.Text(label, 10, "SecondaryBrush"));
		var number = new ToneNumber(() => read(get()), v => Change(write(get(), v)), unit, step, min, max, snap);
		sync.Add(_ => number.Sync()); column.Children.Add(number); panel.Children.Add(column);
	}

	private void Graph(Panel panel, int mode, double height, int? hover = null)
	{
		// Edits made by dragging the graph go through Change, the same as edits in the number
		// boxes.
		var graph = new ToneGraph { Height = height, Mode = mode, Changed = Change, PreviewHover = hover };
		graphs.Add(graph); panel.Children.Add(graph);
	}

	private void Tick()
	{
		// While hidden, the feed is released and its Enabled flag is cleared, so no samples are
		// requested.
		if (!IsVisible) { ReleaseFeed(); return; }
		var telemetry = source();
		var now = clock.Elapsed.TotalSeconds;
		// Delta is kept between 1/240 s and 0.25 s. For example, the first tick at 5 s after start
		// gives 0.25, and a 60 Hz frame gives about 0.0167 unchanged.
		var delta = Math.Clamp(now - last, 1 / 240.0, .25); last = now;
		if (telemetry != feed)
		{
			ReleaseFeed();
			feed = telemetry;
			// Samples already queued in the new feed are drained and thrown away, so the meters
			// start from fresh audio.
			telemetry?.Drain(); dsp.Reset(); lastSample = 0;
		}
		// Enabled is set again on every tick, not only when the feed changes.
		if (feed != null) feed.Enabled = true;
		var samples = feed?.Drain() ?? [];
		if (samples.Length > 0 && feed != null)
		{
			lastSample = now;
			var rate = Volatile.Read(in feed.Rate);
			// A rate change resets the DSP, because its state belongs to the old rate.
			if (rate != lastRate) { dsp.Reset(); lastRate = rate; }
			var l = new float[samples.Length]; var r = new float[samples.Length];
			for (var i = 0; i < samples.Length; i++) { l[i] = samples[i].L; r[i] = samples[i].R; }
			var frame = dsp.Process(l, r, l.Length, rate, delta, null);
			foreach (var graph in graphs) { graph.Bands = frame.Bands; graph.BandPeaks = frame.BandPeaks; graph.Latest = samples[^1]; graph.Rate = rate; }
		}
		else if (feed == null || now - lastSample > .2)
		{
			// Meters keep their last values through gaps of up to 0.2 s. After that, or with no
			// feed, they are cleared.
			foreach (var graph in graphs) { graph.Bands = []; graph.BandPeaks = []; graph.Latest = null; }
		}
		// Only visible graphs advance a frame, though all of them received the data.
		foreach (var graph in graphs) if (graph.IsVisible) graph.Frame();
	}

	private void ReleaseFeed()
	{
		// Enabled is cleared before the reference is dropped, so the old telemetry object is not
		// left enabled.
		if (feed != null) feed.Enabled = false;
		feed = null;
		foreach (var graph in graphs) { graph.Bands = []; graph.BandPeaks = []; graph.Latest = null; }
	}

	private void OnRendering(object? sender, EventArgs e)
	{
		var now = clock.Elapsed.TotalSeconds;
		// This throttles Tick to at most about 66 per second. At 60 Hz every frame (16.7 ms)
		// passes, while at 144 Hz (6.9 ms) about one frame in three runs.
		if (now - lastRender < 0.015) return;
		lastRender = now;
		Tick();
	}

	/// <summary>
	/// Stop can be called more than once. The flag makes only the first call unsubscribe, and
	/// ReleaseFeed runs every time.
	/// </summary>
	public void Stop() { if (rendering) { rendering = false; CompositionTarget.Rendering -= OnRendering; } ReleaseFeed(); }
}
