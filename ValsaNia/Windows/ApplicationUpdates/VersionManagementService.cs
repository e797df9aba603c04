/*
 * Reports the running program's version and checks the releases feed for newer ones. The current
 * version is the assembly's informational version with any '+' suffix dropped.
 * CheckForUpdatesAsync fetches the feed through GetReleasesFeedAsync and lets ReleaseFilter pick
 * releases newer than that version under the stored alpha and beta settings. It turns network,
 * empty-feed, JSON and cancellation failures into an error result instead of an exception.
 */
using System.Net.Http.Json;
using System.Reflection;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.ApplicationUpdates.Services;

namespace ValsaNia.Features.ApplicationUpdates;

/// <summary>
/// The Windows program's version service (both generations of IVersionManagementService): the installed version is
/// the program's informational version; updates come from the releases feed (ValsaNia.Features PlatformUpdateCatalog.FeedUri),
/// filtered by the alpha/beta choices the update settings store.
/// </summary>
internal sealed class VersionManagementService(IUserSettings userSettings)
    : IVersionManagementService, VersionManagement.IVersionManagementService
{
    private static readonly HttpClient Http = new();

    public bool IsBetaOrAlphaBuild =>
        GetCurrentVersion().StartsWith("BETA", StringComparison.OrdinalIgnoreCase) || GetCurrentVersion().StartsWith("ALPHA", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, an informational version of 1.2.3+abc yields 1.2.3, and a version without '+'
    /// is kept whole.
    /// </summary>
    public string GetCurrentVersion() =>
        typeof(VersionManagementService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    public string GetDisplayVersion(string? version = null)
    {
        version ??= GetCurrentVersion();
        // Versions starting with BETA or ALPHA, in any case, keep their text; others get a 'v'
        // prefix, so 1.2.3 shows as v1.2.3.
        return version.StartsWith("BETA", StringComparison.OrdinalIgnoreCase) || version.StartsWith("ALPHA", StringComparison.OrdinalIgnoreCase) ? version : "v" + version;
    }

    public async Task<ReleasesJsonModel> GetReleasesFeedAsync() =>
        await Http.GetFromJsonAsync<ReleasesJsonModel>(PlatformUpdateCatalog.FeedUri)
        ?? throw new InvalidDataException("The update service returned an empty response.");

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var releases = (await GetReleasesFeedAsync()).Releases ?? [];
            // Each setting counts as on only when it holds exactly "True", so a missing value
            // passes false for that channel.
            var newer = ReleaseFilter.GetEligibleReleasesNewerThan(releases, GetCurrentVersion(),
                userSettings.GetValue("NotifyAlphaReleaseUpdateAvailable") == "True", userSettings.GetValue("NotifyBetaReleaseUpdateAvailable") == "True");
            // The first eligible release, as ReleaseFilter orders them, becomes LatestRelease, and
            // it is null when none is newer.
            return new UpdateCheckResult { IsUpdateAvailable = newer.Length > 0, LatestRelease = newer.FirstOrDefault(), AllReleases = releases };
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return new UpdateCheckResult { ErrorMessage = exception.Message };
        }
    }
}
