using System;
using System.Collections.Generic;
using System.Linq;

namespace CuePlayer.Core;

/// <summary>송출자가 표시대 화면에 띄우는 한 줄 메시지. Text가 비면 표시대는 메시지를 숨긴다.
/// 프리셋이 아닌 메시지는 최근 목록으로 설정에 남긴다.</summary>
public sealed class HostMessage
{
    public const int MaxLength = 40;
    /// <summary>
    /// The shared instance has no store, so its recent list is never saved.
    /// </summary>
    public static HostMessage Shared { get; set; } = new(null);
    public static readonly string[] Presets = { "1분 남았어요", "30초 남았어요", "마무리해 주세요", "잠시 대기해 주세요", "천천히 하셔도 돼요", "마이크 가까이 대 주세요" };

    private const string RecentKey = "hostMessageRecent";
    private SettingsStore? store;

    public HostMessage(SettingsStore? store = null)
    {
        this.store = store;
        Text = "";
        Recent = store?.Get<List<string>>(RecentKey) ?? new();
    }
    public string Text { get; private set; }   // 비어 있으면 표시대에서 숨김
    public int Serial { get; private set; }    // 보낼 때마다 하나씩 늘어난다 — 같은 글을 다시 보내도 새 메시지로 알아본다
    public event Action? Changed;
    public List<string> Recent { get; private set; }

    /// <summary>메시지를 보낸다. 정리한 글이 비면 아무것도 하지 않는다.</summary>
    public void Send(string raw)
    {
        var t = Clean(raw);
        if (t.Length == 0) return;
        Text = t;
        Serial++;
        // Presets are never added to the recent list.
        if (!Presets.Contains(t))
        {
            var list = new List<string> { t };
            // The new text goes first and any older copy is dropped, so the list keeps at most
            // four distinct entries.
            list.AddRange(Recent.Where(x => x != t).Take(3));
            Recent = list;
            store?.Set(RecentKey, Recent);
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Clearing does not bump Serial, so only a Send counts as a new message.
        if (Text.Length == 0) return;
        Text = "";
        Changed?.Invoke();
    }

    /// <summary>줄바꿈은 빈칸으로 바꾸고 앞뒤 공백을 없앤 뒤 최대 길이에서 자른다.</summary>
    public static string Clean(string s)
    {
        // Splitting on both characters turns "a\r\nb" into "a  b" with two spaces.
        var single = string.Join(' ', s.Split('\r', '\n')).Trim();
        // The cut falls at 40 UTF-16 code units, which can split a surrogate pair.
        return single.Length <= MaxLength ? single : single[..MaxLength];
    }
}
