using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
namespace CuePlayer.Core;
/// <summary>
/// Talks to a digital mixer over UDP so the meters match the real faders. X32 and XAir
/// consoles use OSC; Wing carries its levels over its own binary protocol, and
/// <see cref="MixerProfile"/> keeps them apart. Searches for a console, then subscribes
/// to its meters and reads names, mutes, solos and the selected channel.
///
/// All work but receiving is done on the caller's thread through <see cref="Tick"/>;
/// the receive thread only reads the socket and queues what it accepts. Every send
/// is fire-and-forget, so a silent console simply times out and is looked for again.
/// </summary>
public sealed class MixerLink {
	public static readonly MixerLink Shared = new();
	public sealed record LocalNet(string Address, string Broadcast, string[] Hosts);
	public enum Client { Window, FaderStart }
	readonly HashSet<Client> clients = new();
	public IReadOnlyCollection<Client> Clients => clients;
	bool Viewing => clients.Contains(Client.Window);
	public void Retain(Client c) {
		var added = clients.Add(c);
		if (udp == null) { Start(); return; }
		// Setting lastRtaAsk to -100 makes the next tick ask for the selection at once when a
		// window starts viewing.
		if (c == Client.Window && added) { lastRtaAsk = -100; Changed?.Invoke(); }
	}
	public void Release(Client c) {
		if (!clients.Remove(c)) return;
		if (clients.Count == 0) { Stop(); return; }
		// When the last window goes away the selection state is dropped, as nothing but a window
		// asks for it.
		if (c == Client.Window) { Selected = null; rtaSource = selIdx = Detail = null; detailValues.Clear(); Changed?.Invoke(); }
	}
	public enum LinkStatus { Off, Searching, Connected, Lost, Failed }
	public LinkStatus Status { get; private set; } = LinkStatus.Off;
	/// <summary>The mixer the link is currently bound to, or null until one has been
	/// chosen during discovery. Callers use it for its model and its meter layout.</summary>
	public MixerInfo? Mixer { get; private set; }
	public List<MixerInfo> Found { get; } = new();
	/// <summary>The profile of the console bound to, which sets its strips, meter
	/// banks and protocol.</summary>
	public MixerProfile Profile { get; private set; } = MixerProfile.X32;

	/// <summary>
	/// Further addresses to probe that broadcast discovery would not reach.
	/// </summary>
	public List<(string Ip, int Port)> ExtraTargets { get; set; } = new();
	public List<(string Ip, int Port)> ExtraWingTargets { get; set; } = new();

	/// <summary>Whether discovery may also probe every host of each local segment.</summary>
	public bool SweepEnabled { get; set; } = true;

	/// <summary>Reads a saved preference by key.</summary>
	public Func<string, string?> Load { get; set; } = _ => null;
	/// <summary>Saves a preference by key; null clears it.</summary>
	public Action<string, string?> Save { get; set; } = (_, _) => { };

	const string HostKey = "mixerHost";
	const string NameKey = "mixerName";
	const string ModelKey = "mixerModel";

	/// <summary>
	/// The least number of values each subscribed meter bank must carry to be accepted.
	/// </summary>
	Dictionary<string, int> minCount = new();

	WingMeterLink? wing;
	byte[]? wingId;
	(string Ip, int Port)? peer;
	bool int16;
	int generation;
	readonly ConcurrentQueue<(int Gen, string Address, List<object> Args,
		string Host, int Port)> inbox = new();
	readonly Dictionary<string, (float[] Levels, long At)> latest = new();
	readonly object gate = new();
	readonly Queue<string> pendingQueries = new();
	/// <summary>Set while searching or lost, so discovery answers are accepted.</summary>
	bool discovering = true;
	HashSet<int> discoveryPorts = [X32Port, XAirPort];
	HashSet<int> wingPorts = [2222];
	volatile int readerFailed = -1;
	double lastRestart = -100;
	readonly Stopwatch clock = Stopwatch.StartNew();
	double lastScan = -100, lastSweep = -100, lastSubscribe = -100, lastNames = -100,
		lastPing = -100, lastWingStart = -100, lastWingRenew = -100, lastState = -100;
	const int MaxFound = 32;
	MixerStrip[] strips = MixerProfile.X32.Strips;
	/// <summary>
	/// Per strip: its name, and whether it is muted or soloed, as last reported.
	/// </summary>
	public string[] Names { get; private set; } = MixerProfile.X32.Strips.Select(_ => "").ToArray();
	public bool?[] Muted { get; private set; } = new bool?[MixerProfile.X32.Strips.Length];
	public bool?[] Soloed { get; private set; } = new bool?[MixerProfile.X32.Strips.Length];
	static double Ago(long at) => (Stopwatch.GetTimestamp() - at) / (double)Stopwatch.Frequency;
	Dictionary<string, List<int>> nameAt = new(), muteAt = new(), soloAt = new();

	/// <summary>The level reported for a strip with no current data.</summary>
	public const float StaleLevel = -999f;

	/// <summary>
	/// A frame that has not arrived for a second is stale rather than current.
	/// </summary>
	public const double StaleAfter = 1.0;

	float[]? Fresh(string address) =>
		latest.TryGetValue(address, out var l) && Ago(l.At) <= StaleAfter ? l.Levels : null;

	/// <summary>Seconds since this link was created.</summary>
	double Now => clock.Elapsed.TotalSeconds;

	/// <summary>Which mixer channel follows the selection, for its gate and compressor.</summary>
	public int? Detail { get; private set; }
	public MixerChannel Channel => MixerChannel.From(detailValues);
	readonly Dictionary<string, float> detailValues = new();
	double lastDetail = -100;
	int? rtaSource, selIdx;
	double rtaFrom;

	/// <summary>
	/// The OSC root of an X32 input channel strip, or null for any other strip.
	/// </summary>
	public string? ChannelPrefix(int strip) {
		if (Profile.Family != MixerFamily.X32 || strip < 0 || strip >= strips.Length
			|| strips[strip].Mute is not { } mute || !mute.StartsWith("/ch/")) return null;
		// Strips the trailing "/mix/on", so "/ch/05/mix/on" becomes "/ch/05".
		return mute[..^"/mix/on".Length];
	}

