namespace CuePlayer.Core;

/// <summary>
/// 화면(앱 창 <b>및</b> 원격 화면)이 <see cref="ClockFace"/>를 받아 프롬프터 흐름을 굴리는
/// 조작을 한 곳에 모은다. 창과 웹이 같은 <see cref="PrompterFlow"/>를 같은 규칙으로 굴리게 한다.
///
/// UI 어댑터(창·웹 화면)는 여기서 도출된 위치를 표시만 한다.
/// </summary>
public sealed class PrompterState(int rate = PrompterFlow.DefaultRate)
{
    public PrompterFlow Flow { get; } = new(rate);

    /// <summary>자동 굴림 스위치 — 끄면 흐름을 멈춘다.</summary>
    public bool AutoFlow { get; set; } = true;

    private string runKey = "";

    /// <summary>얼굴 하나를 흐름에 건다. 돌아온 값은 "새 대본이 왔다"(true) — 그때 흐름은 처음부터
    /// 다시 읽고 음절을 새로 센다. 진행 여부는 매번 얼굴·자동 굴림 스위치·대본 유무로 정한다.</summary>
    public bool Apply(ClockFace f, double t)
    {
        var key = f.FlowKey + "\u0001" + f.Script;
        var reset = key != runKey;
        if (reset)
        {
            runKey = key;
            // Reset comes before SetSyllables. SetSyllables rebases at the same t, so the position
            // stays at 0.
            Flow.Reset(t); // 첫 줄부터 새로 읽는다
            // 음절은 대본이 바뀔 때만 센다.
            Flow.SetSyllables(PrompterFlow.CountSyllables(f.Script), t);
        }
        // Evaluated on every call. SetRunning ignores a value equal to the current one, so
        // repeated applies do not move the anchor.
        Flow.SetRunning(f.Flowing && AutoFlow && f.Script.Length > 0, t);
        return reset;
    }

    /// <summary>프레임마다 다시 그려야 하는지 — 판이 움직이고 아직 끝에 닿지 않았을 때.</summary>
    public bool Framing(double t) => Flow.Speed > 0 && !Flow.AtEnd(t);
}
