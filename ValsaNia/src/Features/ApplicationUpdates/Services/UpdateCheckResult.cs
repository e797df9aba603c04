namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents the result of checking for application updates.
/// </summary>
public class UpdateCheckResult
{
    /// <summary>
    /// True if an update is available and no error occurred.
    /// </summary>
    public bool IsUpdateAvailable { get; set; }

    /// <summary>
    /// True if the check completed without errors.
    /// </summary>
    public bool IsSuccess => ErrorMessage == null;

    /// <summary>
    /// The newest eligible release, or null if no update is available or an error occurred.
    /// </summary>
    public ReleaseJsonModel? LatestRelease { get; set; }

    /// <summary>
    /// The error message if the check failed, or null on success.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// All releases returned from the update check, for display.
    /// </summary>
    public ReleaseJsonModel[]? AllReleases { get; set; }
}