	/// <summary>
	/// Every time the detailed channel changes, so a late answer for a channel that
	/// has since been deselected is ignored by its own queries too.
	/// </summary>
	public int DetailGeneration { get; private set; }

	/// <summary>Which strip is selected on the console.</summary>
	public int? Selected { get; private set; }

	/// <summary>
	/// Which strip a console selection index refers to, or null when none does.
	/// </summary>
	public int? StripForSelIdx(int n) {
		int i = Array.FindIndex(strips, x => x.Sel == n);
		return i >= 0 ? i : null;
	}
	/// <summary>Select a strip (and so which channel RTA, comp and gate follow), or
	/// deselect. An X32 input channel is the only strip with a rack to fetch.</summary>
	public void Select(int? strip) {
		DetailGeneration++;
		detailValues.Clear();
		if (strip is { } st && ChannelPrefix(st) is not null) {
			Detail = st;
			rtaSource = selIdx = null;
			lastDetail = lastRtaAsk = -100; lastSubscribe = -100;
		} else Detail = null;
		Changed?.Invoke();
	}
	/// <summary>The followed channel's number on an X32, taken from its solo slot,
	/// or null.</summary>
	int? DetailChannel =>
		Profile.Family == MixerFamily.X32
			&& Detail is { } d && d < strips.Length
			&& strips[d].Solo is { } s && s is >= 1 and <= MaxFound ? s : null;

	/// <summary>The followed channel's level from the X32's /meters/1 bank. Null until
	/// fresh frames from a connected console have arrived.</summary>
	public float? DetailInput() {
		if (DetailChannel is not { } ch || Status != LinkStatus.Connected) return null;
		lock (gate) return Fresh("/meters/1") is { } l ? l[ch - 1] : null;
	}

	/// <summary>
	/// RTA source 0 follows the console's selection, so it matches when the selection index is this
	/// channel's, which is one less than its number.
	/// </summary>
	public bool RtaOnThis => DetailChannel is { } ch && rtaSource is { } src && (src == ch || (src == 0 && selIdx == ch - 1));
	public float[]? DetailRta() {
		if (!RtaOnThis || Status != LinkStatus.Connected) return null;
		lock (gate) {
			// Rejects an RTA frame older than the moment the selection or RTA source last changed,
			// so a spectrum captured for the previous channel is never shown for the new one.
			if (!latest.TryGetValue("/meters/15", out var l) || Ago(l.At) > StaleAfter
				|| l.Levels.Length < 100 || (Stopwatch.GetTimestamp() - l.At) / (double)Stopwatch.Frequency > Now - rtaFrom) return null;
			var levels = l.Levels[..100];
			return levels.Any(x => x > -120) ? levels : null;
		}
	}

	/// <summary>Gain reduction of the followed channel from /meters/1, never above zero.</summary>
	public (float Mono, float Stereo)? DetailReduction() {
		if (DetailChannel is not { } ch || Status != LinkStatus.Connected) return null;
		// In the /meters/1 bank the channel's own level sits at ch-1, its mono reduction at 31+ch
		// and its stereo reduction at 63+ch; channel 32 reads index 95, which is why the bank must
		// carry at least 96 values.
		lock (gate) return Fresh("/meters/1") is { } l ? (Math.Min(l[31 + ch], 0), Math.Min(l[63 + ch], 0)) : null;
	}
	/// <summary>Latest levels in dB, with -999 where the console sends nothing for a
	/// slot, and how long ago the newest frame was. <paramref name="buffer"/> is a
	/// caller-kept array handed back so the meter thread allocates nothing; it must
	/// be as long as the strip list, as the returned array then is the same one.</summary>
	public (float[] Levels, double Age) Levels(float[]? buffer = null) {
		// The caller's buffer is reused only if its length matches the strip count; after a
		// console change gives a new length, a fresh array comes back instead.
		var levels = buffer is not null && buffer.Length == strips.Length
			? buffer : new float[strips.Length];
		Array.Fill(levels, StaleLevel);
		if (udp == null || Status is not (LinkStatus.Connected or LinkStatus.Lost))
			return (levels, double.PositiveInfinity);
		lock (gate) {
			var frames = Profile.Streams.Select(Fresh).ToArray();
			for (var i = 0; i < strips.Length; i++)
				if (strips[i].Stream is var s && s < frames.Length && frames[s] is { } l
					&& strips[i].Index is var n && n < l.Length)
					levels[i] = l[n];
			return (levels, StreamAge());
		}
	}

	/// <summary>How long since the newest frame of any subscribed meter bank.</summary>
	double StreamAge() => Profile.Streams.Min(s =>
		latest.TryGetValue(s, out var l) ? Ago(l.At) : double.PositiveInfinity);


	public string? PreferredHost => Load(HostKey);

	/// <summary>Bind to one of the discovered consoles.</summary>
	public void Choose(MixerInfo m) => Connect(m);

	/// <summary>Aim at a typed address (IPv4, optionally with a port), persist it and
	/// search there. False when it does not parse, so nothing is probed on assumption.</summary>
	public bool Connect(string text) {
		if (ParseHost(text) is not var (ip, port)) return false;
		manual = (ip, port);
		Save(HostKey, port is { } p ? $"{ip}:{p}" : ip); Save(NameKey, null);
		Mixer = null; Detail = null; detailValues.Clear();
		wing?.Cancel(); wing = null;
		// Raising faderSession makes fader answers queued for the previous console be dropped by
		// TakeFader.
		lock (gate) { peer = null; wingId = null; latest.Clear(); faderSession++; }
		Status = LinkStatus.Searching; firstAnswer = null; Found.Clear(); lastScan = -100;
		if (udp == null) Start(); else { Tick(); Changed?.Invoke(); }
		return true;
	}

