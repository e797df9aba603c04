/*
 * Presents a Spotify account's library as a browsable tree and starts playback of chosen items
 * through the SpotifyAPI.Web client. The fixed root categories supply container ids to
 * BrowseAsync. BrowseAsync routes each id by prefix to a helper that fetches one page and maps API
 * models to BrowseItem records. Album and playlist items carry ids in the same prefixed form, so
 * browsing one of them routes straight back into the matching helper. The public browse and play
 * methods wrap private core methods with the component's error-handling extensions. Both cores
 * read the authentication flag and client from the shared ISpotifyService, and do nothing when it
 * is not authenticated.
 */
using System.Net;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using SpotifyAPI.Web;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

internal class SpotifyBrowseCapability : IBrowseCapability, ISpotifyAudioComponentCapability
{
    /// <summary>
    /// Both dependencies are assigned once in the constructor; every item built here takes its
    /// Brand and Id from the component.
    /// </summary>
    private SpotifyAudioComponent _audioComponent = null!;
    private ISpotifyService _spotifyService = null!;
    private const string Ecosystem = "Spotify";
    /// <summary>
    /// Returned as a status message instead of items for any container id starting with
    /// "spotify:category:", whether routed normally or after a failure.
    /// </summary>
    private const string CategoryUnavailableMessage = "Spotify does not make this category available to this app. Individual playlists saved in Spotify remain available under My Playlists.";
    /// <summary>
    /// Shown when a playlist's track list is refused with HTTP 403 or comes back with no items, and
    /// attached to every page of the user's playlists.
    /// </summary>
    private const string PlaylistContentsUnavailableMessage = "Spotify only shares track lists for playlists you own or collaborate on. You can still start other playlists from My Playlists or search results.";
    
    public SpotifyBrowseCapability(SpotifyAudioComponent spotifyAudioComponent, ISpotifyService spotifyService)
    {
        _audioComponent = spotifyAudioComponent;
        _spotifyService = spotifyService;
    }
    
