namespace CuePlayer.Core;

/// <summary>창 끝의 시계에 나갈 내용. <see cref="ClockFaceMaker.Base"/> 가 만듭니다.</summary>
/// <param name="Status">작은 표시 — 시계 위. "" 이면 자리를 접어요.</param>
/// <param name="Title">지금 곡 제목.</param>
/// <param name="Time">시곗바늘 — 남은 시간.</param>
/// <param name="Tone">시곗바늘 색 — 5·15초 남으면 붉어져요.</param>
/// <param name="Next">다음에 나갈 것 — "다음: …" · "다음: 예약 방송 15:00" · "한 곡 반복" · "마지막 곡". "" 이면 접어요.</param>
/// <param name="Script">스크립트. "" 이면 없는 것.</param>
/// <param name="NextScript">다음 호스트 카드의 것. "" 이면 없는 것.</param>
/// <param name="Flowing">시계가 흐르는 중인지.</param>
/// <param name="FlowKey">시계를 다시 뽑을 값.</param>
public sealed record ClockFace(string Status = "", string Title = "대기", string Time = "--:--",
    ClockTone Tone = ClockTone.Dim, string Next = "", string Script = "", string NextScript = "",
    bool Flowing = false, string FlowKey = "");
