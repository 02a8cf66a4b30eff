namespace CuePlayer.Core;

public static class ClockFaceMaker
{
    /// <summary>이 초 아래로 남으면 시곗바늘이 경고색.</summary>
    public const double WarnAt = 15;

    /// <summary>이 초 아래로 남으면 시곗바늘이 위험색.</summary>
    public const double AlertAt = 5;

    /// <summary>여러 줄 글에서 비지 않은 첫 줄(앞뒤 공백을 뺀 것). 없으면 "".</summary>
    public static string FirstLine(string s) =>
        s.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";

    /// <summary>사회자 시계의 얼굴 — 플레이어 상태에, 보여 준 곡과 다음 곡의 사회자 멘트를 붙여요.</summary>
    public static ClockFace Make(Player player, Library lib, Announcer? announcer, DateTime? nowOverride = null)
    {
        var (face, shown, next) = Base(player, lib, announcer, nowOverride);
        string Script(Track? t) => t is null ? "" : lib.HostScript(t.Path, player.QueueListID) ?? "";
        // A new song shown starts the prompter again from its first line.
        return face with { Script = Script(shown), NextScript = Script(next), FlowKey = shown?.Path ?? "" };
    }

    /// <summary>플레이어 상태로 시계 내용을 만듭니다. 보여 준 곡과 다음으로 적은 곡도 같이 돌려줘요.</summary>
    private static (ClockFace Face, Track? Shown, Track? Next) Base(Player player, Library lib, Announcer? announcer, DateTime? nowOverride)
    {
        var now = nowOverride ?? DateTime.Now;
        var key = player.QueueListID;

        // 이어 끝 구간 — 나가는 곡과 그 남은 시간.
        if (player.Outgoing is { } outgoing)
        {
            var (outTrack, outLeft) = outgoing;
            var incoming = player.Current;
            // During the overlap at a track's end, the clock counts down the outgoing track, and
            // the incoming track (player.Current) is shown as next.
            return (new ClockFace("", outTrack.Title, Remain(outLeft), Tone(outLeft),
                incoming != null ? "다음: " + Name(incoming) : "", Flowing: true), outTrack, player.Current);
        }

        var cur = player.Current;
        if (cur is null)
            return (new ClockFace("", "대기", "--:--", ClockTone.Dim, Scheduled(3600) ?? ""), null, null);

        // In repeat-one mode no upcoming track is shown, because the same track plays again.
        var upcoming = player.Mode == PlayMode.RepeatOne ? null : player.Upcoming;

        // 시작 멈춤 — 걸어 둔 곡이 다음에 나갈 것.
        if (!player.IsPlaying && player.Cued is { } cued && cued.Equals(cur))
        {
            var section = lib.SectionBefore(cur.Path, key);
            // Length falls back from the library duration to the player duration, but only if that
            // is positive. With neither, the clock reads "--:--".
            var length = player.PlayLength(cur, lib.Duration(cur.Path) ?? (player.Duration > 0 ? player.Duration : null));
            return (new ClockFace("", "대기 · 다음: " + (section?.Name ?? cur.Title),
                length is { } len ? Remain(len) : "--:--", ClockTone.Dim,
                Scheduled(3600) ?? (section != null ? "첫 곡: " + cur.Title : "")), cur, null);
        }

        // Counts down to PlayEnd when it is finite, otherwise to the full duration. It is clamped
        // at 0 so the clock never shows negative time.
        var left = Math.Max((double.IsFinite(player.PlayEnd) ? player.PlayEnd : player.Duration) - player.Clock.Position, 0);
        var looping = player.IsLooping;
        // While looping, the time left runs to the end of the loop range instead of the track's
        // end.
        if (looping && player.LoopRange(cur) is { } range)
            left = Math.Max(range.Item2 - player.Clock.Position, 0);

        var status = "";
        var tone = ClockTone.Dim;
        if (!player.IsPlaying) status = "일시정지";
        else if (player.PadHolding) status = "효과음 중";
        else if (player.IsFadingOut) { status = "페이드 정지 중"; tone = ClockTone.Normal; }
        else if (looping) { status = "구간 반복 중"; tone = ClockTone.Normal; }
        else tone = player.Duration > 0 ? Tone(left) : ClockTone.Dim;

        // The on-air label only shows when no player state has already claimed the status slot.
        if (status.Length == 0 && announcer?.Status == AnnounceStatus.OnAir)
            status = "방송 중";

        Track? shownNext = null;
        string next;
        // While playing, a scheduled broadcast is only announced if it falls within the time left.
        // Otherwise it is announced within an hour (3600 s).
        var scheduled = Scheduled(player.IsPlaying ? left : 3600);
        if (scheduled != null) next = scheduled;
        else if (player.Mode == PlayMode.RepeatOne) next = "한 곡 반복";
        else if (upcoming != null)
        {
            next = (player.EndsHere(cur) || player.Mode == PlayMode.StopAfterEach ? "끝나면 정지 · 다음: " : "다음: ") + Name(upcoming);
            shownNext = upcoming;
        }
        else next = "마지막 곡";

        return (new ClockFace(status, cur.Title, player.Duration > 0 ? Remain(left) : "--:--", tone, next,
            Flowing: player.IsPlaying), cur, shownNext);

        // 곡의 플레이리스트 이름, 없으면 제목.
        string Name(Track t) => lib.SectionBefore(t.Path, key)?.Name ?? t.Title;

        // 예약 방송이 이 초 안에 있으면 그 줄.
        string? Scheduled(double within)
        {
            if (announcer?.NextSchedule?.Date is not { } at) return null;
            var until = (at - now).TotalSeconds;
            // One second of slack on each side. With 30 s left, a broadcast 31 s away still shows,
            // and so does one that started a second ago.
            return until >= -1 && until <= within + 1 ? $"다음: 예약 방송 {at:HH:mm}" : null;
        }
    }

    /// <summary>시곗바늘 색 — <see cref="WarnAt"/>·<see cref="AlertAt"/> 아래면 붉어져요.</summary>
    public static ClockTone Tone(double left) =>
        left <= AlertAt ? ClockTone.Alert : left <= WarnAt ? ClockTone.Warn : ClockTone.Normal;

    /// <summary>남은 시간 글 — 음수는 0 으로.</summary>
    public static string Remain(double s) => CueSheet.LongTime(Math.Max(s, 0));
}