	/// <summary>Forget the chosen console and search again from scratch.</summary>
	public void Rescan() {
		manual = null; Mixer = null; Detail = null; Selected = null; detailValues.Clear(); pendingQueries.Clear();
		Array.Fill(Names, ""); Array.Fill(Muted, null); Array.Fill(Soloed, null);
		wing?.Cancel(); wing = null;
		lock (gate) { peer = null; wingId = null; latest.Clear(); faderSession++; }
		Status = udp == null ? LinkStatus.Off : LinkStatus.Searching;
		Found.Clear(); firstAnswer = null; lastScan = lastSweep = -100;
		if (udp == null) Start(); else { Tick(); Changed?.Invoke(); }
	}

	public static (string Host, int? Port)? ParseHost(string text) {
		var parts = text.Trim().Split(':');
		if (parts.Length is not (1 or 2)) return null;
		var o = parts[0].Split('.');
		if (o.Length != 4 || o.Any(d => d.Length == 0 || d.Length > 3 || !d.All(char.IsAsciiDigit) || int.Parse(d) > 255)) return null;
		var host = string.Join('.', o.Select(int.Parse));
		if (parts.Length != 2) return (host, null);
		if (!int.TryParse(parts[1], out var port) || port is <= 0 or > 65535) return null;
		return (host, port);
	}

