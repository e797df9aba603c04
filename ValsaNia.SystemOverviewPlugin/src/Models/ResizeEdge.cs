/*
 * Compass edges and corners for resizing; None means no edge.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

public enum ResizeEdge { None, N, S, E, W, NE, NW, SE, SW }
