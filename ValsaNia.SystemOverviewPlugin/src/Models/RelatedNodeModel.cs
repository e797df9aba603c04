namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Represents a node with relationship information.
/// </summary>
internal sealed record RelatedNodeModel(ManualNodeModel Node, ConnectionModel Connection);