	void Start() {
		if (udp != null) return;
		try {
			udp = new(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
			udp.Client.ReceiveTimeout = 500;
		} catch (SocketException) { Status = LinkStatus.Failed; Changed?.Invoke(); return; }
		// The generation is raised before the reader starts, so any leftover reader of an earlier
		// socket stops at its next datagram.
		var u = udp; var gen = ++generation;
		NewFaderSession();
		// A dedicated thread for the blocking receive.
		reader = new(() => Read(u, gen)) { IsBackground = true, Name = "mixer-meters" };
		reader.Start();
		lastScan = lastSweep = -100; firstAnswer = null; Found.Clear(); Mixer = null;
		Status = LinkStatus.Searching; Tick(); Changed?.Invoke();
	}

	void Stop() {
		generation++;
		var u = udp; udp = null; u?.Dispose();
		wing?.Cancel(); wing = null;
		lock (gate) { peer = null; wingId = null; latest.Clear(); faderSession++; }
		inbox.Clear(); faderInbox.Clear(); pendingQueries.Clear(); Mixer = null; Detail = null;
		Selected = null; detailValues.Clear(); Array.Fill(Names, ""); Array.Fill(Muted, null); Array.Fill(Soloed, null);
		Status = LinkStatus.Off; Changed?.Invoke();
	}
	/// <summary>When the first discovery answer arrived; after a short grace the best
	/// of the consoles found by then is picked.</summary>
	double? firstAnswer;
	public event Action? Changed;

	/// <summary>Bind to a console and rebuild the strip tables and meter
	/// subscriptions for its profile.</summary>
	void Connect(MixerInfo m) {
		Save(HostKey, m.Key); Save(NameKey, m.Name); Save(ModelKey, m.Model);
		Mixer = m; manual = null; Detail = Selected = null; rtaSource = selIdx = null; detailValues.Clear();
		Profile = MixerProfile.Of(m);
		strips = Profile.Strips;
		Names = new string[strips.Length]; Array.Fill(Names, "");
		Muted = new bool?[strips.Length]; Soloed = new bool?[strips.Length];
		pendingQueries.Clear();
		nameAt = new(); muteAt = new(); soloAt = new();
		for (var i = 0; i < strips.Length; i++) {
			if (strips[i].NameAddress is { } n) (nameAt.TryGetValue(n, out var all) ? all : nameAt[n] = new()).Add(i);
			if (strips[i].Mute is { } mu) (muteAt.TryGetValue(mu, out var all) ? all : muteAt[mu] = new()).Add(i);
			if (strips[i].SoloAddress is { } so) (soloAt.TryGetValue(so, out var all) ? all : soloAt[so] = new()).Add(i);
		}
		wing?.Cancel(); wing = null; lastWingStart = lastWingRenew = lastState = -100;
		// The least each meter bank must carry: enough for every strip that reads it.
		var minCount = new Dictionary<string, int>();
		for (var k = 0; k < Profile.Streams.Length; k++) {
			var address = Profile.Streams[k];
			// Each bank must reach the highest index any strip reads from it, plus one; a bank no
			// strip reads keeps the protocol minimum.
			var wanted = strips.Where(x => x.Stream == k).Select(x => x.Index + 1).DefaultIfEmpty(0).Max();
			minCount[address] = Math.Max(Osc.MeterMinCount.GetValueOrDefault(address), wanted);
		}
		if (Profile.Family == MixerFamily.X32) {
			// The followed channel's level and reduction come from /meters/1, its RTA
			// from /meters/15.
			minCount["/meters/1"] = 96;
			minCount["/meters/15"] = 100;
		}
		lock (gate) {
			// Resetting burstAt and otherFaders keeps moves seen on the previous console from
			// counting as a burst on this one.
			peer = (m.Host, m.Port); ++faderSession; otherFaders.Clear(); burstAt = default;
			wingId = m.Family == MixerFamily.Wing ? WingProto.NewId() : null;
			int16 = Profile.Int16; this.minCount = minCount; latest.Clear();
		}
		Status = LinkStatus.Connected;
		connectedAt = Now;
		lastSubscribe = lastNames = lastRtaAsk = lastFaderAsk = -100;
		Changed?.Invoke();
	}

	public const int X32Port = 10023, XAirPort = 10024;
	double connectedAt;
	(string Ip, int? Port)? manual;
	bool ticking;

	/// <summary>Runs the link's periodic work: handles queued answers, probes while
	/// searching, and keeps the subscriptions and queries of a bound console alive.</summary>
	public void Tick() {
		// Guards against re-entry, since Connect and Rescan call Tick while Changed handlers may
		// themselves call back into the link.
		if (ticking) return;
		ticking = true;
		try { TickCore(); } finally { ticking = false; }
	}

	void TickCore() {
		// A failed reader is restarted at most once every three seconds, and only when it failed
		// on the current socket's generation.
		if (readerFailed == generation && udp != null && Now - lastRestart >= 3) RestartSocket();
		var budget = Stopwatch.StartNew();
		// At most 500 answers and about 20 ms are spent per tick, so a flood of datagrams cannot
		// stall the caller's thread; the rest wait for the next tick.
		for (var n = 0; n < 500 && budget.ElapsedMilliseconds < 20 && inbox.TryDequeue(out var item); n++)
			if (item.Gen == generation) Received(item.Address, item.Args, item.Host, item.Port);
		if (udp == null) return;

		var ports = new HashSet<int> { X32Port, XAirPort };
		foreach (var (_, p) in ExtraTargets) ports.Add(p);
		if (manual?.Port is { } typedPort) ports.Add(typedPort);
		if (PreferredHost is { } saved && ParseHost(saved)?.Port is { } savedPort) ports.Add(savedPort);
		var wingSet = new HashSet<int> { 2222 };
		foreach (var (_, p) in ExtraWingTargets) wingSet.Add(p);
		int?[] named = [manual?.Port, PreferredHost is { } pref ? ParseHost(pref)?.Port : null];
		// A Wing's discovery port sits one below its OSC port, so every typed or saved port also
		// yields a Wing port one lower; a port of 1 is skipped so this never gives port 0.
		foreach (var p in named) if (p is > 1) wingSet.Add(p.Value - 1);
		lock (gate) {
			discovering = Status is LinkStatus.Searching or LinkStatus.Lost;
			discoveryPorts = ports;
			wingPorts = wingSet;
		}

		var now = Now;
		if (Status == LinkStatus.Searching) {
			if (now - lastScan >= 2) {
				lastScan = now;
				var sweep = SweepEnabled && now - lastSweep >= 15;
				if (sweep) lastSweep = now;
				Send("/xinfo", [], DiscoveryTargets(sweep));
				SendRaw(WingProto.Discovery, WingTargets(sweep));
			}
			// Waiting 0.8 s after the first answer lets other consoles on the segment reply as
			// well, so PickFound chooses among all of them.
			if (firstAnswer is { } first && now - first >= 0.8 && PickFound() is { } pick) Connect(pick);
			return;
		}
		if (Status is not (LinkStatus.Connected or LinkStatus.Lost) || Mixer is not { } m) return;
		List<(string Ip, int Port)> to = [(m.Host, m.Port)];

		if (Profile.Family == MixerFamily.Wing) {
			byte[]? id;
			lock (gate) id = wingId;
			if ((wing?.Failed ?? true) && now - lastWingStart >= 3 && id != null
				&& udp?.Client.LocalEndPoint is IPEndPoint local) {
				lastWingStart = lastWingRenew = now;
				wing?.Cancel();
				wing = new WingMeterLink(m.Host, m.Port - 1, local.Port, id);
			}
			if (now - lastWingRenew >= 2) { lastWingRenew = now; wing?.Renew(); }
		} else if (now - lastSubscribe >= 5) {
			lastSubscribe = now;
			foreach (var stream in Profile.Streams) Send("/meters", [stream], to);
			if (Detail is not null && Profile.Family == MixerFamily.X32) Send("/meters", ["/meters/1"], to);
			if (RtaOnThis) Send("/meters", ["/meters/15"], to);
			Send("/xremote", [], to);
		}
		if (Viewing && Profile.Family == MixerFamily.Wing && now - lastRtaAsk >= 0.5) {
			lastRtaAsk = now;
			Send("/$ctl/$stat/selidx", [], to);
		}
		if (Viewing && Profile.Family == MixerFamily.X32 && now - lastRtaAsk >= 0.5) {
			lastRtaAsk = now;
			Send("/-stat/selidx", [], to);
			if (Detail is not null) Send("/-stat/rtasource", [], to);
		}
		if (faderAddress is { } fader && FaderOnMixer && now - lastFaderAsk >= 1) {
			lastFaderAsk = now;
			Send(fader, [], to);
		}
		if (Detail is { } d && ChannelPrefix(d) is { } prefix && now - lastDetail >= 3) {
			lastDetail = now;
			foreach (var suffix in MixerChannel.Suffixes) Send(prefix + suffix, [], to);
		}

		// Names, mutes and solos are asked for again now and then, a few per tick.
		if (now - lastNames >= 15) {
			lastNames = lastState = now;
			pendingQueries.Clear();
			foreach (var address in strips.Select(s => s.NameAddress).Concat(strips.Select(s => s.Mute))
				.Concat(strips.Select(s => s.SoloAddress)).OfType<string>().Distinct().Order(StringComparer.Ordinal))
				pendingQueries.Enqueue(address);
		} else if (Profile.Family == MixerFamily.Wing && now - lastState >= 3) {
			lastState = now;
			var queued = pendingQueries.ToHashSet();
			foreach (var address in strips.Select(s => s.Mute).Concat(strips.Select(s => s.SoloAddress)).OfType<string>())
				if (queued.Add(address)) pendingQueries.Enqueue(address);
		}
		// Queries are sent 40 per tick at most, so a large console's full list of names, mutes and
		// solos goes out over several ticks instead of in one burst.
		for (var n = 0; n < 40 && pendingQueries.TryDequeue(out var query); n++) Send(query, [], to);

		double age;
		lock (gate) age = StreamAge();
		// Before any frame has arrived, four seconds after connecting count as silence; once
		// frames flow, three seconds without one does.
		var silent = double.IsFinite(age) ? age > 3 : now - connectedAt > 4;
		if (silent && Status == LinkStatus.Connected) { Status = LinkStatus.Lost; Changed?.Invoke(); }
		if (!silent && Status == LinkStatus.Lost) { Status = LinkStatus.Connected; Changed?.Invoke(); }
		if (Status != LinkStatus.Lost) return;
		if (now - lastPing >= 2) {
			lastPing = now;
			if (Profile.Family == MixerFamily.Wing) SendRaw(WingProto.Discovery, [(m.Host, m.Port - 1)]);
			else {
				Send("/xinfo", [], to);
				foreach (var stream in Profile.Streams) Send("/meters", [stream], to);
			}
		}
		if (now - lastScan >= 6) {
			lastScan = now;
			var sweep = SweepEnabled && now - lastSweep >= 20;
			if (sweep) lastSweep = now;
			Send("/xinfo", [], DiscoveryTargets(sweep));
			SendRaw(WingProto.Discovery, WingTargets(sweep));
		}
	}

	/// <summary>Applies one accepted answer on the tick's thread.</summary>
	void Received(string address, List<object> args, string host, int port) {
		if (address == "/xinfo") {
			var info = args.OfType<string>().ToList();
			if (info.Count < 3 || !MixerInfo.IsKnownModel(info[2])) return;
			var m = new MixerInfo(host, port, info[1], info[2], info.Count > 3 ? info[3] : "");
			var i = Found.FindIndex(f => f.Key == m.Key);
			if (i < 0) {
				if (Found.Count < MaxFound) { Found.Add(m); Changed?.Invoke(); }
			} else if (Found[i] != m) { Found[i] = m; Changed?.Invoke(); }
			if (Status != LinkStatus.Searching) return;
			if (manual is { } typed && typed.Ip == host && (typed.Port is null || typed.Port == port)) { Connect(m); return; }
			if (manual is null) {
				var saved = PreferredHost;
				if (m.Key == saved || saved != null && !saved.Contains(':') && saved == host) { Connect(m); return; }
				firstAnswer ??= Now;
			}
			return;
		}
		if (Mixer is not { } mixer || mixer.Host != host || mixer.Port != port) return;
		var changed = false;
		if (address == "/$ctl/$stat/selidx") {
			if (!Viewing || Profile.Family != MixerFamily.Wing || IntArg(args) is not { } n || n is < 0 or > 75) return;
			selIdx = n;
			var strip = StripForSelIdx(n);
			if (strip != Selected) { Selected = strip; Changed?.Invoke(); }
			return;
		}
		if (address is "/-stat/rtasource" or "/-stat/selidx" && args is { Count: >= 1 } && args[0] is int c) {
			if (!Viewing) return;
			var was = RtaOnThis;
			if (address == "/-stat/rtasource") rtaSource = c;
			else {
				selIdx = c;
				var strip = StripForSelIdx(c);
				if (strip != Selected) {
					Selected = strip;
					rtaFrom = Now;
					lastSubscribe = -100;
					// Select clears rtaSource and selIdx, so both are saved here and put back
					// afterwards, keeping the RTA tied to the source the console reported.
					var source = rtaSource;
					Select(strip);
					rtaSource = source;
					selIdx = c;
					Changed?.Invoke();
				}
			}
			// When the RTA starts or stops following this channel, the subscription is resent at
			// once so /meters/15 is requested or dropped.
			if (RtaOnThis != was) { lastSubscribe = -100; rtaFrom = Now; Changed?.Invoke(); }
			return;
		}
		if (Detail is { } d && ChannelPrefix(d) is { } prefix && address.StartsWith(prefix + "/")
			&& MixerChannel.Suffixes.Contains(address[prefix.Length..])) {
			var key = address[prefix.Length..];
			if (MixerChannel.Validate(key, args.FirstOrDefault()) is not { } value) return;
			if (!detailValues.TryGetValue(key, out var old) || old != value) { detailValues[key] = value; Changed?.Invoke(); }
			return;
		}
		var isMute = muteAt.TryGetValue(address, out var rows);
		if (isMute || soloAt.TryGetValue(address, out rows)) {
			if (IntArg(args) is not { } v || v is not (0 or 1)) return;
			// A mix/on of 0 means muted; a solo switch of 1 means soloed.
			var on = isMute && address.EndsWith("/mix/on") ? v == 0 : v == 1;
			foreach (var r in rows!) {
				var target = isMute ? Muted : Soloed;
				if (r < target.Length && target[r] != on) { target[r] = on; changed = true; }
			}
			if (changed) Changed?.Invoke();
			return;
		}
		if (!nameAt.TryGetValue(address, out var at) || args is not { Count: >= 1 } || args[0] is not string name
			|| Encoding.UTF8.GetByteCount(name) > 64) return;
		foreach (var r in at)
			if (r < Names.Length && Names[r] != name) { Names[r] = name; changed = true; }
		if (changed) Changed?.Invoke();
	}

	/// <summary>The first integer argument, or failing that the first float that holds
	/// a whole number of modest size.</summary>
	public static int? IntArg(List<object> args) {
		foreach (var a in args) if (a is int i) return i;
		foreach (var a in args)
			if (a is float f && float.IsFinite(f) && MathF.Round(f) == f && MathF.Abs(f) < 100000) return (int)f;
		return null;
	}

	/// <summary>The console last used, when exactly one found one carries its saved name
	/// (and model); otherwise the first X32-family console by address.</summary>
	MixerInfo? PickFound() {
		var saved = Load(NameKey);
		if (!string.IsNullOrEmpty(saved)) {
			var same = Found.Where(f => f.Name == saved
				&& (Load(ModelKey) is not { Length: > 0 } model || f.Model == model)).ToList();
			if (same.Count == 1) return same[0];
		}
		return Found.OrderBy(m => m.Family != MixerFamily.X32 ? 1 : 0)
			.ThenBy(m => IPAddress.TryParse(m.Host, out var a)
				? BitConverter.ToUInt32(Enumerable.Reverse(a.GetAddressBytes()).ToArray()) : uint.MaxValue)
			.FirstOrDefault();
	}

	/// <summary>Sends one OSC message to every target; long lists go out on the pool.</summary>
	void Send(string address, object[] args, List<(string Ip, int Port)> targets) {
		if (!Osc.AllowedToSend(address, args) || udp is not { } u) return;
		var data = Osc.Encode(address, args);
		// Lists of more than 16 targets, such as a sweep, are sent on the thread pool so the tick
		// does not block while hundreds of datagrams go out.
		if (targets.Count > 16) ThreadPool.QueueUserWorkItem(_ => SendAll(u, data, targets));
		else SendAll(u, data, targets);
	}

	/// <summary>Sends a raw datagram; only the Wing discovery probe is allowed.</summary>
	void SendRaw(byte[] data, List<(string Ip, int Port)> targets) {
		if (!data.AsSpan().SequenceEqual(WingProto.Discovery) || udp is not { } u) return;
		if (targets.Count > 16) ThreadPool.QueueUserWorkItem(_ => SendAll(u, data, targets));
		else SendAll(u, data, targets);
	}

	static void SendAll(UdpClient u, byte[] data, List<(string Ip, int Port)> targets) {
		for (var i = 0; i < targets.Count; i++) {
			if (!IPAddress.TryParse(targets[i].Ip, out var ip)) continue;
			try { u.Send(data, data.Length, new IPEndPoint(ip, targets[i].Port)); } catch (Exception) { }
			// Pauses 2 ms after every 64 datagrams, so a sweep of a /24 does not overrun the
			// socket's send buffer.
			if (i % 64 == 63) Thread.Sleep(2);
		}
	}

	/// <summary>What the interfaces say about where this machine lives, cached for a
	/// few seconds. Failure or silence is treated the same way by the caller: nothing
	/// is learnt, and discovery simply runs over whatever is already known.</summary>
	double netsAt = -100;
	List<LocalNet> nets = new();

	List<LocalNet> CachedNetworks() {
		// The Interlocked flag lets only one lookup run at a time; until it finishes, the previous
		// list is returned, which on the first call is empty.
		if (Now - netsAt >= 10 && Interlocked.Exchange(ref netsBusy, 1) == 0) {
			netsAt = Now;
			ThreadPool.QueueUserWorkItem(_ => { try { Volatile.Write(ref nets, LocalNetworks()); } catch (Exception) { } finally { Volatile.Write(ref netsBusy, 0); } });
		}
		return Volatile.Read(ref nets);
	}
	int netsBusy;

	/// <summary>Where an /xinfo probe goes: the typed or saved address, any extra
	/// targets, and while nothing was typed the broadcast of each local segment, with
	/// every host on it when sweeping.</summary>
	List<(string Ip, int Port)> DiscoveryTargets(bool sweep) {
		var hosts = new List<(string Ip, int? Port)>();
		if (manual is { } typed) hosts.Add(typed);
		if (manual is null && PreferredHost is { } saved && ParseHost(saved) is { } s) hosts.Add(s);
		var t = new List<(string Ip, int Port)>();
		foreach (var (host, port) in hosts) {
			if (port is { } named) t.Add((host, named));
			else { t.Add((host, X32Port)); t.Add((host, XAirPort)); }
		}
		// Explicit other ports the administrator has named are tried next to the
		// broadcast range rather than instead of it.
		t.AddRange(ExtraTargets);
		if (manual is null) {
			// Broadcast discovery runs only when no address was typed, so a typed address is
			// probed on its own.
			t.Add(("255.255.255.255", X32Port)); t.Add(("255.255.255.255", XAirPort));
			// The directed broadcast of each local segment, and with a sweep every host on it.
			foreach (var local in CachedNetworks()) { t.Add((local.Broadcast, X32Port)); t.Add((local.Broadcast, XAirPort)); if (sweep) foreach (var h in local.Hosts) { t.Add((h, X32Port)); t.Add((h, XAirPort)); } }
		}
		return t;
	}

	/// <summary>Same idea as <see cref="DiscoveryTargets"/> for the Wing protocol,
	/// whose discovery port sits one below its OSC port.</summary>
	List<(string Ip, int Port)> WingTargets(bool sweep) {
		var t = new List<(string Ip, int Port)>();
		var hosts = new List<(string Ip, int? Port)>();
		if (manual is { } typed) hosts.Add(typed);
		if (manual is null && PreferredHost is { } saved && ParseHost(saved) is { } s) hosts.Add(s);
		foreach (var (host, port) in hosts) {
			if (port is not { } named) { t.Add((host, 2222)); continue; }
			// A typed X32 or XAir port names an OSC console, so no Wing port is derived from it.
			if (named is X32Port or XAirPort) continue;
			if (named > 1) t.Add((host, named - 1));
		}
		t.AddRange(ExtraWingTargets);
		if (manual is null) {
			t.Add(("255.255.255.255", 2222));
			foreach (var local in CachedNetworks()) {
				t.Add((local.Broadcast, 2222));
				if (sweep) foreach (var h in local.Hosts) t.Add((h, 2222));
			}
		}
		return t;
	}
	/// <summary>The networks this machine is actually on, so a probe of the rest of
	/// their subnet can then be answered while every other site's private space is
	/// left alone. Only RFC 1918 addresses with a /8-to-/30 mask qualify; anything
	/// odder is reached instead by typing its address.</summary>
	public static List<LocalNet> LocalNetworks() {
		var nets = new List<LocalNet>();
		var seen = new HashSet<uint>();
		NetworkInterface[] all;
		try { all = NetworkInterface.GetAllNetworkInterfaces(); } catch (NetworkInformationException) { return nets; }
		foreach (var nic in all) {
			if (nic.OperationalStatus != OperationalStatus.Up
				|| nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
			UnicastIPAddressInformationCollection addresses;
			try { addresses = nic.GetIPProperties().UnicastAddresses; } catch (NetworkInformationException) { continue; }
			foreach (var u in addresses) {
				if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask is null) continue;
				var ip = U(u.Address); var mask = U(u.IPv4Mask);
				if (LocalNetOf(ip, mask) is not { } n) continue;
				// Segments are deduplicated by the same /24 unit that LocalNetOf sweeps, so two
				// addresses on one segment do not produce the same host list twice.
				if (seen.Add(ip & (BitOperations.PopCount(mask) < 24 ? 0xFFFFFF00u : mask))) nets.Add(n);
			}
		}
		return nets;
	}
	/// <summary><paramref name="ip"/> and <paramref name="mask"/> are big-endian IPv4
	/// values (192.168.1.5 is 0xC0A80105). Below /24 only the address's own /24 is
	/// swept, so a wide mask does not turn into thousands of probes.</summary>
	public static LocalNet? LocalNetOf(uint ip, uint mask) {
		var bits = BitOperations.PopCount(mask);
		// The three RFC 1918 ranges tested on the high bits: 10/8, 172.16/12 (172*16+1 is the top
		// 12 bits of 172.16) and 192.168/16 (192*256+168 is its top 16 bits).
		var rfc1918 = ip >> 24 == 10 || ip >> 20 == 172 * 16 + 1 || ip >> 16 == 192 * 256 + 168;
		if (!rfc1918 || bits is < 8 or > 30) return null;
		var broadcast = (ip & mask) | ~mask;
		var unit = bits < 24 ? 0xFFFFFF00u : mask;
		var first = (ip & unit) + 1;
		var last = (ip & unit) | ~unit;
		// A /31 or /32 leaves no host between network and broadcast; the /30 bound above already
		// keeps such masks out, and this guards the subtraction-free range anyway.
		if (first >= last) return null;
		var hosts = new List<string>();
		for (var h = first; h < last; h++) if (h != ip) hosts.Add(Dotted(h));
		return new(Dotted(ip), Dotted(broadcast), hosts.ToArray());
	}
	static uint U(IPAddress a) { var b = a.GetAddressBytes(); return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3]; }
	static string Dotted(uint v) { const uint b = 255; return $"{v >> 24 & b}.{v >> 16 & b}.{v >> 8 & b}.{v & b}"; }

