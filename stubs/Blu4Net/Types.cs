// Stand-in for Blu4Net (not served by NuGet): the value types the BluOS plug-in reads, filled from the player's XML replies.
namespace Blu4Net;

public enum PlayerState { Unknown, Stopped, Playing, Paused, Streaming, Connecting }

public enum ShuffleMode { Off, On }

public enum RepeatMode { Off, One, All }

public enum GroupingRole { None, Master, Slave }

public sealed record Volume(int Percentage, double Decibel, bool IsMuted);

/// <summary>Song is the queue index of the song now playing (the status's song), null when the status gives none.</summary>
public sealed record PlayPosition(TimeSpan Elapsed, TimeSpan? Length, int? Song);

/// <summary>The fields of one /Status reply that describe the player's state.</summary>
public sealed record PlayerStatus(string? State, string InputId, string Title1, string Title2);

public sealed class PlayerMedia
{
    public IReadOnlyList<string> Titles { get; init; } = [];
    public string? ArtistID { get; init; }
    public Uri? ImageUri { get; init; }
    public string? ServiceName { get; init; }
    public PlayerState PlayerState { get; init; }
    public string? StreamUrl { get; init; }
    public string? SongID { get; init; }
    public string? TrackstationID { get; init; }

    internal string Key => string.Join("\n", [.. Titles, ArtistID, ImageUri?.ToString(), ServiceName, PlayerState.ToString(), StreamUrl, SongID, TrackstationID]);
}

public sealed record InputSourceItem(string Id, string Name, string PlayUrl, Uri? Image);

public sealed record GroupNode(Uri Endpoint, GroupingRole Role);

public sealed record GroupingState(GroupingRole Role, IReadOnlyList<GroupNode> GroupNodes);

/// <summary>One preset stored on the player (named so it does not clash with the host's Preset).</summary>
public sealed record PlayerPreset(int Number, string Name, Uri? ImageUri);

public sealed record PlayQueueInfo(string Name, int Length);

public sealed record PlayQueueSong(int ID, string? Title, string? Artist, string? Album, string? Service);
