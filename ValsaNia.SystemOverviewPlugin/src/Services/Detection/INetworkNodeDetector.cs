/*
 * Contract for a detector that finds network nodes and reports each one through a callback.
 */
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

internal interface INetworkNodeDetector
{
    string DisplayName { get; }

    /// <summary>
    /// A duration the detector declares in advance of running.
    /// </summary>
    TimeSpan EstimatedDuration { get; }

    Task DetectAsync(Action<ManualNodeModel> onFound, CancellationToken ct);
}
