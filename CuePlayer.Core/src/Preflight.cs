namespace CuePlayer.Core;

/// <summary>
/// 방송 전 준비 점검 — 방송작가가 20곡 파일을 끌어 놓고 제일 먼저 보는 화면.
/// "틀 수 있는 것"을 켜기 전에 한 곳에 모아 보여 주고, 그대로 두면 무슨 일이 생기는지(advice)를 함께 쓴다.
/// 모르는 말(지터·TBPP) 대신 고칠 곳이 어딘지로 번역해 둔다.
/// </summary>
public sealed record class PreflightIssue(
    string Id,
    string Title,
    string Advice,
    IReadOnlyList<Track> Tracks);

public static class Preflight
{
    /// <summary>"다른 곡보다 많이 크다·작다"로 묶는 선 (dB, 중앙값 기준).</summary>
    public const double LevelGap = 6;
    /// <summary>이보다 짧은 곡은 평균에서 뺀다 — SE·짧은 인트로를 기준으로 잡으면 본편이 전부 크게 잡힌다.</summary>
    public const double LevelMinLength = 20;
    /// <summary>곡 앞 무음이 이보다 길면 '눌렀는데 한참 조용하다'가 된다. 앞 무음 건너뛰기가 켜져 있으면 보지 않는다.</summary>
    public const double LeadLimit = 2.0;

    /// <summary>
    /// 현재 재생 목록을 점검한다 — 분석 결과가 없는 곡은 durationOf 로 읽히는지 확인한다.
    /// </summary>
    public static List<PreflightIssue> Issues(IReadOnlyList<Track> tracks,
                                              Func<string, double?> durationOf,
                                              Player player,
                                              IReadOnlyDictionary<string, TrackAnalysis> analysis,
                                              OutputRouting output)
    {
        var issues = new List<PreflightIssue>();

        // A null routing skips the device check entirely.
        if (output != null && output.MainDeviceId == null)
            issues.Add(new PreflightIssue("device", "메인 출력 장치가 연결돼 있지 않아요",
                "설정 → 출력에서 고른 장치(" + output.Name(output.MainId) + ")를 연결하거나 다른 장치를 고르세요.",
                Array.Empty<Track>()));

        var missing = tracks.Where(t => t.Missing).ToList();
        if (missing.Count > 0)
            issues.Add(new PreflightIssue("missing", $"파일을 찾을 수 없는 곡 {missing.Count}개",
                "옮겼거나 지운 파일이에요. 목록 위 '위치 다시 찾기…'로 다시 연결하세요.", missing));

        var live = tracks.Where(t => !t.Missing).ToList();
        // A track counts as unreadable only when it has neither analysis data nor a readable
        // duration.
        var broken = live.Where(t => Get(t) == null && durationOf(t.Path) == null).ToList();
        if (broken.Count > 0)
            issues.Add(new PreflightIssue("broken", $"열 수 없는 파일 {broken.Count}개",
                "손상됐거나 이 PC 에서 못 읽는 형식이에요. 미리듣기로 확인하고 다른 파일로 바꾸세요.", broken));

        // '소리 없이 멈춤'의 주원인 — 앞 무음을 건너뛰지 않는데 실제 소리가 2초 넘게 조용하다.
        var lead = player.SkipLeadSilence ? new List<Track>() : live.Where(t =>
        {
            // The 0.5 s slack means a start point set just before the sound still counts as
            // unhandled; one at or past Lead − 0.5 clears the warning.
            var a = Get(t); return a != null && a.Lead > LeadLimit && player.StartPoint(t) < a.Lead - 0.5;
        }).ToList();
        if (lead.Count > 0)
            issues.Add(new PreflightIssue("lead", $"앞에 소리 없는 부분이 {LeadLimit:0}초 넘는 곡 {lead.Count}개",
                "눌러도 한참 조용해요. 설정 → 재생에서 '곡 앞 무음 건너뛰기'를 켜거나, 곡마다 시작 지점을 잡아 두세요.", lead));

        // 출력 레벨끼리만 묶는다 — 게인을 매긴 곡은 두 값이 일부러 달라질 수 있다.
        var levels = live.Where(t => { var a = Get(t); return a != null && durationOf(t.Path) >= LevelMinLength; })
            .Select(t => (Track: t, Level: player.OutputLevel(Get(t), player.GainDb(t.Path)))).ToList();
        // Fewer than three levels give no meaningful middle, so loudness is not judged.
        if (levels.Count >= 3)
        {
            var vals = levels.Select(x => x.Level).OrderBy(x => x).ToList();
            // Median rather than mean so one extreme track cannot shift the reference; with an
            // even count the two middle values are averaged, e.g. −20 and −16 give −18.
            double mid = vals.Count % 2 == 1 ? vals[vals.Count / 2] : (vals[vals.Count / 2 - 1] + vals[vals.Count / 2]) / 2;
            var quiet = levels.Where(x => x.Level < mid - LevelGap).Select(x => x.Track).ToList();
            var loud = levels.Where(x => x.Level > mid + LevelGap).Select(x => x.Track).ToList();
            if (quiet.Count > 0)
                issues.Add(new PreflightIssue("quiet", $"다른 곡보다 많이 작은 곡 {quiet.Count}개",
                    "곡이 바뀔 때 갑자기 작아져요. 우클릭 → 게인 · EQ에서 올려 두세요.", quiet));
            if (loud.Count > 0)
                issues.Add(new PreflightIssue("loud", $"다른 곡보다 많이 큰 곡 {loud.Count}개",
                    "곡이 바뀔 때 갑자기 커져요. 게인을 내리거나 설정 → 재생에서 '소리 크기 맞추기'를 켜세요.", loud));
        }

        // 제목이 같은 곡을 묶는다 (대소문자 무시).
        var dup = tracks.GroupBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).Where(g => g.Count() > 1).SelectMany(g => g).ToList();
        if (dup.Count > 0)
            issues.Add(new PreflightIssue("dupe", "같은 이름 곡이 두 번 넘게 있어요",
                "일부러 넣은 게 아니면 하나를 빼세요.", dup));

        return issues;

        TrackAnalysis? Get(Track t) => analysis.TryGetValue(t.Path, out var a) ? a : null;
    }
}
