namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Top-left corner of a node in canvas coordinates.
/// </summary>
public record NodePosition(double X, double Y);
