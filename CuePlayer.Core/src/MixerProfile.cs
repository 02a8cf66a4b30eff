namespace CuePlayer.Core;
/// <summary>A mixer family's layout: its meter streams, whether its levels are 16-bit words, and
/// its strips grouped into rows, each strip with its control addresses filled in.</summary>
public sealed class MixerProfile
{
    /// <summary>
    /// Of(MixerInfo) picks the profile from Family together with the model name.
    /// </summary>
    public required MixerFamily Family { get; init; }
    /// <summary>
    /// The stream index of each MixerStrip is a position in this array.
    /// </summary>
    public required string[] Streams { get; init; }
    /// <summary>
    /// When this is true, levels arrive as 16-bit words rather than as 32-bit values.
    /// </summary>
    public required bool Int16 { get; init; }
    /// <summary>
    /// The getter returns the rows with their control addresses already filled in; the raw rows
    /// given to init are never kept.
    /// </summary>
    public required MixerGroup[][] Rows { get => field;
        // Controls needs Family, so Family must be set before Rows in every initializer; the
        // object initializers below keep that order.
        init => field = value.Select(r => r.Select(g => Controls(g, Family)).ToArray()).ToArray(); } = [];
    private MixerStrip[]? strips;
    /// <summary>Every strip of every row, in row order.</summary>
    public MixerStrip[] Strips => strips ??= Rows.SelectMany(r => r.SelectMany(g => g.Strips)).ToArray();
    /// <summary>Fills in each strip's mute address and, where the family has them, its solo
    /// address and solo selection index. Wing strips get their layer's mute and solo; X32 strips
    /// get their mute and solo switch; XAir strips get their mute only.</summary>
    private static MixerGroup Controls(MixerGroup g, MixerFamily f)
        => g with { Strips = g.Strips.Select((st, k) =>
        {
            // A strip whose label is not a number, such as an FX return's "1L" or a main's "L", is
            // numbered by its position in the group instead, starting at 1.
            int n = int.TryParse(st.Label, out var v) ? v : k + 1;
            // Wing strips take their solo address and selection index here and never reach the X32
            // and XAir switch or the solo-switch step below.
            if (f == MixerFamily.Wing && WingKind.TryGetValue(g.Title, out var wing))
                return st with { Mute = $"/{wing.Layer}/{n}/mute",
                                 SoloAddress = $"/{wing.Layer}/{n}/$solo", Sel = wing.Base + n - 1 };
            // Groups whose title matches no case keep their strips unchanged, with no mute or solo
            // address.
            var s = f switch
            {
                MixerFamily.X32 when g.Title.StartsWith("INPUT")
                    => st with { Mute = $"/ch/{Two(n)}/mix/on", Solo = n },
                MixerFamily.X32 => g.Title switch
                {
                    "AUX" => st with { Mute = $"/auxin/{Two(n)}/mix/on", Solo = 32 + n },
                    "FX RETURN" => st with { Mute = $"/fxrtn/{Two(k + 1)}/mix/on", Solo = 41 + k },
                    "BUS" => st with { Mute = $"/bus/{Two(n)}/mix/on", Solo = 48 + n },
                    "MATRIX" => st with { Mute = $"/mtx/{Two(n)}/mix/on", Solo = 64 + n },
                    "MAIN" => st with { Mute = st.Label == "M/C" ? "/main/m/mix/on" : "/main/st/mix/on",
                                        Solo = st.Label == "M/C" ? 72 : 71 },
                    _ => st,
                },
                MixerFamily.XAir when g.Title.StartsWith("INPUT")
                    => st with { Mute = $"/ch/{Two(n)}/mix/on" },
                MixerFamily.XAir => g.Title switch
                {
                    "AUX" => st with { Mute = "/rtn/aux/mix/on" },
                    "BUS" => st with { Mute = $"/bus/{n}/mix/on" },
                    "MAIN" => st with { Mute = "/lr/mix/on" },
                    _ => st,
                },
                _ => st,
            };
            // The X32 solo number is 1-based, while the selection index is 0-based; for example,
            // bus 3 has Solo 51, address /-stat/solosw/51 and Sel 50.
            return s.Solo is { } i
                ? s with { SoloAddress = $"/-stat/solosw/{Two(i)}", Sel = i - 1 } : s;
        }).ToArray() };
    /// <summary>N consecutive strips, each at the level-array index it occupies.</summary>
    private static MixerStrip[] Run(int n, int stream, int from,
        System.Func<int, string> label, System.Func<int, string>? name)
        => Enumerable.Range(1, n).Select(i => new MixerStrip(label(i), name?.Invoke(i), stream, from + i - 1)).ToArray();
    /// <summary>
    /// Pads to at least two digits, so 5 becomes "05" and 12 stays "12".
    /// </summary>
    private static string Two(int i) => i.ToString("00");
    public static MixerProfile Of(MixerFamily f) => f switch
    {
        MixerFamily.X32   => X32,
        MixerFamily.Wing  => Wing,
        _                 => XAir,
    };
    /// <summary>A console's profile: its family's, except a 12-input XAir model, which gets the
    /// 12-input XAir board.</summary>
    public static MixerProfile Of(MixerInfo m)
        => m.Family == MixerFamily.XAir && XAirInputs(m.Model) == 12 ? XAir12 : Of(m.Family);
    /// <summary>The XAir input count of a model name: 12 for a model starting with XR12 or MR12,
    /// otherwise 16.</summary>
    public static int XAirInputs(string model)
        => model.ToUpperInvariant() is ['X','R','1','2',..] or ['M','R','1','2',..] ? 12 : 16;
    /// <summary>The XAir board with <paramref name="inputs"/> input strips: inputs and the AUX
    /// return pair on the first meter stream, buses and main L/R on the second.</summary>
    private static MixerProfile XAirProfile(int inputs) => new()
    {
        Family = MixerFamily.XAir, Streams = ["/meters/2", "/meters/5"], Int16 = true,
        Rows = new[]
        {
            new[] { new MixerGroup($"INPUT 1–{inputs}", Run(inputs, 0, 0, i => $"{i}", i => $"/ch/{Two(i)}/config/name")),
                    new MixerGroup("AUX", new MixerStrip("L", "/rtn/aux/config/name", 0, 16),
                                          new MixerStrip("R", null, 0, 17)) },
            new[] { new MixerGroup("BUS", Run(6, 1, 0, i => $"{i}", i => $"/bus/{i}/config/name")),
                    new MixerGroup("MAIN", new MixerStrip("L", null, 1, 6),
                                           new MixerStrip("R", null, 1, 7)) },
        },
    };
    /// <summary>Wing group titles mapped to their address layer and the solo selection index of
    /// the group's first strip.</summary>
    private static readonly Dictionary<string, (string Layer, int Base)> WingKind = new()
    {
        ["INPUT 1–20"] = ("ch", 0), ["INPUT 21–40"] = ("ch", 0), ["AUX"] = ("aux", 40),
        ["BUS"] = ("bus", 48), ["MAIN"] = ("main", 64), ["MATRIX"] = ("mtx", 68),
    };
    /// <summary>The X32 board: inputs 1–16 with the aux inputs, inputs 17–32 with the FX
    /// returns, then buses, matrices and the main L/R and M/C strips.</summary>
    public static readonly MixerProfile X32 = new()
    {
        Family = MixerFamily.X32, Streams = ["/meters/0", "/meters/2"], Int16 = false,
        Rows = new[]
        {
            new[] { new MixerGroup("INPUT 1–16", Run(16, 0, 0, i => $"{i}", i => $"/ch/{Two(i)}/config/name")),
                    new MixerGroup("AUX", Run(8, 0, 32, i => $"{i}", i => $"/auxin/{Two(i)}/config/name")) },
            new[] { new MixerGroup("INPUT 17–32", Enumerable.Range(17, 16).Select(i =>
                        new MixerStrip($"{i}", $"/ch/{Two(i)}/config/name", 0, i - 1)).ToArray()),
                    new MixerGroup("FX RETURN", Run(8, 0, 40, i => $"{(i + 1) / 2}{(i % 2 == 1 ? 'L' : 'R')}", i => $"/fxrtn/{Two(i)}/config/name")) },
            new[] { new MixerGroup("BUS", Run(16, 0, 48, i => $"{i}", i => $"/bus/{Two(i)}/config/name")),
                    new MixerGroup("MATRIX", Run(6, 0, 64, i => $"{i}", i => $"/mtx/{Two(i)}/config/name")),
                    new MixerGroup("MAIN", new MixerStrip("L", null, 1, 22),
                                           new MixerStrip("R", null, 1, 23),
                                           new MixerStrip("M/C", null, 1, 24)) },
        },
    };
    /// <summary>The Wing board: inputs 1–20 with the aux inputs, inputs 21–40, then buses,
    /// mains and matrices, all on one meter stream.</summary>
    public static readonly MixerProfile Wing = new()
    {
        Family = MixerFamily.Wing, Streams = ["wing"], Int16 = true,
        Rows = new[]
        {
            new[] { new MixerGroup("INPUT 1–20", Run(20, 0, 0, i => $"{i}", i => $"/ch/{i}/name")),
                    new MixerGroup("AUX", Run(8, 0, 40, i => $"{i}", i => $"/aux/{i}/name")) },
            new[] { new MixerGroup("INPUT 21–40", Enumerable.Range(21, 20).Select(i =>
                        new MixerStrip($"{i}", $"/ch/{i}/name", 0, i - 1)).ToArray()) },
            new[] { new MixerGroup("BUS", Run(16, 0, 48, i => $"{i}", i => $"/bus/{i}/name")),
                    new MixerGroup("MAIN", Run(4, 0, 64, i => $"{i}", i => $"/main/{i}/name")),
                    new MixerGroup("MATRIX", Run(8, 0, 68, i => $"{i}", i => $"/mtx/{i}/name")) },
        },
    };
    /// <summary>The 16-input XAir board.</summary>
    public static readonly MixerProfile XAir = XAirProfile(16);
    /// <summary>The 12-input XAir board.</summary>
    public static readonly MixerProfile XAir12 = XAirProfile(12);
}