	double lastRtaAsk = -100;

	string? faderAddress;
	int faderSession;
	double lastFaderAsk = -100;
	readonly ConcurrentQueue<(int Session, float Value)> faderInbox = new();
	readonly Dictionary<string, long> otherFaders = new();

	/// <summary>The console's OSC path of the fader that steers playback; changing it
	/// starts a new fader session.</summary>
	public string? FaderAddress {
		get => faderAddress;
		set {
			if (faderAddress == value) return;
			lock (gate) { faderAddress = value; otherFaders.Clear(); faderSession++; }
			faderInbox.Clear();
			lastFaderAsk = -100;
		}
	}

	/// <summary>Fader answers are stamped with the session they arrived in, so those
	/// from a previous console or address are never taken for the current one.</summary>
	public int FaderSession { get { lock (gate) return faderSession; } }
	void NewFaderSession() { lock (gate) { faderSession++; otherFaders.Clear(); burstAt = default; } }

	/// <summary>Answers since the last tick, in the order the console sent them, for
	/// the metro's one thread; only the current console's and session's.</summary>
	public IReadOnlyList<float> TakeFader() {
		if (faderInbox.IsEmpty) return Array.Empty<float>();
		var values = new List<float>();
		var mine = FaderOnMixer && Status == LinkStatus.Connected;
		var session = FaderSession;
		while (faderInbox.TryDequeue(out var f)) {
			// The queue is always emptied in full; values are kept only when the fader belongs to
			// the bound, connected console and to the current session.
			if (mine) { if (f.Session == session) values.Add(f.Value); }
		}
		return values;
	}

