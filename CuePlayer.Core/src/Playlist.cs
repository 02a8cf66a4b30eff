/*
 * Defines a loaded playlist with its tracks and the JSON-stored form, whose items hold a path plus
 * an optional file id, section marker and host script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CuePlayer.Core;

/// <summary>재생 목록 하나와 그 트랙들.</summary>
public sealed class Playlist
{
    public required string Id { get; init; }           // 목록을 가리키는 키(저장 목록은 "pl:" + Id)
    public required string Name { get; init; }
    public required IReadOnlyList<Track> Tracks { get; init; }
    /// <summary>
    /// Recounted on each read by scanning every track's Missing flag.
    /// </summary>
    public int MissingCount => Tracks.Count(t => t.Missing);
}

/// <summary>목록 안의 구간 표시. 이름과 구간 앞에서 멈출지 여부.</summary>
public sealed record ListSection(string Name, bool Stop);

/// <summary>저장되는 재생 목록(JSON으로 직렬화).</summary>
public sealed class StoredPlaylist
{
    [JsonIgnore] public string Key => "pl:" + Id;
    /// <summary>
    /// Each new instance gets a fresh uppercase GUID; deserializing overwrites it when the JSON
    /// carries an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public string Name { get; set; } = "";

    public sealed class Item
    {
        public string Path { get; set; } = "";
        /// <summary>
        /// Null optional fields are left out of the JSON.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FileId { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ListSection? Section { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? HostScript { get; set; }
        /// <summary>
        /// Shallow copy; the ListSection record is shared, not duplicated.
        /// </summary>
        public Item Clone() => new() { Path = Path, FileId = FileId, Section = Section, HostScript = HostScript };
    }

    public List<Item> Items { get; set; } = new();
}
