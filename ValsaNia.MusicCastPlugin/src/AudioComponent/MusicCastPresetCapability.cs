/*
 * Exposes a MusicCast device's presets: it reads the device's preset list, turns each named slot
 * into a numbered Preset with an absolute album art URI, and recalls a preset by number on the
 * "main" zone. When the component has no client, GetPresets returns an empty list and StartPreset
 * returns a failure without calling the device.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.MusicCastClient.Diagnostics;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

internal class MusicCastPresetCapability : IPresetCapability
{
    private readonly MusicCastAudioComponent _musicCastAudioComponent;

    public MusicCastPresetCapability(MusicCastAudioComponent musicCastAudioComponent)
    {
        _musicCastAudioComponent = musicCastAudioComponent;
        // This is only the default, since the init accessor lets object initializers replace it.
        ComponentType = AudioComponentType.MusicPlayer;
    }

    public string AudioComponentId => _musicCastAudioComponent.Id;
    public AudioComponentType ComponentType { get; init; }

    public async Task<IReadOnlyCollection<Preset>> GetPresets()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
        {
            // When there is no client, callers get an empty list rather than an error.
            return [];
        }

        var items = await _musicCastAudioComponent.MusicCastClient.GetPresetInfoAsync().WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        if (items == null)
        {
            return [];
        }

        // Each number is the item's position in the device list plus one, taken before blank slots
        // are dropped. For example, if slot 2 is empty the result holds presets 1 and 3, so the
        // numbers stay in line with the device slots that StartPreset recalls.
        return items.Select((item, index) =>
        {
            if (string.IsNullOrWhiteSpace(item.Text))
            {
                return null;
            }

            Uri albumArtUri = null;
            if (!string.IsNullOrWhiteSpace(item.AlbumArtUrl))
            {
                var url = item.AlbumArtUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? item.AlbumArtUrl
                    : $"http://{_musicCastAudioComponent.Hostname}{item.AlbumArtUrl}";
                // If the URL cannot be parsed, albumArtUri stays null and the preset is still
                // returned.
                Uri.TryCreate(url, UriKind.Absolute, out albumArtUri);
            }

            return new Preset(index + 1, item.Text, albumArtUri, null);
        })
            .Where(p => p != null)
            .Cast<Preset>()
            .ToArray();
    }

    public async Task<OperationResult> StartPreset(int presetNumber)
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        var success = await _musicCastAudioComponent.MusicCastClient.RecallPresetAsync(presetNumber, "main")
            .WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
        return success
            ? OperationResult.Success()
            : OperationResult.Failure($"The device rejected preset {presetNumber}.");
    }
}
