using System.Text.RegularExpressions;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using Microsoft.Extensions.Logging;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal partial class HeosPresetCapability(HeosAudioComponent heosAudioComponent) : IPresetCapability
{
    // When HEOS doesn't provide an image_url for a TuneIn station, the TuneIn logo CDN URL
    // is reconstructed from the station's TuneIn guide ID, which HEOS exposes as the
    // favorite's `mid` (e.g. mid="s1505").
    private const string LegacyTuneInImageHost = "cdn-radiotime-logos.tunein.com";
    /// <summary>
    /// Matches a TuneIn guide ID such as "s1505": a lowercase "s" followed only by digits.
    /// </summary>
    [GeneratedRegex("^s\\d+$")]
    private static partial Regex TuneInStationGuideIdPattern();

    public string AudioComponentId => heosAudioComponent.Id;
    public AudioComponentType ComponentType { get; init; } = AudioComponentType.MusicPlayer;

    public async Task<IReadOnlyCollection<Preset>> GetPresets()
    {
        // Without a connected HEOS client there is nothing to list; an empty list is returned
        // instead of a failure.
        if (heosAudioComponent.HeosClient?.ConnectionState != HeosClient.Connection.HeosConnectionState.Connected)
        {
            return [];
        }

        var heosPresets = await heosAudioComponent.HeosClient.GetHeosFavoritesAsync().WithErrorHandling(heosAudioComponent).ConfigureAwait(false);
        if (heosPresets is null)
        {
            return [];
        }

        // Preset numbers are 1-based positions in the favourites list as HEOS returns it, so
        // StartPreset must use the same order.
        return heosPresets.Select((item, index) =>
        {
            heosAudioComponent.Logger.LogDebug("HEOS favorite #{Number} '{Name}' image_url: '{ImageUrl}'",
                index + 1, item.Name, item.ImageUrl ?? "<null>");
            var (thumbnailUrl, thumbnailUrlFallbacks) = ResolveImageUris(item.ImageUrl, item.Name, item.MediaId);
            return new Preset(index + 1, item.Name, thumbnailUrl, thumbnailUrlFallbacks);
        }).ToArray();
    }

    /// <summary>
    /// Turns the favorite's image_url (string or null) into the thumbnail URI plus an ordered
    /// list of fallback URIs to try if the primary fails to load. Consumers treat "no URI" as
    /// "no thumbnail" and show their fallback icon.
    /// </summary>
    private (Uri? ThumbnailUrl, IReadOnlyList<Uri> ThumbnailUrlFallbacks) ResolveImageUris(
        string? imageUrl, string favoriteName, string? mediaId)
    {
        // Whether the HEOS media id is a TuneIn guide ID ("s1505").
        bool tuneInGuideId = mediaId != null && TuneInStationGuideIdPattern().IsMatch(mediaId);

        // Empty or whitespace-only URLs count as missing, the same as null.
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            // HEOS reports no artwork for physical inputs, ever - don't even try the reconstruction.
            if (mediaId?.StartsWith("inputs/", StringComparison.OrdinalIgnoreCase) == true)
            {
                heosAudioComponent.Logger.LogTrace("HEOS favorite '{Name}' is a physical input (mid='{MediaId}'); HEOS never reports artwork for inputs, so a fallback icon will be shown instead", favoriteName, mediaId);
                return (null, Array.Empty<Uri>());
            }

            if (tuneInGuideId)
            {
                // With no image URL from HEOS, the current-CDN URL becomes the thumbnail and the
                // legacy one the only fallback.
                var candidates = BuildTuneInCandidates(mediaId!);
                heosAudioComponent.Logger.LogDebug("HEOS favorite '{Name}' has no image_url; will try reconstructed TuneIn logo URLs {Candidates} from mid '{MediaId}'", favoriteName, candidates, mediaId);
                return (candidates[0], candidates.Skip(1).ToArray());
            }

            heosAudioComponent.Logger.LogDebug("HEOS favorite '{Name}' has no image_url; no preset image will be shown", favoriteName);
            return (null, Array.Empty<Uri>());
        }

        var url = imageUrl.Trim();
        // Protocol-relative URL - needs a scheme to be valid.
        if (url.StartsWith("//", StringComparison.Ordinal))
        {
            url = "https:" + url;
        }

        // Only http and https are accepted; an absolute URI with any other scheme falls through to
        // the warning and no thumbnail.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
        {
            // For TuneIn stations keep the guide-ID-derived URLs handy as fallbacks.
            if (!tuneInGuideId)
            {
                return (parsed, Array.Empty<Uri>());
            }

            // A reconstructed URL equal to the one HEOS supplied is dropped so the same address
            // isn't retried.
            var fallbacks = BuildTuneInCandidates(mediaId!).Where(c => !c.Equals(parsed)).ToArray();
            return (parsed, fallbacks);
        }

        heosAudioComponent.Logger.LogWarning("HEOS favorite '{Name}' has an unusable image_url: '{ImageUrl}'", favoriteName, imageUrl);
        return (null, Array.Empty<Uri>());
    }

    /// <summary>
    /// TuneIn logo URLs reconstructed from a TuneIn guide ID: the first uses the current CDN
    /// scheme; the second the legacy CDN scheme, kept as a fallback in case the first fails.
    /// </summary>
    private static Uri[] BuildTuneInCandidates(string guideId) =>
    [
        new($"https://cdn-profiles.tunein.com/{guideId}/images/logoq.png"),
        new($"https://{LegacyTuneInImageHost}/{guideId}q.png"),
    ];

    public async Task<OperationResult> StartPreset(int presetNumber)
    {
        if (heosAudioComponent.HeosClient?.ConnectionState != HeosClient.Connection.HeosConnectionState.Connected)
        {
            return OperationResult.Failure("Not connected to the device.");
        }
        
        // Favourites are fetched again rather than cached, so the number maps to the list as it is
        // at call time; if the list has changed since GetPresets, the same number may start a
        // different favourite.
        var heosPresets = await heosAudioComponent.HeosClient.GetHeosFavoritesAsync().WithErrorHandling(heosAudioComponent).ConfigureAwait(false);
        if (heosPresets is null)
        {
            return OperationResult.Failure("Couldn't fetch the list of favorites from the device.");
        }
        
        var index = presetNumber - 1;
        // Zero, negative numbers and numbers past the end of the list are all rejected here.
        if (index < 0 || index >= heosPresets.Count)
        {
            return OperationResult.Failure($"Preset {presetNumber} doesn't exist.");
        }
        
        var item = heosPresets[index];
        // The safe error wrapper returns false on failure, which is reported as an unconfirmed
        // switch.
        var played = await heosAudioComponent.HeosClient
            .PlayHeosFavoriteAsync(heosAudioComponent.PlayerId, item.MediaId, item.ContainerId, item.Name)
            .WithErrorHandlingSafe(heosAudioComponent, false).ConfigureAwait(false);
        return played
            ? OperationResult.Success()
            : OperationResult.Failure($"The device didn't confirm switching to \"{item.Name}\".");
    }
}
