using System;

namespace CuePlayer.Core;

/// <summary>
/// 자동 진행 두루마리의 <b>위치 계산</b>. 창·캔버스·화면을 모른다 — 시간을 받아 판을 어디에 둘지
/// 돌려줄 뿐이라 기기 없이 검증한다. 화면은 프레임마다 이 숫자를 읽어 판을 옮긴다.
///
/// <para><b>단위는 음절.</b> 대본을 한국어 음절로 세어 분당 음절수에 싣는다 — 글을 고치면 남은 시간까지
/// 따라온다.</para>
///
/// <para><b>압축 없는 선형</b>이다 — 구간마다 속도를 바꾸지 않고, 판이 프레임을 따라 <i>매끄럽게</i>
/// 오른다.</para>
/// </summary>
public sealed class PrompterFlow
{
    /// <summary>읽히는 줄이 놓이는 높이 — 스테이지 높이의 비.</summary>
    public const double Line = 0.33;

    /// <summary>기본 분당 음절수 — 보통 낭독 페이스의 자리.</summary>
    public const int DefaultRate = 300;

    /// <summary>읽기 속도가 오르내리는 범위와 단계.</summary>
    public const int MinRate = 150, MaxRate = 450, Step = 20;

    /// <summary>
    /// The anchor pair: the position basePos at time baseTime. Pos extends it linearly at the
    /// current Speed. Every setter that changes Speed or geometry calls Rebase first, so the time
    /// already travelled is kept at the old speed.
    /// </summary>
    private double basePos, baseTime;

    /// <summary>분당 음절수, 범위에 묶어 둔다. 생성자가 직접 묶어 첫 값이 범위 밖에서 와도 범위 안에
    /// 들게 한다.</summary>
    public PrompterFlow(int rate = DefaultRate) => Rate = Math.Clamp(rate, MinRate, MaxRate);

    /// <summary>음절수(한글·숫자 + 나머지 글자 셋마다 하나) — 이 모델의 단위.</summary>
    public int Syllables { get; private set; }

    /// <summary>읽을 거리 — 판 전체, 픽셀.</summary>
    public double Content { get; private set; }

    /// <summary>스테이지 높이, 픽셀. 줄 자리·빠르기의 기준.</summary>
    public double Viewport { get; private set; }

    public bool Running { get; private set; }
    public bool Paused { get; private set; }
    public int Rate { get; private set; } = DefaultRate;

    /// <summary>판이 오르는 빠르기, 초당 픽셀. 판 전체 높이를 전체 음절을 읽는 시간으로 나눈다.
    /// 달리지 않거나, 멈췄거나, 판이 스테이지보다 길지 않으면 0이다.</summary>
    public double Speed
    {
        get
        {
            // Stays still unless the board is more than one pixel taller than the stage, so a
            // board that nearly fits does not creep.
            if (!Running || Paused || Syllables <= 0 || Viewport <= 0 || Content <= Viewport + 1) return 0;
            // Pixels per second, so the whole board takes Syllables / Rate minutes. For example,
            // 3000 px, 300 per minute and 600 syllables gives 3000*300/60/600 = 25 px/s, which is
            // 120 s for the board.
            return Content * Rate / 60.0 / Syllables;
        }
    }

    /// <summary>판을 올릴 수 있는 최대 거리. 판이 스테이지보다 짧으면 0 — 올릴 게 없다.</summary>
    public double MaxOffset => Math.Max(Content - Viewport, 0);

    /// <summary>줄이 읽히는 높이 — 스테이지 위쪽에서 이 비율만큼.</summary>
    public double LineY => Viewport * Line;

    /// <summary>경과 시간으로 판을 올려놓는 자리.</summary>
    public double Pos(double t) => Math.Min(basePos + Speed * Math.Max(t - baseTime, 0), MaxOffset + LineY);

    /// <summary>판에 내릴 거리, 픽셀. 자리는 첫 줄이 줄 자리에 있을 때부터 헤아린다. 최댓값에서 멈춘다.</summary>
    public double Offset(double t) => Math.Min(Math.Max(Pos(t) - LineY, 0), MaxOffset);

    /// <summary>다 읽었는지 — 판이 최대 거리에 닿았을 때다. 판이 스테이지보다 짧으면 움직일 거리가 없으니
    /// 끝으로 치지 않는다.</summary>
    public bool AtEnd(double t) => MaxOffset > 0 && Offset(t) >= MaxOffset - 0.5;

