namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;

/// <summary>
/// Reported when a detector starts, so the wizard can show a progress row for it.
/// </summary>
internal sealed record DetectorProgressInfo(string Id, string DisplayName, TimeSpan EstimatedDuration);

/// <summary>
/// An online music service (by its component id) offered by, or running on, a node.
/// </summary>
internal sealed record OnlineServiceAttribution(string DeviceNodeId, string ServiceComponentId);
