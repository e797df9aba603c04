using System.Threading.Tasks;

namespace ValsaNia.Features.ApplicationUpdates.Services;

public interface IVersionManagementService
{
    // Gets the current application version based on either:
    // 1. Release mode: ApplicationInformation.Version (embedded)
    // 2. Debug mode: Read from releases.json file at repository root
    string GetCurrentVersion();

    // Gets the display version, prefixed with "v" unless it starts with "BETA" or "ALPHA" (case-insensitive).
    string GetDisplayVersion(string? version = null);

    // Whether the running build is a BETA or ALPHA build (expects the version string to start with BETA or ALPHA).
    bool IsBetaOrAlphaBuild { get; }

    // Checks whether an update is available
    Task<UpdateCheckResult> CheckForUpdatesAsync();

    // Provides the raw releases feed (used by entitlement checks/tests)
    Task<ReleasesJsonModel> GetReleasesFeedAsync();
}