    /// <summary>현재 속도로 끝에 닿을 시각. 달리지 않으면 잴 수 없다.</summary>
    public double? EndTime()
    {
        if (Speed <= 0) return null;
        var end = MaxOffset + LineY;
        // If the anchor is already at or past the end, the end time is the anchor time itself.
        return basePos >= end ? baseTime : baseTime + (end - basePos) / Speed;
    }

    /// <summary>
    /// Must run before the field that changes Speed is updated, because Pos(t) has to be measured
    /// at the old speed.
    /// </summary>
    private void Rebase(double t)
    {
        basePos = Pos(t);
        baseTime = t;
    }

    /// <summary>처음으로 — 판을 맨 위에 둔다.</summary>
    public void Reset(double t) { basePos = 0; baseTime = t; Paused = false; }

    /// <summary>읽기 시작·끝. 켜질 때의 자리는 <see cref="Reset"/>이 정한다.</summary>
    public void SetRunning(bool on, double t)
    {
        if (on == Running) return;
        Rebase(t);
        Running = on;
    }

    /// <summary>읽기를 잠깐 멈추고 잇는다.</summary>
    public void SetPaused(bool on, double t)
    {
        if (on == Paused) return;
        Rebase(t);
        Paused = on;
    }

    /// <summary>읽기 속도를 새로 준다(음절/분). 지금 놓인 자리를 잡아 매단다 — 다시 기준을 잡지 않으면
    /// 진행 중에 속도를 바꿀 때 판이 다른 자리로 튄다.</summary>
    public void SetRate(int r, double t)
    {
        Rebase(t);
        Rate = Math.Clamp(r, MinRate, MaxRate);
    }

    /// <summary>판 높이나 스테이지 높이가 바뀔 때. 지금 자리를 잡은 뒤 판 높이의 비율대로 옮겨 잡는다.</summary>
    public void SetGeometry(double content, double viewport, double t)
    {
        if (content == Content && viewport == Viewport) return;
        Rebase(t);
        // Scales the position with the board height, so the same share of text has been read. For
        // example, 500 of 2000 px becomes 1000 of 4000 px.
        if (Content > 0 && content > 0) basePos *= content / Content;
        Content = content;
        Viewport = viewport;
        // Clamped after the new sizes are stored, so the cap uses the new MaxOffset + LineY.
        basePos = Math.Min(basePos, MaxOffset + LineY);
    }

    /// <summary>대본 음절수가 바뀔 때. 지금 놓인 자리를 잡아 매단다.</summary>
    public void SetSyllables(int n, double t)
    {
        if (n == Syllables) return;
        Rebase(t);
        Syllables = n;
    }

    /// <summary>손으로 판을 dy만큼 옮긴다. 지금 자리를 잡은 뒤 화면상 자리에 더해 범위 안에 묶는다.</summary>
    public void Nudge(double dy, double t)
    {
        Rebase(t);
        var page = Math.Clamp(Offset(t) + dy, 0, MaxOffset);
        // A nonzero page is stored as page + LineY, so Offset(t) returns exactly page. At the top
        // the position goes back to 0, so the LineY lead-in runs again before the board moves.
        basePos = page > 0 ? page + LineY : 0; // 맨 위로 왔으면 처음 자리로 돌린다
    }

    /// <summary>음절을 센다 — 가-힣과 숫자는 하나씩; 그 밖의 글자는 모두 모아 셋마다 음절 하나로 친다
    /// (올림).</summary>
    public static int CountSyllables(string text)
    {
        var syllables = 0;
        var letters = 0;
        foreach (var ch in text)
        {
            if (ch is >= '가' and <= '힣' or >= '0' and <= '9') { syllables++; continue; }
            // Only characters that pass IsLetter count toward the groups of three. Spaces and
            // punctuation add nothing.
            if (char.IsLetter(ch)) letters++;
        }
        // Other letters are rounded up in groups of three: 4 letters count as 2, 3 count as 1, 0
        // count as 0. An empty script gives 0, and then Speed is 0.
        return syllables + (letters + 2) / 3;
    }

    /// <summary>읽기 속도의 이름표. 프리셋은 이름으로, 나머지는 분당 음절수로 보인다.</summary>
    public static string Label(int rate) => rate switch
    {
        240 => "느리게",
        300 => "보통",
        360 => "빠르게",
        _ => $"분당 {rate}음절",
    };

    /// <summary>
    /// These hold the same values that Label names. The middle one equals DefaultRate.
    /// </summary>
    public static readonly int[] Presets = [240, 300, 360];
}
