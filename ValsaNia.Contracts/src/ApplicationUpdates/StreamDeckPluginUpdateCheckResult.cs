/*
 * Immutable update-check result: for each of the final, beta and alpha channels, the latest
 * version, its download URL and an update-available flag; as a record it compares by value.
 */
namespace ValsaNia.Contracts.Features.ApplicationUpdates;

public sealed record StreamDeckPluginUpdateCheckResult
{
    public string LatestFinalVersion { get; init; }
    public string LatestFinalDownloadUrl { get; init; }
    public string LatestBetaVersion { get; init; }
    public string LatestBetaDownloadUrl { get; init; }
    public string LatestAlphaVersion { get; init; }
    public string LatestAlphaDownloadUrl { get; init; }

    public bool IsFinalUpdateAvailable { get; init; }
    public bool IsBetaUpdateAvailable { get; init; }
    public bool IsAlphaUpdateAvailable { get; init; }
}
