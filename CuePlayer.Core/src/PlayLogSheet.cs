/*
 * Turns a day's log entries into table rows and a one-line summary. Songs show played length and
 * how they ended, taking live values from the PlayLog when an entry is the one still open. Pads
 * and announcements become auxiliary rows without a length.
 */
using System.Collections.Generic;
using System.Linq;

namespace CuePlayer.Core;

public sealed record PlayLogRow(string Time, string Title, string Length, string End, bool EndStop, string Memo, bool Aux);

public static class PlayLogSheet
{
    public const string Empty = "이날 기록이 없어요. 곡을 틀면 시각 · 곡 · 실제 길이가 여기에 남아요.";

    /// <summary>
    /// total adds up played seconds of song rows only, including the live value of an open song.
    /// </summary>
    public static List<PlayLogRow> Rows(IReadOnlyList<PlayLogEntry> entries, PlayLog log, out double total)
    {
        var rows = new List<PlayLogRow>();
        total = 0;
        foreach (var e in entries)
        {
            var time = PlayLog.Clock(e.T);
            if (e.K == "song")
            {
                var open = e.Id == log.OpenId;
                // The open song's stored line still has Played 0, so its timer is read instead.
                var played = open ? log.OpenPlayed : e.Played ?? 0;
                total += played;
                var end = open ? (log.OpenPaused ? "일시정지 중" : "재생 중")
                    : PlayLogEnds.Parse(e.End)?.Label() ?? "기록 끊김";
                var memo = new List<string>();
                // Start offsets under one second are left out of the memo.
                if (e.From is { } f && f >= 1) memo.Add(CueSheet.LongTime(f) + "부터");
                if (!string.IsNullOrEmpty(e.Note)) memo.Add(e.Note);
                // Marks songs cut short by a stop or fade.
                var early = e.End == PlayLogEnds.Raw(PlayLogEnd.Stop) || e.End == PlayLogEnds.Raw(PlayLogEnd.Fade);
                rows.Add(new(time, e.Title, CueSheet.LongTime(played), end, early, string.Join(" · ", memo), false));
            }
            else
            {
                var memo = e.K == "pad" ? "효과음 · " + e.Title : "방송" + (e.Kind is { } k ? " (" + k + ")" : "") + " · " + e.Title;
                rows.Add(new(time, memo, "", "", false, "", true));
            }
        }
        return rows;
    }

    public static (string Summary, string Note) Summary(IReadOnlyList<PlayLogEntry> entries, string day, double total)
    {
        var parts = new List<string> { "진행 기록", PlayLog.DayLabel(day) };
        parts.Add($"곡 {entries.Count(e => e.K == "song")}번");
        parts.Add("실제 재생 " + CueSheet.LongTime(total));
        var pads = entries.Count(e => e.K == "pad");
        var says = entries.Count(e => e.K == "announce");
        if (pads > 0) parts.Add($"효과음 {pads}번");
        if (says > 0) parts.Add($"방송 {says}번");
        var note = $"실제로 튼 순서 · 이 PC에만 {PlayLog.KeepDays}일 보관 (서버로 보내지 않아요)";
        // Takes the time range from the first and last entries, which relies on the order Entries
        // returns.
        if (entries.Count > 0)
            note = PlayLog.Clock(entries[0].T) + " ~ " + PlayLog.Clock(entries[^1].T) + " · " + note;
        return (string.Join(" · ", parts), note);
    }
}
