namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Port definition for connection points on component nodes.
/// </summary>
public record PortDefinition(string Id, string Label, PortSide Side, bool IsOutput, ConnectionType CompatibleConnectionType, int PortIndex);
