/*
 * Contract for running detection. Found audio components and network nodes are reported through
 * separate callbacks as they are discovered, not returned at the end.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal interface IAutoDetectService
{
    /// <summary>
    /// The two optional callbacks report when each detector starts, with DetectorProgressInfo, and
    /// when it finishes, with a string.
    /// </summary>
    Task RunAsync(
        Action<AudioComponentRegistration> onComponentFound,
        Action<ManualNodeModel> onNetworkNodeFound,
        CancellationToken ct,
        Action<DetectorProgressInfo>? onDetectorStarted = null,
        Action<string>? onDetectorCompleted = null);

    /// <summary>
    /// Takes the same callbacks and token as RunAsync.
    /// </summary>
    Task ScanOnlyAsync(
        Action<AudioComponentRegistration> onComponentFound,
        Action<ManualNodeModel> onNetworkNodeFound,
        CancellationToken ct,
        Action<DetectorProgressInfo>? onDetectorStarted = null,
        Action<string>? onDetectorCompleted = null);
}