	/// <summary>Queue a fader value as if the console had sent it.</summary>
	public void FeedFader(float v) => faderInbox.Enqueue((FaderSession, Math.Clamp(v, 0, 1)));

	/// <summary>Whether a whole surface of faders moved inside the last
	/// <paramref name="within"/> s.</summary>
	public bool FaderBurst(double within) { lock (gate) return burstAt != default && Ago(burstAt) < within; }

	/// <summary>How many other strips moved inside <paramref name="within"/> s.</summary>
	public int OtherFaderMoves(double within) { lock (gate) return otherFaders.Values.Count(t => Ago(t) < within); }
	/// <summary>Ask the console for the followed fader's position now.</summary>
	public void AskFader() {
		if (udp == null || Status != LinkStatus.Connected || Mixer is not { } m
			|| faderAddress is not { } a || !FaderOnMixer) return;
		lastFaderAsk = Now;
		Send(a, [], [(m.Host, m.Port)]);
	}

	/// <summary>Every input channel the console has that can steer playback, with its
	/// label and name. Wing's menu is empty.</summary>
	public List<(string Path, string Label, string Name)> FaderChannels() {
		var all = new List<(string, string, string)>();
		if (Profile.Family == MixerFamily.Wing) return all;
		for (var i = 0; i < strips.Length; i++) {
			// A channel's subscription root is its mute address's prefix.
			if (strips[i].Mute is not { } mute || !mute.EndsWith("/mix/on")) continue;
			var root = mute[..^"/mix/on".Length];
			if (Osc.IsFaderChannel(root))
				all.Add((root, FaderLabel(root), i < Names.Length ? Names[i] : ""));
		}
		return all;
	}

