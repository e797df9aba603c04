namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// A cable or link between two nodes; the port ids are null when the link is not tied to a port.
/// </summary>
public record ConnectionModel(
    Guid Id,
    string SourceDeviceId,
    string TargetDeviceId,
    ConnectionType Type,
    bool IsPassiveTarget,
    string? SourcePortId,
    string? TargetPortId);
