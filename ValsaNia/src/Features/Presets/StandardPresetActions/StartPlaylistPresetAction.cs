/*
 * Starts a chosen playlist on one audio component by searching for it through that component's
 * browse capability. Execute needs the component id parameter and returns early if the playlist id
 * is missing or empty, the component is absent or it has no browse capability. It then walks each
 * root category tagged as playlists, page by page, and plays the first item whose id matches and
 * whose type is Playlist, which ends the action. All browse and play calls share one 60-second
 * cancellation token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;

namespace ValsaNia.Features.Presets.StandardPresetActions;

internal partial class StartPlaylistPresetAction : IAudioComponentSpecificPresetAction
{
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public StartPlaylistPresetAction(IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _capabilitiesProvider = capabilitiesProvider;
    }

    public const string AudioComponentIdParameterName = "AudioComponentId";
    public const string PlaylistIdParameterName = "PlaylistId";

    public string Id => "StartPlaylistPresetAction";

    public string DisplayName => "Start Playlist";

    public string Description => "Start playback of a selected playlist on the music player when the Preset is activated";

    public string Category => "Music Player";

    public async Task Execute(PresetExecutionContext context, PresetActionSettings actionSettings)
    {
        string audioComponentId = GetAudioComponentId(actionSettings);
        // This check runs after GetAudioComponentId, so a missing component id throws even when
        // the playlist id is also missing.
        if (!actionSettings.Parameters.TryGetValue(PlaylistIdParameterName, out var playlistId) || string.IsNullOrEmpty(playlistId))
        {
            return;
        }

        if (!context.Components.TryGetValue(audioComponentId, out var component))
        {
            return;
        }

        var browseCapability = _capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IBrowseCapability>();
        if (browseCapability == null)
        {
            return;
        }

        // One deadline covers the whole search and the final play call together, not each request
        // separately.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        // Get root categories
        var rootCategories = await browseCapability.GetRootCategoriesAsync(cts.Token);
        
        // Find the playlists category
        var playlistCategories = rootCategories.Where(c => c.Tag.HasFlag(BrowseCategoryTag.Playlists)).ToList();
        
        // Tag is tested with HasFlag, so a category carrying Playlists alongside other flags also
        // qualifies.
        foreach (var category in playlistCategories)
        {
            // Any exception while browsing or playing within a category is caught and the search
            // moves to the next category; if nothing is found, Execute still completes normally.
            try
            {
                // Browse through pages to find the playlist
                for (int page = 0; page < 10; page++)
                {
                    // Pages hold 50 items and pages 0 to 9 are read, so at most the first 500
                    // items of a category are searched.
                    var result = await browseCapability.BrowseAsync(category.Id, page, 50, cts.Token);
                    
                    var playlist = result.Items.FirstOrDefault(i => i.Id == playlistId && i.Type == BrowseItemType.Playlist);
                    if (playlist != null)
                    {
                        // Play the playlist
                        await browseCapability.PlayItemAsync(playlist, PlaybackAction.StartPlayback, cts.Token);
                        return;
                    }
                    
                    // Stops on a short page or once the items seen reach TotalCount. For example,
                    // with TotalCount 120, page 2 returns 20 items and 2*50+20 = 120 ends the
                    // loop; with TotalCount 100, page 1 returns 50 and 1*50+50 = 100 ends it
                    // without requesting an empty page.
                    if (result.Items.Count < 50 || (page * 50 + result.Items.Count) >= result.TotalCount)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Continue to next category
            }
        }
    }

    public string GetAudioComponentId(PresetActionSettings actionSettings)
    {
        if (actionSettings.Parameters.TryGetValue(AudioComponentIdParameterName, out var id))
        {
            return id;
        }
        throw new InvalidOperationException("AudioComponentId parameter is required for StartPlaylistPresetAction.");
    }
}
