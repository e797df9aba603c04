/*
 * Checks the releases feed for newer Stream Deck plug-in builds on the final, beta and alpha
 * channels. CheckForUpdatesAsync reads the feed's StreamDeck block and falls back to an empty
 * block when the feed or the block is null. A channel is marked as updatable only through IsNewer,
 * which treats a missing latest version as no update.
 */
using System.Net.Http.Json;
using ValsaNia.Contracts.Features.ApplicationUpdates;
using ValsaNia.Features.ApplicationUpdates.Services;

namespace ValsaNia.Features.ApplicationUpdates;

/// <summary>
/// The Stream Deck plug-in's update check: reads the "streamDeck" block of the releases feed (ValsaNia.Features ReleasesJsonModel)
/// and compares each channel's latest version with the installed one.
/// </summary>
internal sealed class StreamDeckPluginUpdateService : IStreamDeckPluginUpdateService
{
    /// <summary>
    /// One static client is shared by every check of this class instead of one being built per
    /// call.
    /// </summary>
    private static readonly HttpClient Http = new();

    public async Task<StreamDeckPluginUpdateCheckResult> CheckForUpdatesAsync(string installedVersion)
    {
        // With the empty fallback block every latest version is null, so all three availability
        // flags come out false rather than throwing.
        var versions = (await Http.GetFromJsonAsync<ReleasesJsonModel>(PlatformUpdateCatalog.FeedUri))?.StreamDeck ?? new StreamDeckVersionsJsonModel();
        return new StreamDeckPluginUpdateCheckResult
        {
            LatestFinalVersion = versions.LatestFinal,
            LatestFinalDownloadUrl = versions.LatestFinalDownloadUrl,
            IsFinalUpdateAvailable = IsNewer(versions.LatestFinal, installedVersion),
            LatestBetaVersion = versions.LatestBeta,
            LatestBetaDownloadUrl = versions.LatestBetaDownloadUrl,
            IsBetaUpdateAvailable = IsNewer(versions.LatestBeta, installedVersion),
            LatestAlphaVersion = versions.LatestAlpha,
            LatestAlphaDownloadUrl = versions.LatestAlphaDownloadUrl,
            IsAlphaUpdateAvailable = IsNewer(versions.LatestAlpha, installedVersion),
        };
    }

    /// <summary>
    /// A null or empty latest version short-circuits to false before VersionComparer is called.
    /// </summary>
    private static bool IsNewer(string? latestVersion, string installedVersion) =>
        !string.IsNullOrEmpty(latestVersion) && VersionComparer.IsNewerVersion(latestVersion, installedVersion);
}
