namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Represents a room on the topology canvas.
/// </summary>
public record RoomModel(string Id, string Name, double X, double Y, double Width, double Height, string Color);
