/*
 * Lists the presets stored on a BluOS player and starts one by its number. Preset artwork URIs
 * that point at the device's /Artwork path are rewritten to carry followRedirects=1 before they
 * are handed out.
 */
using Blu4Net;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

internal class BluOSPresetCapability : IPresetCapability
{
    private readonly BluOSAudioComponent _bluOSAudioComponent;

    public BluOSPresetCapability(BluOSAudioComponent bluOSAudioComponent)
    {
        _bluOSAudioComponent = bluOSAudioComponent;
        ComponentType = AudioComponentType.MusicPlayer;
    }

    public string AudioComponentId => _bluOSAudioComponent.Id;

    public AudioComponentType ComponentType { get; init; }

    public async Task<IReadOnlyCollection<Preset>> GetPresets()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return [];

        var presets = await bluPlayer.PresetList.GetPresets().WithErrorHandling(_bluOSAudioComponent);
        if (presets == null)
            return [];

        return presets
            .Select(p => new Preset(
                p.Number,
                p.Name,
                EnsureFollowRedirects(p.ImageUri)))
            .ToArray();
    }

    /// <summary>
    /// Ensures that BluOS Artwork proxy URIs carry the followRedirects parameter.
    /// </summary>
    internal static Uri? EnsureFollowRedirects(Uri? imageUri)
    {
        // Null and relative URIs are returned unchanged, because AbsolutePath and Query throw on a
        // relative Uri.
        if (imageUri == null || !imageUri.IsAbsoluteUri)
            return imageUri;

        if (!imageUri.AbsolutePath.StartsWith("/Artwork", StringComparison.OrdinalIgnoreCase))
            return imageUri;

        // A URI that already carries the parameter, in any casing, is returned as is, so repeated
        // calls add it only once.
        if (imageUri.Query.Contains("followRedirects=", StringComparison.OrdinalIgnoreCase))
            return imageUri;

        var builder = new UriBuilder(imageUri);
        var existingQuery = builder.Query.TrimStart('?');
        builder.Query = string.IsNullOrEmpty(existingQuery)
            ? "followRedirects=1"
            : $"{existingQuery}&followRedirects=1";

        return builder.Uri;
    }

    public async Task<OperationResult> StartPreset(int presetNumber)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
            return OperationResult.Failure("Not connected to the device.");

        // The wrapper's boolean decides the result. A false result becomes a failure that names
        // the rejected preset number.
        return await bluPlayer.PresetList.LoadPreset(presetNumber).WithErrorHandlingSafe(_bluOSAudioComponent)
            ? OperationResult.Success()
            : OperationResult.Failure($"The device rejected preset {presetNumber}.");
    }
}
