/*
 * Records what is actually played as a per-day, per-list JSON Lines log and reads it back for
 * display. A song's entry is written once when it starts and again when it closes, under the same
 * Id; Entries keeps the last line per Id. Play time comes from a Stopwatch timer that pauses and
 * resumes. Writes are chained onto one background task so appends stay in order. The first write
 * also queues removal of files older than KeepDays. Days lists available days from a lazily built
 * index that later writes keep current.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CuePlayer.Core;

/// <summary>
/// One logged event; K is "song", "pad" or "announce", T is a Stamp string, and From and Played are
/// seconds rounded to one decimal.
/// </summary>
public sealed class PlayLogEntry
{
    public string Id { get; set; } = "";
    public string K { get; set; } = "song";
    public string T { get; set; } = "";
    public string? List { get; set; }
    public string? ListName { get; set; }
    public string Title { get; set; } = "";
    public string? Path { get; set; }
    public double? From { get; set; }
    public double? Played { get; set; }
    public string? End { get; set; }
    public string? Note { get; set; }
    public string? Kind { get; set; }
}

/// <summary>
/// Raw gives the lowercase enum name stored in End, and Parse maps it back, returning null when
/// nothing matches; Label falls back to its last text for any value not listed.
/// </summary>
public static class PlayLogEnds
{
    public static string Raw(this PlayLogEnd e) => e.ToString().ToLowerInvariant();

    public static string Label(this PlayLogEnd e) => e switch
    {
        PlayLogEnd.Natural => "끝까지",
        PlayLogEnd.Fade => "페이드 정지",
        PlayLogEnd.Stop => "즉시 정지",
        PlayLogEnd.Next => "다음 곡",
        PlayLogEnd.Pause => "일시정지",
        _ => "앱 종료",
    };

    public static PlayLogEnd? Parse(string? raw)
        => Enum.GetValues<PlayLogEnd>().Cast<PlayLogEnd?>().FirstOrDefault(e => e!.Value.Raw() == raw);
}

public sealed class PlayLog
{
    public const int KeepDays = 30;

    /// <summary>
    /// Days start at 05:00 local time, so 03:00 counts toward the previous calendar day.
    /// </summary>
    public const int DayStartHour = 5;

    public const int AnnouncePrefix = 24;

    /// <summary>
    /// Uses camelCase names, omits null properties and relaxed escaping so non-ASCII titles stay
    /// readable in the file.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static readonly CultureInfo Korean = CultureInfo.GetCultureInfo("ko-KR");

    public static string Dir => Path.Combine(AppPaths.Local, "playlog");

    public bool Enabled { get; set; }

    /// <summary>
    /// Maps a list key to the display name stored in each entry.
    /// </summary>
    public Func<string, string?>? NameFor { get; set; }

    /// <summary>
    /// Last fallback for the list key when neither the caller nor an earlier event supplied one.
    /// </summary>
    public Func<string?>? ShownList { get; set; }

    readonly Lock gate = new();

    /// <summary>
    /// Tail of the queued file writes; replaced only under gate.
    /// </summary>
    Task chain = Task.CompletedTask;

    PlayLogEntry? open;

    string? openFile;

    /// <summary>
    /// Stopwatch timestamp while the open song is playing, null while paused; accumulated holds
    /// seconds from earlier running spans.
    /// </summary>
    long? runningSince;

    double accumulated;

    string? lastList;

    /// <summary>
    /// Set by the first Write so the old-file sweep is queued once per instance.
    /// </summary>
    bool cleaned;

    /// <summary>
    /// File key to the set of day strings; null until Days first builds it.
    /// </summary>
    Dictionary<string, HashSet<string>>? index;

    /// <summary>
    /// An explicit list is remembered, so later events without one go to the same file.
    /// </summary>
    string? EventKey(string? list)
    {
        if (list is not null) lastList = list;
        return list ?? lastList ?? ShownList?.Invoke();
    }

    static double Seconds(long from) =>
        (double)(Stopwatch.GetTimestamp() - from) / Stopwatch.Frequency;

    public string? OpenId => open?.Id;

    public bool OpenPaused => open is not null && runningSince is null;

    /// <summary>
    /// Example: 40 seconds accumulated plus 5.5 seconds since the last resume gives 45.5.
    /// </summary>
    public double OpenPlayed => accumulated + (runningSince is long a ? Seconds(a) : 0);

    public void SongStarted(Track t, double from, string? list, string? note)
    {
        // An open song ends as Next if it was playing, or Pause if it was paused.
        if (open is not null) Close(runningSince is not null ? PlayLogEnd.Next : PlayLogEnd.Pause);
        var key = EventKey(list);
        var now = DateTimeOffset.Now;
        var e = new PlayLogEntry
        {
            Id = Guid.NewGuid().ToString().ToUpperInvariant(),
            K = "song",
            T = Stamp(now),
            List = key,
            ListName = key is null ? null : NameFor?.Invoke(key),
            Title = t.Title,
            Path = t.Path,
            From = Round1(from),
            Played = 0,
            Note = note,
        };
        open = e;
        openFile = FileFor(key, Day(now));
        runningSince = Stopwatch.GetTimestamp();
        accumulated = 0;
        // Written now with Played 0, so a song that never closes still leaves a line with no End.
        Write(e, openFile);
    }

    public void Paused()
    {
        if (open is null || runningSince is not long a) return;
        accumulated += Seconds(a);
        runningSince = null;
    }

    public void Resumed(Track t, double from, string? list, string? note)
    {
        // Same file path means the open song continues; ??= leaves the timer alone if it is
        // already running.
        if (open is not null && PathKey.Same(open.Path ?? "", t.Path))
        {
            runningSince ??= Stopwatch.GetTimestamp();
            return;
        }
        SongStarted(t, from, list, note);
    }

    public void Ended(PlayLogEnd reason) => Close(reason);

    public void FinishOnQuit()
    {
        if (open is not null) Close(runningSince is not null ? PlayLogEnd.Quit : PlayLogEnd.Pause);
        Flush();
    }

    void Close(PlayLogEnd reason)
    {
        var e = open;
        if (e is null) return;
        e.Played = Round1(OpenPlayed);
        e.End = reason.Raw();
        Write(e, openFile);
        open = null;
        openFile = null;
        runningSince = null;
        accumulated = 0;
    }

    public void Pad(string name, string? list) => Add("pad", name, list);

    public void Announce(string text, string? kind, string? list)
    {
        // Collapses to one line, then keeps at most 24 text elements, so a 30-element text becomes
        // the first 24 plus an ellipsis without splitting combined characters.
        var one = text.Replace("\r", "").Replace("\n", " ").Trim();
        var els = new StringInfo(one);
        var cut = els.LengthInTextElements > AnnouncePrefix
            ? els.SubstringByTextElements(0, AnnouncePrefix) + "…" : one;
        Add("announce", cut, list, kind);
    }

    void Add(string k, string title, string? list, string? kind = null)
    {
        var key = EventKey(list);
        var now = DateTimeOffset.Now;
        Write(new PlayLogEntry
        {
            Id = Guid.NewGuid().ToString().ToUpperInvariant(),
            K = k,
            T = Stamp(now),
            List = key,
            ListName = key is null ? null : NameFor?.Invoke(key),
            Title = title,
            Kind = kind,
        }, FileFor(key, Day(now)));
    }

    void Write(PlayLogEntry e, string? file)
    {
        // With logging disabled nothing is queued and the sweep stays pending.
        if (!Enabled || file is null) return;
        var line = JsonSerializer.Serialize(e, Json) + "\n";
        var clean = !cleaned;
        cleaned = true;
        // Keeps an already built index current so Days shows a newly created day file.
        if (index is not null && Parse(Path.GetFileName(file)) is var (d, k))
            (index.TryGetValue(k, out var s) ? s : index[k] = new()).Add(d);
        // Each append runs after the previous one, so lines land in call order; failures are only
        // logged.
        lock (gate) chain = chain.ContinueWith(_ =>
        {
            try
            {
                Directory.CreateDirectory(Dir);
                if (clean) RemoveOld(Dir, DateTime.Now);
                File.AppendAllText(file, line, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Log.Write("진행 기록 쓰기 실패: " + ex.Message);
            }
        }, TaskScheduler.Default);
    }

    public void Flush()
    {
        Task t;
        lock (gate) t = chain;
        // Waits at most two seconds and ignores errors from the pending chain.
        try { t.Wait(2000); } catch { }
    }

    public static void RemoveOld(string dir, DateTime now)
    {
        var cutoff = Day(now.AddDays(-KeepDays));
        if (!Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir, "*.jsonl"))
        {
            if (Parse(Path.GetFileName(f)) is not var (d, _)) continue;
            // yyyy-MM-dd strings sort like dates, so ordinal comparison finds days before the
            // cutoff.
            if (string.CompareOrdinal(d, cutoff) < 0)
            {
                try { File.Delete(f); } catch { }
            }
        }
    }

    public static string FileKey(string? list)
    {
        if (string.IsNullOrEmpty(list)) return "_";
        // Example: "pl:ab-12" becomes "AB-12"; keys with other characters are hashed instead.
        if (list.StartsWith("pl:", StringComparison.Ordinal) && list[3..] is { Length: > 0 } id
            && id.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-')))
            return id.ToUpperInvariant();
        // Hashes the UTF-8 bytes by XOR then multiply, wrapping in 64 bits, and writes the result
        // as hex after "f".
        ulong h = 14695981039346656037;
        foreach (var b in Encoding.UTF8.GetBytes(list)) h = (h ^ b) * 1099511628211;
        return "f" + h.ToString("x");
    }

    public static string FileFor(string? list, string day) =>
        Path.Combine(Dir, $"{day}_{FileKey(list)}.jsonl");

    public static (string Day, string Key)? Parse(string name)
    {
        // Names must look like yyyy-MM-dd_KEY.jsonl with a non-empty key; the ten-character day is
        // checked only at its underscore and first hyphen.
        if (!name.EndsWith(".jsonl", StringComparison.Ordinal) || name.Length <= 10 + 1 + 6) return null;
        var stem = name[..^6];
        return stem[10] != '_' || stem[4] != '-' ? null : (stem[..10], stem[11..]);
    }

    public List<PlayLogEntry> Entries(string? list, string day)
    {
        // Waits for pending writes so the latest lines are read.
        Flush();
        var order = new List<string>();
        var byId = new Dictionary<string, PlayLogEntry>();
        var file = FileFor(list, day);
        if (file is not null && File.Exists(file))
        {
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                if (line.Length == 0) continue;
                PlayLogEntry? e;
                try { e = JsonSerializer.Deserialize<PlayLogEntry>(line, Json); } catch { continue; }
                if (e is null || e.Id.Length == 0) continue;
                // Later lines with the same Id replace earlier ones but keep the first position.
                if (!byId.ContainsKey(e.Id)) order.Add(e.Id);
                byId[e.Id] = e;
            }
        }
        // Sorts by timestamp, with file order breaking ties between stamps in the same second.
        return order.Select((id, i) => (e: byId[id], i))
            .OrderBy(x => ParseStamp(x.e.T) ?? DateTimeOffset.MinValue).ThenBy(x => x.i)
            .Select(x => x.e).ToList();
    }

    public List<string> Days(string? list)
    {
        if (index is null)
        {
            // Built once from the directory; Write keeps it current afterwards.
            index = [];
            if (Directory.Exists(Dir))
                foreach (var f in Directory.EnumerateFiles(Dir, "*.jsonl"))
                    if (Parse(Path.GetFileName(f)) is var (d, k))
                        (index.TryGetValue(k, out var s) ? s : index[k] = new()).Add(d);
        }
        var cutoff = Day(DateTime.Now.AddDays(-KeepDays));
        // Returns days within KeepDays, newest first, or an empty list for an unknown key.
        return index.TryGetValue(FileKey(list), out var set)
            ? set.Where(d => string.CompareOrdinal(d, cutoff) >= 0).OrderByDescending(d => d, StringComparer.Ordinal).ToList() : [];
    }

    public static string Day(DateTimeOffset t) => Day(t.LocalDateTime);

    public static string Day(DateTime local) =>
        local.AddHours(-DayStartHour).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Today => Day(DateTime.Now);

    /// <summary>
    /// Strings that are not yyyy-MM-dd come back unchanged.
    /// </summary>
    public static string DayLabel(string day, bool shortForm = false) =>
        DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString(shortForm ? "M월 d일 (ddd)" : "yyyy년 M월 d일 dddd", Korean) : day;

    public static string Stamp(DateTimeOffset t) =>
        t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    public static DateTimeOffset? ParseStamp(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>
    /// Empty when the stamp does not parse.
    /// </summary>
    public static string Clock(string? stamp) =>
        ParseStamp(stamp) is { } t ? t.LocalDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Example: 12.34 becomes 123.4, rounds to 123, giving 12.3.
    /// </summary>
    static double Round1(double v) => Math.Round(v * 10) / 10;
}