	/// <summary>Whether the followed fader address belongs to one of the bound
	/// console's own channels.</summary>
	public bool FaderOnMixer =>
		faderAddress is { } f && Mixer is not null
			&& FaderChannels().Any(c => c.Path == f[..^"/mix/fader".Length]);

	/// <summary>What a channel path is called for a glance rather than for OSC: aux
	/// inputs and input channels by number, anything else by its path.</summary>
	public static string FaderLabel(string p) => p switch {
		"/rtn/aux" => "AUX",
		_ when p.StartsWith("/auxin/") && int.TryParse(p[7..], out var a) => $"AUX {a}",
		_ when p.StartsWith("/ch/") && int.TryParse(p[4..], out var ch) => $"CH {ch}",
		_ => p,
	};

	/// <summary>The answers from the bound console that are passed on to the tick.</summary>
	static bool Wanted(string a) =>
		a == "/xinfo" || a is "/-stat/selidx" or "/-stat/rtasource" || a == "/$ctl/$stat/selidx" || Osc.IsWingQuery(a)
			|| a.EndsWith("/config/name") || a.EndsWith("/mix/on") || a.StartsWith("/-stat/solosw/")
			|| (a.StartsWith("/ch/") && a.Length > 6 && MixerChannel.Suffixes.Contains(a[6..]));

