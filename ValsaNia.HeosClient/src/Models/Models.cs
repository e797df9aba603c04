using System.Text.Json;

namespace ValsaNia.HeosClient.Models;

/// <summary>A player as listed by player/get_players or player/get_player_info.</summary>
public class HeosPlayer
{
    public long PlayerId { get; init; }
    public string Name { get; init; } = "";
    public string Model { get; init; } = "";
    public string IpAddress { get; init; } = "";

    /// <summary>
    /// A missing or unparsable pid becomes 0, and missing text fields become empty strings.
    /// </summary>
    internal static HeosPlayer From(JsonElement e) => new()
    {
        PlayerId = HeosJson.Long(e, "pid") ?? 0,
        Name = HeosJson.Text(e, "name") ?? "",
        Model = HeosJson.Text(e, "model") ?? "",
        IpAddress = HeosJson.Text(e, "ip") ?? "",
    };
}

/// <summary>A browse or search entry (container, station, song, source, input).</summary>
public class HeosMediaItem
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Container { get; init; }
    public bool Playable { get; init; }
    public string? ContainerId { get; init; }
    public string? MediaId { get; init; }
    public long? SourceId { get; init; }
    public string? ImageUrl { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }

    internal static HeosMediaItem From(JsonElement e) => new()
    {
        Name = HeosJson.Text(e, "name") ?? "",
        Type = HeosJson.Text(e, "type") ?? "",
        Container = HeosJson.Text(e, "container") == "yes",
        Playable = HeosJson.Text(e, "playable") == "yes",
        ContainerId = HeosJson.Text(e, "cid"),
        MediaId = HeosJson.Text(e, "mid"),
        SourceId = HeosJson.Long(e, "sid"),
        ImageUrl = HeosJson.Text(e, "image_url"),
        Artist = HeosJson.Text(e, "artist"),
        Album = HeosJson.Text(e, "album"),
    };
}

/// <summary>A music source from browse/get_music_sources.</summary>
public class HeosMusicSource
{
    public long SourceId { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string? ImageUrl { get; init; }
    public bool Available { get; init; }

    internal static HeosMusicSource From(JsonElement e) => new()
    {
        SourceId = HeosJson.Long(e, "sid") ?? 0,
        Name = HeosJson.Text(e, "name") ?? "",
        Type = HeosJson.Text(e, "type") ?? "",
        ImageUrl = HeosJson.Text(e, "image_url"),
        Available = HeosJson.Text(e, "available") == "true",
    };
}

/// <summary>What a player is playing (player/get_now_playing_media).</summary>
public class HeosNowPlayingMedia
{
    public string? Type { get; init; }
    public string? Song { get; init; }
    public string? Album { get; init; }
    public string? Artist { get; init; }
    public string? ImageUrl { get; init; }
    public string? MediaId { get; init; }
    public int? QueueId { get; init; }
    public long? SourceId { get; init; }
    public string? Station { get; init; }
}

/// <summary>An entry of a player's queue (player/get_queue).</summary>
public class HeosQueueItem
{
    public int QueueId { get; init; }
    public string Song { get; init; } = "";
    public string? Album { get; init; }
    public string? Artist { get; init; }
    public string? ImageUrl { get; init; }
    public string? MediaId { get; init; }
}

/// <summary>Level 0..100 and mute of a player.</summary>
public record HeosVolume(int Level, bool IsMuted);

/// <summary>Repeat and shuffle of a player's queue.</summary>
public record HeosPlayMode(RepeatMode Repeat, bool Shuffle);

/// <summary>A search criterion a source offers (browse/get_search_criteria).</summary>
public record HeosSearchCriteria(int CriteriaId, string Name);

/// <summary>A group and its players (group/get_groups).</summary>
public record HeosGroup(long GroupId, string Name, IReadOnlyList<HeosGroupMember> Members);

/// <summary>
/// Only the role "leader" sets IsLeader.
/// </summary>
public record HeosGroupMember(long PlayerId, string Name, bool IsLeader);

internal static class HeosJson
{
    /// <summary>
    /// Non-string values come back as their raw JSON, so 42 gives "42" and true gives "true", while
    /// objects and arrays give their JSON text. A missing property, a JSON null or a non-object
    /// element gives null.
    /// </summary>
    public static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => v.GetRawText(),
            }
            : null;

    /// <summary>
    /// Numbers sent as JSON numbers or as strings both parse, for example 5 and "5". Anything else,
    /// including "5.0" or an absent key, gives null.
    /// </summary>
    public static long? Long(JsonElement e, string name) =>
        long.TryParse(Text(e, name), out var value) ? value : null;
}
