namespace CuePlayer.Core;

/// <summary>
/// 큐시트 행 — 방송 작가가 받는 표 한 줄 (10열).
/// 번호 · 곡명 · 파일 · 시작 · 재생 시간 · 곡 표시 · 정지 · 메모 · 목록 · 섹션 요약.
/// </summary>
public sealed record class CueSheetRow(
    int Number,
    Track Track,
    string Start,
    string Length,
    IReadOnlyList<string> Marks,
    bool StopAfter,
    string Memo,
    ListSection? Section,
    int SectionCount,
    double SectionLength);

/// <summary>
/// 정지 규칙 — 파트별 끝 규칙. 정지 곡 다음의 시작 시각은 0부터 다시 센다.
/// 파트: 앞 정지 곡 다음부터 다음 정지 곡까지, 파트 시간 = Σ계획 − (파트 수 − 1) × 곡 사이 겹침.
/// </summary>
public static class CueSheet
{
    /// <summary>
    /// Any one of three reasons makes a track end its part: the whole mode, a per-track stop, or a
    /// section starting after it.
    /// </summary>
    public static bool Stops(Track t, string? listID, Library lib, Player player)
    {
        return player.Mode == PlayMode.StopAfterEach
            || player.StopsAfter(t)
            || lib.StopsBeforeSection(t.Path, listID);
    }

    public static List<CueSheetRow> Rows(IReadOnlyList<Track> tracks, string? listID, Library lib, Player player)
    {
        // Missing tracks get no length, which later shows as "--:--" rather than zero.
        var lens = tracks.Select(t => t.Missing ? null : player.PlayLength(t, lib.Duration(t.Path))).ToList();
        var rows = new List<CueSheetRow>();
        double? start = 0; // 첫 곡부터 0

        for (int i = 0; i < tracks.Count; i++)
        {
            var t = tracks[i];
            var section = lib.SectionBefore(t.Path, listID);
            // Section totals are only gathered when a list is given; otherwise the row reports
            // zero tracks and zero length.
            var group = section != null && listID != null
                ? lib.TracksInSection(t.Path, listID)
                : new List<Track>();
            // Missing or unmeasurable tracks add 0, so the section length undercounts rather than
            // failing.
            double groupSum = group.Where(x => !x.Missing)
                .Sum(x => player.PlayLength(x, lib.Duration(x.Path)) ?? 0);

            var marks = new List<string>();
            if (t.Missing) marks.Add("파일 없음");
            if (player.HasLoop(t)) marks.Add("반복 구간");
            if (player.HasEdit(t)) marks.Add("곡 편집");
            double gain = player.GainDb(t.Path);
            // Gain is shown signed with at most one decimal, e.g. 2.5 gives "+2.5" and -3 gives
            // "-3"; zero gain adds no mark.
            if (gain != 0) marks.Add("게인 " + gain.ToString("+0.#;-0.#"));
            if (player.Tone(t.Path).IsActive) marks.Add("EQ");
            if (Formats.IsVideo(t.Path)) marks.Add("영상");

            // Start is "?" once any earlier length in the part is unknown, until the next stop
            // resets it.
            rows.Add(new CueSheetRow(
                i + 1, t,
                start.HasValue ? LongTime(start.Value) : "?",
                lens[i].HasValue ? Formats.Time(lens[i]!.Value) : "--:--",
                marks,
                player.StopsAfter(t),
                player.Note(t.Path) ?? "",
                section,
                group.Count,
                groupSum));

            // 다음 곡 시작 시각. 정지 곡 뒤는 0으로 재시작(파트 시각). 길이를 모르면 이후 시각도 모른다.
            if (Stops(t, listID, lib, player))
                start = 0;
            else if (start.HasValue && !t.Missing)
                start = lens[i] is double len ? start.Value + System.Math.Max(len - player.Crossfade, 0) : null;
        }
        // A missing track leaves start unchanged, so the next track shows the same time; overlap
        // never makes a step negative, e.g. 180 s with 5 s crossfade advances 175 s.
        return rows;
    }

    public static string Summary(IReadOnlyList<Track> tracks, Library lib, Player player, DateTime date)
    {
        // Total is a plain sum with no crossfade deduction, unlike the running start times.
        double total = tracks.Where(t => !t.Missing).Sum(t => player.PlayLength(t, lib.Duration(t.Path)) ?? 0);
        string mode = "재생 방식: " + PlayModeNames.Raw(player.Mode);
        // The overlap is only named for modes that play through; other modes ignore it.
        if (player.Crossfade > 0 && (player.Mode == PlayMode.Continuous || player.Mode == PlayMode.RepeatAll))
            mode += $" · 곡 사이 {player.Crossfade:0.#}초 겹침";
        return $"큐시트 · {date:yyyy년 M월 d일 (ddd)} · {tracks.Count}곡 · 총 {LongTime(total)} · {mode}";
    }

    /// <summary>큐시트용 장시간 표기 — 3600초부터 1:00:00 형식으로 바뀐다.</summary>
    public static string LongTime(double s)
    {
        // Negative input shows as 0:00 and fractions are dropped, e.g. 3725.9 gives "1:02:05".
        int sec = (int)System.Math.Floor(System.Math.Max(s, 0));
        return sec < 3600
            ? $"{sec / 60}:{sec % 60:00}"
            : $"{sec / 3600}:{sec / 60 % 60:00}:{sec % 60:00}";
    }
}