    public string AudioComponentId => _audioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <summary>
    /// Builds the list in memory and returns an already-completed task. The three ids must match
    /// the literal cases in BrowseAsyncCore's switch, or browsing them yields an empty result.
    /// </summary>
    public Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<BrowseCategory> categories =
        [
            new BrowseCategory
            {
                Id = "spotify:root:liked-songs",
                Name = "Liked Songs",
                Icon = "\uEB51",
                AudioComponentId = AudioComponentId,
                Tag = BrowseCategoryTag.Playlists
            },
            new BrowseCategory
            {
                Id = "spotify:root:saved-albums",
                Name = "Saved Albums",
                Icon = "\uE93C",
                AudioComponentId = AudioComponentId,
                Tag = BrowseCategoryTag.Albums
            },
            new BrowseCategory
            {
                Id = "spotify:root:playlists",
                Name = "My Playlists",
                Icon = "\uE90B",
                AudioComponentId = AudioComponentId,
                Tag = BrowseCategoryTag.Playlists
            }
        ];
        return Task.FromResult(categories);
    }

    public Task<BrowseResult> BrowseAsync(string containerId, int page, int pageSize, CancellationToken cancellationToken)
    {
        // Chosen before the call so that when error handling replaces a failed result, category
        // ids still carry their explanation; any other id falls back to an empty result.
        var fallback = containerId.StartsWith("spotify:category:", StringComparison.Ordinal)
            ? new BrowseResult { StatusMessage = CategoryUnavailableMessage }
            : new BrowseResult();

        return BrowseAsyncCore(containerId, page, pageSize, cancellationToken)
            .WithErrorHandlingOrDefault(_audioComponent, fallback);
    }

    /// <summary>
    /// Playback failures go to the component's error handling instead of producing a value.
    /// </summary>
    public Task PlayItemAsync(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken)
        => PlayItemAsyncCore(item, action, cancellationToken).WithErrorHandling(_audioComponent);

    public void Connect()
    {
    }

    public void Disconnect()
    {
    }

    /// <summary>
    /// Returns an empty result when unauthenticated. Otherwise it fetches the page for the
    /// container, which may hold items or only a status message.
    /// </summary>
    private async Task<BrowseResult> BrowseAsyncCore(string containerId, int page, int pageSize, CancellationToken cancellationToken)
    {
        if (!_spotifyService.IsAuthenticated)
            return new BrowseResult { TotalCount = 0 };
        var client = _spotifyService.ApiClient;
        
        // Saved albums and artist albums are capped at 20 per request, everything else at 50. For
        // example, pageSize 100 with page 2 gives limit 50 and offset 100 for liked songs, but
        // limit 20 and offset 40 for saved albums. pageSize 0 becomes 1, and a negative page
        // becomes offset 0.
        var maxPageSize = containerId == "spotify:root:saved-albums" || containerId.StartsWith("spotify:artist:", StringComparison.Ordinal) ? 20 : 50;
        var effectivePageSize = Math.Clamp(pageSize, 1, maxPageSize);
        var offset = Math.Max(page, 0) * effectivePageSize;

        try
        {
            // Exact root ids are matched first, then prefixes. The category arm comes before the
            // playlist, album and artist arms. Unknown ids, including track ids, yield an empty
            // result.
            return containerId switch
            {
                "spotify:root:liked-songs" => await BrowseSavedTracksAsync(client, offset, effectivePageSize),
                "spotify:root:saved-albums" => await BrowseSavedAlbumsAsync(client, offset, effectivePageSize),
                "spotify:root:playlists" => await BrowseUserPlaylistsAsync(client, offset, effectivePageSize),
                var id when id.StartsWith("spotify:category:", StringComparison.Ordinal) => new BrowseResult { StatusMessage = CategoryUnavailableMessage },
                var id when id.StartsWith("spotify:playlist:") => await BrowsePlaylistTracksAsync(client, id["spotify:playlist:".Length..], offset, effectivePageSize),
                var id when id.StartsWith("spotify:album:") => await BrowseAlbumTracksAsync(client, id["spotify:album:".Length..], offset, effectivePageSize),
                var id when id.StartsWith("spotify:artist:") => await BrowseArtistAlbumsAsync(client, id["spotify:artist:".Length..], offset, effectivePageSize),
                _ => new BrowseResult()
            };
        }
        catch (APIException exception) when (exception.Response?.StatusCode == HttpStatusCode.Forbidden && containerId.StartsWith("spotify:playlist:", StringComparison.Ordinal))
        {
            // Only a 403 on a playlist container becomes a message here. Every other exception
            // propagates to the wrapper in BrowseAsync, which substitutes the fallback.
            return new BrowseResult { StatusMessage = PlaylistContentsUnavailableMessage };
        }
    }

    private async Task PlayItemAsyncCore(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        if (!_spotifyService.IsAuthenticated)
            return;
        var client = _spotifyService.ApiClient;
        
        // Play individual track
        if (item.Type == BrowseItemType.Track && item.NativeReference is string uri)
        {
            // PlayNow replaces current playback with this single track. AddToQueue and PlayNext
            // both append it to the end of the queue. Any other action does nothing.
            switch (action)
            {
                case PlaybackAction.PlayNow:
                    await client.Player.ResumePlayback(
                        new PlayerResumePlaybackRequest { Uris = [uri] });
                    break;
                case PlaybackAction.AddToQueue or PlaybackAction.PlayNext:
                    await client.Player.AddToQueue(
                        new PlayerAddToQueueRequest(uri));
                    break;
            }
        }
        else if (action == PlaybackAction.PlayNow && item is { Type: BrowseItemType.Album or BrowseItemType.Playlist } && item.NativeReference is string contextUri)
        {
            // Albums and playlists play as a context URI only on PlayNow. Queue actions on
            // containers, and items of other types, are ignored.
            await client.Player.ResumePlayback(
                new PlayerResumePlaybackRequest { ContextUri = contextUri });
        }
    }

    private async Task<BrowseResult> BrowseSavedTracksAsync(SpotifyClient client, int offset, int limit)
    {
        // Null Items gives an empty page. When Total is null, TotalCount falls back to the number
        // of items on this page.
        var saved = await client.Library.GetTracks(new LibraryTracksRequest { Offset = offset, Limit = limit });
        var items = saved.Items?.Select(ToBrowseItem).ToList() ?? [];

        return new BrowseResult
        {
            Items = items,
            TotalCount = saved.Total ?? items.Count
        };
    }

    private async Task<BrowseResult> BrowseSavedAlbumsAsync(SpotifyClient client, int offset, int limit)
    {
        var saved = await client.Library.GetAlbums(new LibraryAlbumsRequest { Offset = offset, Limit = limit });
        // Several artists become one comma-separated string. A missing artist list gives an empty
        // string.
        var items = saved.Items?.Select(saved => new BrowseItem
        {
            Id = $"spotify:album:{saved.Album.Id}",
            Name = saved.Album.Name,
            Type = BrowseItemType.Album,
            ImageUrl = saved.Album.Images?.FirstOrDefault()?.Url,
            IsPlayable = true,
            IsContainer = true,
            Ecosystem = Ecosystem,
            SourceDeviceName = _audioComponent.Brand,
            AudioComponentId = AudioComponentId,
            Artist = string.Join(", ", saved.Album.Artists?.Select(a => a.Name) ?? Array.Empty<string>()),
            NativeReference = saved.Album.Uri
        }).ToList() ?? [];

        return new BrowseResult
        {
            Items = items,
            TotalCount = saved.Total ?? items.Count
        };
    }

    private async Task<BrowseResult> BrowseUserPlaylistsAsync(SpotifyClient client, int offset, int limit)
    {
        // Fetches one page of the current user's own saved and followed playlists, at most 50
        // entries.
        var playlists = await client.Playlists.CurrentUsers(new PlaylistCurrentUsersRequest { Offset = offset, Limit = limit });
        var items = playlists.Items?.Select(p => new BrowseItem
        {
            Id = $"spotify:playlist:{p.Id}",
            Name = p.Name ?? string.Empty,
            Type = BrowseItemType.Playlist,
            ImageUrl = p.Images?.FirstOrDefault()?.Url,
            IsPlayable = true,
            IsContainer = true,
            Ecosystem = Ecosystem,
            SourceDeviceName = _audioComponent.Brand,
            AudioComponentId = AudioComponentId,
            NativeReference = p.Uri
        }).ToList() ?? [];

        // Added to every page because some of these playlists may later refuse to list their
        // tracks.
        return new BrowseResult
        {
            Items = items,
            TotalCount = playlists.Total ?? items.Count,
            StatusMessage = PlaylistContentsUnavailableMessage
        };
    }

    private async Task<BrowseResult> BrowsePlaylistTracksAsync(SpotifyClient client, string playlistId, int offset, int limit)
    {
        // Requests all item types, then keeps only FullTrack entries, so episodes and other
        // non-track items are dropped. A page can therefore hold fewer than limit items, while
        // TotalCount still counts every entry in the playlist.
        var playlist = await client.Playlists.GetPlaylistItems(
            playlistId,
            new PlaylistGetItemsRequest(PlaylistGetItemsRequest.AdditionalTypes.All) { Offset = offset, Limit = limit });

        var items = playlist.Items?
            .Where(pt => pt.Item is FullTrack)
            .Select(pt => ToBrowseItem(pt))
            .ToList() ?? [];

        return new BrowseResult
        {
            Items = items,
            TotalCount = playlist.Total ?? items.Count,
            StatusMessage = playlist.Items is null ? PlaylistContentsUnavailableMessage : null
        };
    }

    /// <summary>
    /// Makes two API calls: one for the album itself and one for the requested page of its tracks.
    /// </summary>
    private async Task<BrowseResult> BrowseAlbumTracksAsync(SpotifyClient client, string albumId, int offset, int limit)
    {
        // The album's name and first image are copied onto every track in the page.
        var album = await client.Albums.Get(albumId);
        var tracks = await client.Albums.GetTracks(albumId, new AlbumTracksRequest { Offset = offset, Limit = limit });

        var items = tracks.Items?.Select(t => new BrowseItem
        {
            Id = $"spotify:track:{t.Id}",
            Name = t.Name,
            Type = BrowseItemType.Track,
            ImageUrl = album.Images?.FirstOrDefault()?.Url,
            IsPlayable = true,
            IsContainer = false,
            Ecosystem = Ecosystem,
            SourceDeviceName = _audioComponent.Brand,
            AudioComponentId = AudioComponentId,
            Artist = string.Join(", ", t.Artists?.Select(a => a.Name) ?? Array.Empty<string>()),
            Album = album.Name,
            Duration = TimeSpan.FromMilliseconds(t.DurationMs),
            NativeReference = t.Uri
        }).ToList() ?? [];

        return new BrowseResult
        {
            Items = items,
            TotalCount = tracks.Total ?? items.Count
        };
    }

    private async Task<BrowseResult> BrowseArtistAlbumsAsync(SpotifyClient client, string artistId, int offset, int limit)
    {
        // The limit arriving here has already been clamped to at most 20 for artist containers.
        var albums = await client.Artists.GetAlbums(artistId, new ArtistsAlbumsRequest { Offset = offset, Limit = limit });
        // Each album item's Id uses the "spotify:album:" prefix, so opening it routes to
        // BrowseAlbumTracksAsync.
        var items = albums.Items?.Select(a => new BrowseItem
        {
            Id = $"spotify:album:{a.Id}",
            Name = a.Name,
            Type = BrowseItemType.Album,
            ImageUrl = a.Images?.FirstOrDefault()?.Url,
            IsPlayable = true,
            IsContainer = true,
            Ecosystem = Ecosystem,
            SourceDeviceName = _audioComponent.Brand,
            AudioComponentId = AudioComponentId,
            Artist = string.Join(", ", a.Artists?.Select(ar => ar.Name) ?? Array.Empty<string>()),
            NativeReference = a.Uri
        }).ToList() ?? [];

        return new BrowseResult
        {
            Items = items,
            TotalCount = albums.Total ?? items.Count
        };
    }

    /// <summary>
    /// Maps a saved library track. Image and album name come from the track's album when present,
    /// and stay null otherwise.
    /// </summary>
    private BrowseItem ToBrowseItem(SavedTrack saved) => new()
    {
        Id = $"spotify:track:{saved.Track.Id}",
        Name = saved.Track.Name,
        Type = BrowseItemType.Track,
        ImageUrl = saved.Track.Album?.Images?.FirstOrDefault()?.Url,
        IsPlayable = true,
        IsContainer = false,
        Ecosystem = Ecosystem,
        SourceDeviceName = _audioComponent.Brand,
        AudioComponentId = AudioComponentId,
        Artist = string.Join(", ", saved.Track.Artists?.Select(a => a.Name) ?? Array.Empty<string>()),
        Album = saved.Track.Album?.Name,
        Duration = TimeSpan.FromMilliseconds(saved.Track.DurationMs),
        NativeReference = saved.Track.Uri
    };

    private BrowseItem ToBrowseItem(PlaylistTrack<IPlayableItem> pt)
    {
        // The cast depends on the FullTrack filter in BrowsePlaylistTracksAsync. Calling this with
        // any other item type throws InvalidCastException.
        var track = (FullTrack)pt.Item!;
        return new BrowseItem
        {
            Id = $"spotify:track:{track.Id}",
            Name = track.Name,
            Type = BrowseItemType.Track,
            ImageUrl = track.Album?.Images?.FirstOrDefault()?.Url,
            IsPlayable = true,
            IsContainer = false,
            Ecosystem = Ecosystem,
            SourceDeviceName = _audioComponent.Brand,
            AudioComponentId = AudioComponentId,
            Artist = string.Join(", ", track.Artists?.Select(a => a.Name) ?? Array.Empty<string>()),
            Album = track.Album?.Name,
            Duration = TimeSpan.FromMilliseconds(track.DurationMs),
            NativeReference = track.Uri
        };
    }
}
