/*
 * Turns a remote API request (HTTP method, raw path and optional JSON body) into a RemoteRoute, or
 * into a ParseError with an optional message. It also derives short hashed ids for tracks and
 * playlists. Parse strips the query, requires the prefix and splits the rest into segments. It
 * then folds id-bearing segments into wildcard patterns, switches on the pattern and checks the
 * method and body fields. The local helpers read typed fields so that a field of the wrong JSON
 * kind counts as absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CuePlayer.Core;

/// <summary>A remote API request resolved to a route.</summary>
public sealed record RemoteRoute(RemoteRouteKind Kind, string? PlaylistId = null,
    string? TrackId = null, double Value = 0, bool Enabled = false, int Slot = 0)
{
    /// <summary>
    /// Every route lives under this prefix, and Parse compares it ordinally, so "/API/v1/status"
    /// gives NotFound.
    /// </summary>
    public const string Prefix = "/api/v1";

    /// <summary>Text elements allowed in one live announcement.</summary>
    public const int MaxAnnounce = 300;

    /// <summary>Length of a string in text elements.</summary>
    public static int Length(string s) => new StringInfo(s).LengthInTextElements;

    /// <summary>True for routes that never change state, logs, Brain, or settings.</summary>
    public bool IsRead => Kind is RemoteRouteKind.Status or RemoteRouteKind.Playlists
        or RemoteRouteKind.Playlist or RemoteRouteKind.AnnounceInfo
        or RemoteRouteKind.AnnounceCompose;

    /// <summary>Manual announce text (Kind == Announce only).</summary>
    public string? Text { get; init; }

    /// <summary>Manual announce voice id; null follows the app's remote voice (Kind == Announce only).</summary>
    public string? Voice { get; init; }

    /// <summary>Manual announce chime for this request (Kind == Announce only).</summary>
    public string? Chime { get; init; }

    /// <summary>Fast-announce template id (Kind == AnnounceCompose only).</summary>
    public string? TemplateId { get; init; }

    /// <summary>Decoded compose fields (Kind == AnnounceCompose only).</summary>
    public IReadOnlyDictionary<string, string>? Values { get; init; }

    /// <summary>Sound-pad reference id (Kind == PadSound only).</summary>
    public string? SoundId { get; init; }

    /// <summary>
    /// Only None comes with a non-null route; NotFound and MethodNotAllowed carry no message, and
    /// BadRequest carries a Korean text meant for the caller.
    /// </summary>
    public static (RemoteRoute? Route, ParseError Error, string? Message) Parse(
        string method, string rawPath, JsonObject? body)
    {
        // A null body becomes an empty object, so missing fields read as null and produce
        // BadRequest messages instead of exceptions.
        var o = body ?? [];
        // The query string is dropped; splitting with count 2 keeps only what comes before the
        // first '?'.
        var path = rawPath.Split('?', 2)[0];
        // The trailing slash is required, so a bare "/api/v1" is NotFound.
        if (!path.StartsWith(Prefix + "/", StringComparison.Ordinal))
            return (null, ParseError.NotFound, null);
        // Empty segments are removed, so "/api/v1//transport/go/" yields ["transport", "go"] and
        // matches like the clean path.
        var parts = path[(Prefix.Length + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Method names are matched case-insensitively by upper-casing them first.
        var m = method.ToUpperInvariant();

        RemoteRoute Mk(RemoteRouteKind k, string? playlistId = null, string? trackId = null, double value = 0,
            bool b = false, int slot = 0) => new(k, playlistId, trackId, value, b, slot);
        // The route is built either way but returned only when the method matches; otherwise the
        // result is MethodNotAllowed.
        static (RemoteRoute?, ParseError, string?) Want(string want, RemoteRoute r, string m) =>
            m == want ? (r, ParseError.None, null) : (null, ParseError.MethodNotAllowed, null);
        static (RemoteRoute?, ParseError, string?) Bad(string message) =>
            (null, ParseError.BadRequest, message);
        // Only JSON numbers count, so a string such as "12" yields null and the route reports a
        // missing value.
        static double? Num(JsonObject o, string key) =>
            o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? v.GetValue<double>() : null;
        // Only non-empty JSON strings count; "" is treated the same as a missing field.
        static string? Str(JsonObject o, string key) =>
            o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string?>() is { Length: > 0 } s ? s : null : null;
        // Only the literals true and false are accepted; 1 or "true" give null.
        static bool? Bool(JsonObject o, string key) =>
            o["enabled"] is JsonValue v
            && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? v.GetValue<bool>() : null;
        // Builds the compose field map from the "values" object. Strings are copied verbatim, and
        // integral numbers that fit in a long are turned into text. Fractions, booleans, nulls,
        // arrays and nested objects are left out without an error.
        static Dictionary<string, string> Fields(JsonObject o)
        {
            var fields = new Dictionary<string, string>();
            // A missing "values" entry, or one that is not an object, leaves the dictionary empty.
            if (o["values"] is JsonObject values)
                foreach (var (key, node) in values)
                {
                    if (node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        fields[key] = v.GetValue<string>();
                    else if (node is JsonValue n && n.GetValueKind() == System.Text.Json.JsonValueKind.Number
                        && n.TryGetValue<long>(out var number))
                        fields[key] = number.ToString();
                }
            return fields;
        }

        // 알 수 없는 주소를 메서드 오류보다 먼저 판정한다 — 와일드카드가 낯선 경로를
        // 가로채지 않게 한다.
        static string Pattern(string[] parts) => string.Join('/', parts);
        var pattern = parts.Length == 2 && parts[0] == "playlists" ? "playlists/*"
            : parts.Length == 3 && parts[0] == "pads" && parts[1] != "page" ? "pads/*" : Pattern(parts);
        // Several cases check the body before the method. For seek, skip and compose, a wrong
        // method with a bad body gives BadRequest rather than MethodNotAllowed. Seek accepts 0 to
        // 86400 seconds, and skip accepts up to 3600 seconds either way. The pad page must be a
        // whole number from 1 to 999. Announce text is trimmed and then measured in text elements
        // against MaxAnnounce. A pad slot is parsed with NumberStyles.None, so signs and spaces
        // are rejected. Sound assignment further limits the slot to 1–10 and the id to 80
        // characters with no control characters.
        return pattern switch
        {
            "status" => Want("GET", Mk(RemoteRouteKind.Status), m),
            "playlists" => Want("GET", Mk(RemoteRouteKind.Playlists), m),
            "playlists/*" => Want("GET", Mk(RemoteRouteKind.Playlist, parts[1]), m),

            "transport/go" => Want("POST", Mk(RemoteRouteKind.Go,
                playlistId: Str(o, "playlistId"), trackId: Str(o, "trackId")), m),
            "transport/pause" => Want("POST", Mk(RemoteRouteKind.Pause), m),
            "transport/resume" => Want("POST", Mk(RemoteRouteKind.Resume), m),
            "transport/stop" => Want("POST", Mk(RemoteRouteKind.Stop), m),
            "transport/restart" => Want("POST", Mk(RemoteRouteKind.Restart), m),
            "transport/fadeout" => Want("POST", Mk(RemoteRouteKind.Fadeout), m),
            "go-button" => Want("POST", Mk(RemoteRouteKind.GoButton), m),
            "go-button/hold" => Want("POST", Mk(RemoteRouteKind.GoButtonHold), m),
            "transport/next" => Want("POST", Mk(RemoteRouteKind.Next), m),
            "transport/previous" => Want("POST", Mk(RemoteRouteKind.Previous), m),
            "transport/seek" => Num(o, "position") is { } position && double.IsFinite(position)
                && position is >= 0 and <= 86_400
                ? Want("POST", Mk(RemoteRouteKind.Seek, value: position), m)
                : Bad("position(초)이 필요해요"),
            "transport/skip" => Num(o, "by") is { } by && double.IsFinite(by) && Math.Abs(by) <= 3600
                ? Want("POST", Mk(RemoteRouteKind.Skip, value: by), m)
                : Bad("by(초, ±)가 필요해요"),

            "background" => m != "PUT" ? (null, ParseError.MethodNotAllowed, null)
                : Bool(o, "enabled") is { } b ? (Mk(RemoteRouteKind.Background, b: b), ParseError.None, null)
                : Bad("enabled (true/false) 가 필요해요"),
            "stop-after" => m != "PUT" ? (null, ParseError.MethodNotAllowed, null)
                : Bool(o, "enabled") is { } s ? (Mk(RemoteRouteKind.StopAfter, b: s), ParseError.None, null)
                : Bad("enabled (true/false) 가 필요해요"),
            "repeat" => m != "PUT" ? (null, ParseError.MethodNotAllowed, null)
                : Bool(o, "enabled") is { } r ? (Mk(RemoteRouteKind.RepeatOne, b: r), ParseError.None, null)
                : Bad("enabled (true/false) 가 필요해요"),

            "pads/stop" => Want("POST", Mk(RemoteRouteKind.PadsStop), m),
            "pads/page/next" => Want("POST", Mk(RemoteRouteKind.PadPageNext), m),
            "pads/page/previous" => Want("POST", Mk(RemoteRouteKind.PadPagePrevious), m),
            "pads/page" => m != "PUT" ? (null, ParseError.MethodNotAllowed, null)
                : Num(o, "page") is { } p && double.IsFinite(p) && p == Math.Floor(p) && p is >= 1 and <= 999
                    ? (Mk(RemoteRouteKind.PadPage, value: p), ParseError.None, null)
                    : Bad("page(뱅크 번호, 1부터)가 필요해요"),

            "announce" => m switch
            {
                "GET" => (Mk(RemoteRouteKind.AnnounceInfo), ParseError.None, null),
                "POST" => Str(o, "text") is { } raw && raw.Trim() is var t && t.Length > 0
                          ? Length(t) > MaxAnnounce ? Bad($"문장은 {MaxAnnounce}자까지예요")
                            : (Mk(RemoteRouteKind.Announce) with { Text = t, Voice = Str(o, "voice"), Chime = Str(o, "chime") }, ParseError.None, null)
                          : Bad("text(방송할 문장)가 필요해요"),
                _ => (null, ParseError.MethodNotAllowed, null),
            },
            "announce/stop" => Want("POST", Mk(RemoteRouteKind.AnnounceStop), m),

            "announce/compose" => Str(o, "templateId") is not { } tmpl ? Bad("templateId(빠른 문장 종류)가 필요해요")
                : Want("POST", Mk(RemoteRouteKind.AnnounceCompose) with
                    {
                        TemplateId = tmpl,
                        Values = Fields(o),
                    }, m),

            // 효과음 칸
            "pads/*" => int.TryParse(parts[1], NumberStyles.None, null, out var slot) && slot >= 1
                ? parts[2] switch
                {
                    "trigger" => Want("POST", Mk(RemoteRouteKind.PadTrigger, slot: slot), m),
                    "stop" => Want("POST", Mk(RemoteRouteKind.PadStop, slot: slot), m),
                    "sound" => m != "PUT"
                        ? (null, ParseError.MethodNotAllowed, null)
                        : slot > 10
                            ? Bad($"칸 번호는 1~{10}이에요")
                            : Str(o, "sfx") is { Length: <= 80 } sfx && !sfx.Any(char.IsControl)
                                ? (Mk(RemoteRouteKind.PadSound, slot: slot) with { SoundId = sfx }, ParseError.None, null)
                                : Bad("sfx(효과음 id)가 필요해요"),
                    _ => (null, ParseError.NotFound, null),
                }
                : Bad("자리 번호는 1부터예요"),

            _ => (null, ParseError.NotFound, null),
        };
    }

    /// <summary>Short id of a track path: "t" and the first 6 bytes of its SHA-256 as hex.</summary>
    public static string TrackID(Track t) => "t" + ShortHash(t.Path);
    /// <summary>Short id of a playlist id: "p" and the first 6 bytes of its SHA-256 as hex.</summary>
    public static string PlaylistID(Playlist p) => "p" + ShortHash(p.Id);
    /// <summary>
    /// The string is hashed as UTF-8, and the first 6 bytes become 12 lowercase hex characters. An
    /// id is therefore 13 characters, for example "t" followed by 12 hex digits, and the same input
    /// always gives the same id.
    /// </summary>
    public static string ShortHash(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)).AsSpan(0, 6));

    /// <summary>
    /// The kind of parse failure, so the caller can pick the response status; None means a route
    /// was produced.
    /// </summary>
    public enum ParseError { None, NotFound, MethodNotAllowed, BadRequest }
}
