/*
 * Lists a MusicCast device's presets and recalls one through the preset capability interface. Each
 * call reads the client and hostname from the shared audio component. GetPresets turns the
 * device's preset entries into numbered Preset records with absolute artwork links, and
 * StartPreset recalls a preset by its number. With no client, GetPresets returns an empty list and
 * StartPreset reports a failure.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

internal class MusicCastPresetCapability(MusicCastAudioComponent musicCastAudioComponent) : IPresetCapability
{
    public AudioComponentType ComponentType { get; } = AudioComponentType.Preset;
    public string AudioComponentId => musicCastAudioComponent.Id;

    public async Task<IReadOnlyCollection<Preset>> GetPresets()
    {
        if (musicCastAudioComponent.MusicCastClient == null)
            return Array.Empty<Preset>();

        var presets = await musicCastAudioComponent.MusicCastClient.GetPresetInfoAsync()
            .WithErrorHandling(musicCastAudioComponent)
            .ConfigureAwait(false);

        if (presets == null)
            return Array.Empty<Preset>();

        return presets
            .Select((item, index) =>
            {
                if (string.IsNullOrWhiteSpace(item.Text))
                    return null;

                Uri? artworkUri = null;
                if (!string.IsNullOrWhiteSpace(item.AlbumArtUrl))
                {
                    var artworkPath = item.AlbumArtUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? item.AlbumArtUrl
                        : $"http://{musicCastAudioComponent.Hostname}{item.AlbumArtUrl}";
                    // If parsing fails, artworkUri stays null and the preset is still returned
                    // without artwork.
                    Uri.TryCreate(artworkPath, UriKind.Absolute, out artworkUri);
                }

                return new Preset(
                    PresetId: index + 1,
                    Name: item.Text,
                    ArtworkUri: artworkUri,
                    AlternativeArtworkUris: null);
            })
            .Where(p => p != null)
            .Cast<Preset>()
            .ToArray();
    }

    public async Task<OperationResult> StartPreset(int presetNumber)
    {
        if (musicCastAudioComponent.MusicCastClient == null)
            return OperationResult.Failure("Not connected to the device.");

        // presetNumber is sent unchanged; no range check happens here.
        var result = await musicCastAudioComponent.MusicCastClient.RecallPresetAsync(presetNumber)
            .WithErrorHandling(musicCastAudioComponent)
            .ConfigureAwait(false);

        return result
            ? OperationResult.Success()
            : OperationResult.Failure($"The device rejected preset {presetNumber}.");
    }
}
