/*
 * Records one broadcast and renders it as a one-line log entry with a localized kind label.
 */
namespace CuePlayer.Core;

using System.Text.Json.Serialization;

public sealed record BroadcastLog(Guid Id, DateTime Date, string Text, string Voice, BroadcastKind Kind)
{
    /// <summary>
    /// Any kind other than Favorite or Scheduled, including undefined enum values, gets the last
    /// label.
    /// </summary>
    public static string KindName(BroadcastKind k) => k switch
    {
        BroadcastKind.Favorite => "즐겨찾기",
        BroadcastKind.Scheduled => "예약",
        _ => "즉시",
    };
    /// <summary>
    /// Timestamp uses the 24-hour clock.
    /// </summary>
    public string Line => $"{Date:yyyy-MM-dd HH:mm:ss}  [{KindName(Kind)} · {Voice}]  {Text}";
}
