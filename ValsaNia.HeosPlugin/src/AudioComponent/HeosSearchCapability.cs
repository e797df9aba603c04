/*
 * Searches every available HEOS music source for tracks, albums and artists, turns the hits into
 * generic search results, and later plays a chosen result on the component's player. SearchAsync
 * fetches the sources, checks which search criteria each one offers, and runs up to three searches
 * per source. MapToSearchResult packs the HEOS source, container and media identifiers into
 * HeosSearchPlatformData. PlayItemAsync reads that data back to build queue or stream commands.
 * Both methods read the client and player from the shared HeosAudioComponent at call time, and
 * Connect and Disconnect do nothing of their own.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.HeosClient;
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// Internal HEOS-specific search result data for playback.
/// </summary>
internal sealed class HeosSearchPlatformData
{
    /// <summary>
    /// Gets the HEOS music source ID.
    /// </summary>
    public long SourceId { get; init; }

    /// <summary>
    /// Gets the HEOS music source name.
    /// </summary>
    public string? SourceName { get; init; }

    /// <summary>
    /// Gets the HEOS container ID.
    /// </summary>
    public string? ContainerId { get; init; }

    /// <summary>
    /// Gets the HEOS media item ID.
    /// </summary>
    public string? MediaId { get; init; }

    /// <summary>
    /// Gets whether the item is playable.
    /// </summary>
    public bool Playable { get; init; }

    /// <summary>
    /// Gets whether the item is a container.
    /// </summary>
    public bool IsContainer { get; init; }
}

/// <summary>
/// HEOS implementation of search capability.
/// </summary>
internal class HeosSearchCapability : ISearchCapability, IHeosAudioComponentCapability
{
    private readonly HeosAudioComponent _component;
    /// <summary>
    /// Criteria ids are both looked up in each source's criteria list and passed to
    /// client.SearchAsync, so a source that does not list an id is never searched for that result
    /// type.
    /// </summary>
    private const int ArtistCriteriaId = 1;
    private const int AlbumCriteriaId = 2;
    private const int TrackCriteriaId = 3;

    /// <summary>
    /// Initializes a new instance of the <see cref="HeosSearchCapability"/> class.
    /// </summary>
    /// <param name="heosAudioComponent">The HEOS audio component.</param>
    public HeosSearchCapability(HeosAudioComponent heosAudioComponent)
    {
        _component = heosAudioComponent;
    }

    /// <inheritdoc/>
    public string AudioComponentId => _component.Id;

    /// <inheritdoc/>
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    /// <inheritdoc/>
    public async Task<SearchResults> SearchAsync(
        string query,
        SearchResultTypeFilter filter,
        CancellationToken cancellationToken)
    {
        // The client is read on every call, and a null client gives empty results here, whereas
        // PlayItemAsync throws in the same case.
        var client = _component.HeosClient;
        if (client is null)
        {
            return new SearchResults();
        }

        // With no type requested, the method returns before making any network call.
        if (filter == SearchResultTypeFilter.None)
        {
            return new SearchResults();
        }

        // For example, Brand "A" and Model "B" give "A B", and an empty Model gives "A" because
        // Trim drops the trailing space.
        var deviceName = (_component.Brand + " " + _component.Model).Trim();

        var tracks = new List<SearchResultItem>();
        var albums = new List<SearchResultItem>();
        var artists = new List<SearchResultItem>();
        var playlists = new List<SearchResultItem>();

        // The outer catch also swallows failures and cancellation while fetching the source list,
        // so the caller gets empty or partial results rather than an exception.
        try
        {
            var sources = await client.GetMusicSourcesAsync(cancellationToken).ConfigureAwait(false);
            // Sources reported as unavailable are skipped without querying their criteria.
            var availableSources = sources.Where(s => s.Available).ToList();

            foreach (var source in availableSources)
            {
                // Cancellation is only checked between sources; breaking here returns the results
                // gathered so far instead of throwing.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // A failure inside one source abandons that source's remaining searches but keeps
                // what it already added. For example, if its track search succeeds and its album
                // search throws, the tracks stay and the artist search is skipped.
                try
                {
                    var criteriaList = await client.GetSearchCriteriaAsync(source.SourceId, cancellationToken).ConfigureAwait(false);

                    // A source with no criteria cannot be searched, so it is skipped.
                    if (criteriaList.Count == 0)
                    {
                        continue;
                    }

                    // Search for tracks
                    if ((filter & SearchResultTypeFilter.Tracks) != 0)
                    {
                        if (criteriaList.Any(c => c.CriteriaId == TrackCriteriaId))
                        {
                            var results = await client.SearchAsync(source.SourceId, query, TrackCriteriaId, 0, 10, cancellationToken)
                                .ConfigureAwait(false);
                            // The lists accumulate across sources, so results are ordered by
                            // source order and then by the order the client returned them.
                            tracks.AddRange(results.Select(item => MapToSearchResult(item, SearchResultType.Track, deviceName, source)));
                        }
                    }

                    // Search for albums
                    if ((filter & SearchResultTypeFilter.Albums) != 0)
                    {
                        if (criteriaList.Any(c => c.CriteriaId == AlbumCriteriaId))
                        {
                            var results = await client.SearchAsync(source.SourceId, query, AlbumCriteriaId, 0, 10, cancellationToken)
                                .ConfigureAwait(false);
                            albums.AddRange(results.Select(item => MapToSearchResult(item, SearchResultType.Album, deviceName, source)));
                        }
                    }

                    // Search for artists
                    if ((filter & SearchResultTypeFilter.Artists) != 0)
                    {
                        if (criteriaList.Any(c => c.CriteriaId == ArtistCriteriaId))
                        {
                            var results = await client.SearchAsync(source.SourceId, query, ArtistCriteriaId, 0, 10, cancellationToken)
                                .ConfigureAwait(false);
                            artists.AddRange(results.Select(item => MapToSearchResult(item, SearchResultType.Artist, deviceName, source)));
                        }
                    }
                }
                catch
                {
                    // Continue searching other sources if one fails
                }
            }
        }
        catch
        {
            // Return the results collected so far on error
        }

        return new SearchResults
        {
            Tracks = tracks,
            Albums = albums,
            Artists = artists,
            Playlists = playlists
        };
    }

    /// <summary>
    /// Id falls back from MediaId to ContainerId to Name; for example, an album with no media id
    /// and container id "c1" gets Id "c1". PlatformData keeps the source id and both raw ids so
    /// PlayItemAsync can rebuild the HEOS command.
    /// </summary>
    private SearchResultItem MapToSearchResult(HeosMediaItem item, SearchResultType type, string deviceName, HeosMusicSource source)
    {
        return new SearchResultItem
        {
            Id = item.MediaId ?? item.ContainerId ?? item.Name,
            Name = item.Name,
            Artist = item.Artist,
            Album = item.Album,
            ImageUrl = item.ImageUrl,
            Type = type,
            SourceDeviceName = deviceName,
            SourcePlatform = "HEOS",
            AudioComponentId = _component.Id,
            PlatformData = new HeosSearchPlatformData
            {
                SourceId = source.SourceId,
                SourceName = source.Name,
                ContainerId = item.ContainerId,
                MediaId = item.MediaId,
                Playable = item.Playable,
                IsContainer = item.Container
            }
        };
    }

    /// <inheritdoc/>
    public async Task PlayItemAsync(SearchResultItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        var client = _component.HeosClient;
        if (client is null)
        {
            // Unlike SearchAsync, playback cannot degrade to an empty result, so a missing client
            // is an error.
            throw new InvalidOperationException("HEOS client is not connected.");
        }

        // Any item whose platform data is not a HeosSearchPlatformData is rejected before a
        // command is sent.
        var data = item.PlatformData as HeosSearchPlatformData;
        if (data is null)
        {
            throw new InvalidOperationException("Invalid platform data for HEOS playback.");
        }

        var playerId = _component.PlayerId;

        // Action values not handled below fall through and do nothing.
        switch (action)
        {
            case PlaybackAction.PlayNow:
                // PlayNow: use PlayStreamAsync for streams, or AddToQueueAsync with Replace option
                if (!string.IsNullOrEmpty(data.ContainerId))
                {
                    // Items with a container id replace the queue and start playing. Items without
                    // one go to PlayStreamAsync with their media id, and the ContainerId passed
                    // there is null or empty.
                    await client.AddToQueueAsync(
                        playerId,
                        data.SourceId,
                        data.ContainerId,
                        ValsaNia.HeosClient.Commands.Browse.AddToQueueOption.ReplaceAndPlay,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                else
                {
                    await client.PlayStreamAsync(playerId, data.SourceId, data.ContainerId, data.MediaId, item.Name, cancellationToken)
                        .ConfigureAwait(false);
                }
                break;

            case PlaybackAction.PlayNext:
                // PlayNext needs a container id; without one the call returns without doing
                // anything or throwing.
                if (!string.IsNullOrEmpty(data.ContainerId))
                {
                    await client.AddToQueueAsync(
                        playerId,
                        data.SourceId,
                        data.ContainerId,
                        ValsaNia.HeosClient.Commands.Browse.AddToQueueOption.PlayNext,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                break;

            case PlaybackAction.AddToQueue:
                // AddToQueue also needs a container id and otherwise does nothing.
                if (!string.IsNullOrEmpty(data.ContainerId))
                {
                    await client.AddToQueueAsync(
                        playerId,
                        data.SourceId,
                        data.ContainerId,
                        ValsaNia.HeosClient.Commands.Browse.AddToQueueOption.AddToEnd,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                break;
        }
    }

    /// <inheritdoc/>
    public void Connect()
    {
        // No additional setup needed - uses HeosAudioComponent's connected client
    }

    /// <inheritdoc/>
    public void Disconnect()
    {
        // No additional teardown needed
    }
}
