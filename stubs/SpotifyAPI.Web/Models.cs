// Replacement for SpotifyAPI.Web's response models: the fields the plug-in reads, in the Web API's snake_case JSON.
namespace SpotifyAPI.Web;

public interface IPlayableItem
{
    /// <summary>
    /// Type is the JSON text ("track", "episode") here; the library's IPlayableItem exposes an
    /// ItemType enum.
    /// </summary>
    string Type { get; }
}

public class Image { public string Url { get; set; } = ""; }
public class SimpleArtist { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Uri { get; set; } = ""; }
public class FullArtist : SimpleArtist { public List<Image> Images { get; set; } = []; }
public class SimpleAlbum
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Uri { get; set; } = "";
    public List<Image> Images { get; set; } = [];
    public List<SimpleArtist> Artists { get; set; } = [];
}
public class FullAlbum : SimpleAlbum { }
public class SimpleTrack
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Uri { get; set; } = "";
    public int DurationMs { get; set; }
    public List<SimpleArtist> Artists { get; set; } = [];
}
public class FullTrack : SimpleTrack, IPlayableItem
{
    public string Type { get; set; } = "track";
    public SimpleAlbum Album { get; set; } = new();
}
public class FullEpisode : IPlayableItem
{
    public string Type { get; set; } = "episode";
    public string Name { get; set; } = "";
}
public class FullPlaylist { public string? Id { get; set; } public string? Name { get; set; } public string? Uri { get; set; } public List<Image>? Images { get; set; } }
public class PlaylistTrack<T> { public T? Item { get; set; } }
public class SavedTrack { public FullTrack Track { get; set; } = new(); }
public class SavedAlbum { public FullAlbum Album { get; set; } = new(); }
public class Paging<T> { public List<T>? Items { get; set; } public int? Total { get; set; } public int? Offset { get; set; } public int? Limit { get; set; } }
public class PrivateUser { public string Id { get; set; } = ""; public string? DisplayName { get; set; } }
public class Device { public string Id { get; set; } = ""; public bool IsActive { get; set; } public string Name { get; set; } = ""; public string Type { get; set; } = ""; }
public class DeviceResponse { public List<Device> Devices { get; set; } = []; }
public class Context { public string Type { get; set; } = ""; public string Uri { get; set; } = ""; }
public class CurrentlyPlaying { public IPlayableItem? Item { get; set; } public bool IsPlaying { get; set; } public int? ProgressMs { get; set; } public Context? Context { get; set; } }
public class CurrentlyPlayingContext
{
    public Device? Device { get; set; }
    public IPlayableItem? Item { get; set; }
    public bool IsPlaying { get; set; }
    public int ProgressMs { get; set; }
    public bool ShuffleState { get; set; }
    /// <summary>
    /// A response without repeat_state leaves "off" here, where the library's model leaves null.
    /// </summary>
    public string RepeatState { get; set; } = "off";
    public Context? Context { get; set; }
}
public class QueueResponse { public IPlayableItem? CurrentlyPlaying { get; set; } public List<IPlayableItem> Queue { get; set; } = []; }
public class SearchResponse
{
    public Paging<FullTrack>? Tracks { get; set; }
    public Paging<SimpleAlbum>? Albums { get; set; }
    public Paging<FullArtist>? Artists { get; set; }
    public Paging<FullPlaylist>? Playlists { get; set; }
}
public class PKCETokenResponse
{
    public string AccessToken { get; set; } = "";
    public string TokenType { get; set; } = "";
    public int ExpiresIn { get; set; }
    public string Scope { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}
