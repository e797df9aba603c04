namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// A node the user or a detector placed on the canvas that is not a registered audio component.
/// </summary>
public record ManualNodeModel(string Id, NodeType Type, string DisplayName);