	UdpClient? udp;
	Thread? reader;

	void Read(UdpClient u, int gen) {
		// Timeouts and resets are carried on; a disposed socket ends the reader, and
		// any other failure marks it for a restart.
		var any = new IPEndPoint(IPAddress.Any, 0);
		while (true) {
			byte[]? d;
			try { d = u.Receive(ref any); }
			catch (SocketException x) when (x.SocketErrorCode is SocketError.ConnectionReset or SocketError.TimedOut) { continue; }
			catch (ObjectDisposedException) { break; }
			catch (Exception) { if (gen == generation) readerFailed = gen; break; }
			if (gen != generation) break;
			try { Handle(d, any, gen); } catch (Exception) { }
		}
	}

	void Handle(byte[] d, IPEndPoint from, int gen) {
		var ip = from.Address.ToString();
		byte[]? id; string? peerIp; bool wingDiscovery;
		lock (gate) {
			id = wingId;
			peerIp = peer?.Ip;
			wingDiscovery = discovering && wingPorts.Contains(from.Port);
		}
		// Wing's meter payloads are fixed-length and binary, so they are matched before OSC.
		if (id != null && ip == peerIp && d.Length == 1220) {
			if (WingProto.Levels(d, id) is { } levels)
				lock (gate) if (id == wingId && gen == generation) latest["wing"] = (levels, Stopwatch.GetTimestamp());
			return;
		}
		// Wing answers discovery with its own reply rather than /xinfo.
		if (d.Length >= 5 && d[0] == (byte)'W') {
			if (wingDiscovery && WingProto.ParseReply(d) is { } reply && inbox.Count < 2000)
				inbox.Enqueue((gen, "/xinfo", new List<object> { ip, reply.Item1, reply.Item2, reply.Item3 }, ip, from.Port + 1));
			return;
		}
		if (Osc.Decode(d) is not { } message) return;
		var (address, args) = message;
		bool accepted, known, small;
		Dictionary<string, int> counts;
		int min;
		lock (gate) {
			accepted = peer is { } p && p.Ip == ip && p.Port == from.Port;
			counts = minCount;
			known = discovering && discoveryPorts.Contains(from.Port);
			small = int16 || address == "/meters/15";
			min = minCount.GetValueOrDefault(address, -1);
		}

		// Fader answers are queued here with the session they arrived in, so stale
		// moves can be dropped later.
		if (address.EndsWith("/mix/fader")) {
			if (!accepted) return;
			bool mine;
			int session;
			lock (gate) {
				if (peer is not { } current || current.Ip != ip || current.Port != from.Port) return;
				mine = address == faderAddress;
				session = faderSession;
				// The followed fader's own answers are excluded, since they are the console
				// echoing the position that is already being tracked.
				if (!mine && faderAddress is not null) {	// being followed: not our own echo
					var t = Stopwatch.GetTimestamp();
					otherFaders[address] = t;
					// Entries older than half a second are pruned only once six or more are held,
					// so the dictionary stays small yet a burst is still seen.
					if (otherFaders.Count >= 6) foreach (var key in otherFaders.Where(e => Ago(e.Value) >= .5).Select(e => e.Key).ToList()) otherFaders.Remove(key);
					// Six different faders moving within half a second counts as a whole surface
					// moving, such as a scene recall, rather than a single fader the user moved.
					if (otherFaders.Count >= 6) burstAt = t; // a whole surface, not a reordering
				}
			}
			// Values slightly outside 0 to 1 are tolerated and then clamped; the inbox is capped
			// at 256 so a tick that stops running cannot let it grow without limit.
			if (mine
				&& args is [float v, ..] && float.IsFinite(v) && v is >= -.01f and <= 1.01f
				&& faderInbox.Count < 256)
				faderInbox.Enqueue((session, Math.Clamp(v, 0, 1)));
			return;
		}
		// Meter blocks are stored as they arrive rather than queued for the tick.
		if (address.StartsWith("/meters/")) {
			if (!accepted || min < 0 || args is not [byte[] blob, ..]
				|| Osc.MeterDb(blob, small) is not { } l || l.Length < min) return;
			// Storing only while the minCount table is the same one read above keeps a frame sized
			// for the previous console's banks out of the new console's data.
			lock (gate) if (counts == minCount && gen == generation)
					latest[address] = (l, Stopwatch.GetTimestamp());
			return;
		}
		if (address == "/xinfo") {
			// Discovery answers are accepted only while searching, from a discovery port, with at
			// most four string arguments of 64 bytes or fewer each.
			if (!known || args.Count > 4 || args.Any(x => x is not string s || Encoding.UTF8.GetByteCount(s) > 64)) return;
		} else if (!accepted || !Wanted(address)) return;
		if (inbox.Count < 2000) inbox.Enqueue((gen, address, args, ip, from.Port));
	}

	/// <summary>Replace the socket and its reader after the reader has failed.</summary>
	void RestartSocket() {
		lastRestart = Now;
		try {
			var fresh = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
			fresh.Client.ReceiveTimeout = 500;
			var old = udp; udp = fresh; old?.Dispose();
			var gen = ++generation;
			NewFaderSession();
			// The inbox is cleared here because its items carry the old generation and would all
			// be dropped anyway.
			inbox.Clear();	// addressed to the dead reader and nothing any longer asks for them
			reader = new(() => Read(fresh, gen)) { IsBackground = true, Name = "mixer-meters" };
			reader.Start();
			// Backdating these by 100 s makes the next tick resubscribe and requery at once over
			// the new socket.
			lastSubscribe = lastNames = lastRtaAsk = lastDetail = Now - 100;
		} catch (SocketException) { }
	}

	/// <summary>When enough other faders moved at once to count as a whole surface
	/// moving.</summary>
	long burstAt;
}
