/*
 * Starts a stored playlist on one specific audio component when a preset runs. Execute reads the
 * component and playlist ids from the action's parameters and resolves the component from the
 * execution context. It then gets the component's browse capability and searches each root
 * category tagged as holding playlists, page by page, until an item matches; that item is played
 * at once. A missing playlist id, an unknown component or no browse support ends the action
 * silently.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.Presets;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal class StartPlaylistPresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string PlaylistIdParameterName = "PlaylistId";
    public const string PlaylistNameParameterName = "PlaylistName";

    public StartPlaylistPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _capabilitiesProvider = capabilitiesProvider;
    }

    public string Id => "StartPlaylistPresetAction";
    public string DisplayName => "Start Playlist";
    public string Description => "Start playback of a selected playlist on the music player when the Preset is activated";
    public string Category => "Music Player";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        // Throws InvalidOperationException when the component id is absent, before the playlist id
        // is even checked.
        var audioComponentId = GetAudioComponentId(actionSettings);
        if (!actionSettings.Parameters.TryGetValue(PlaylistIdParameterName, out var playlistId) || string.IsNullOrEmpty(playlistId))
        {
            return;
        }

        if (!context.Components.TryGetValue(audioComponentId, out var audioComponent))
        {
            return;
        }

        var browseCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IBrowseCapability>();
        if (browseCapability == null)
        {
            return;
        }

        // One 60-second budget shared by the root-category request, every page request and the
        // play request.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        // This call sits outside the try below, so a failure here leaves Execute with the
        // exception.
        var rootCategories = await browseCapability.GetRootCategoriesAsync(cts.Token);
        var playlistCategories = rootCategories
            .Where(c => c.Tag.HasFlag(BrowseCategoryTag.Playlists))
            .ToList();

        foreach (var category in playlistCategories)
        {
            try
            {
                const int pageSize = 50;
                const int maxPages = 10;
                // At most 10 pages of 50, so only the first 500 items of a category are searched.
                for (int page = 0; page < maxPages; page++)
                {
                    var browseResult = await browseCapability.BrowseAsync(category.Id, page, pageSize, cts.Token);
                    // Both the id and the Playlist item type must match; an item with the same id
                    // but another type is skipped.
                    var matchingItem = browseResult.Items.FirstOrDefault(i => i.Id == playlistId && i.Type == BrowseItemType.Playlist);
                    if (matchingItem != null)
                    {
                        await browseCapability.PlayItemAsync(matchingItem, PlaybackAction.PlayNow, cts.Token);
                        return;
                    }

                    var fetchedSoFar = page * pageSize + browseResult.Items.Count;
                    // Stops on a short page or once TotalCount is reached. For example, TotalCount
                    // 120 yields 50, then 100, then a page of 20 that ends the loop.
                    if (browseResult.Items.Count < pageSize || fetchedSoFar >= browseResult.TotalCount)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Continue to the next Playlist category if this one fails
            }
        }
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var audioComponentId))
        {
            return audioComponentId;
        }
        throw new InvalidOperationException("AudioComponentId parameter is required for StartPlaylistPresetAction.");
    }
}
