using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Placement helpers for manually added nodes in the overview.
/// </summary>
public static class ViewportNodePlacement
{
    /// <summary>
    /// Returns a node position that places a node of the given size at the center of
    /// the provided viewport, accounting for current zoom and translation.
    /// </summary>
    public static NodePosition CenterNode(
        double viewportWidth, double viewportHeight,
        double zoom, double translationX, double translationY,
        double nodeWidth, double nodeHeight)
    {
        // Zoom must be positive because it is a divisor below; viewport and node sizes must be
        // positive so the centre is well defined. Translation may be any sign.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(zoom);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nodeWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nodeHeight);

        // The viewport center in model coordinates is ((W/2 - tx) / zoom, (H/2 - ty) / zoom).
        double modelCenterX = (viewportWidth / 2.0 - translationX) / zoom;
        // Example: a 800x600 viewport at zoom 2 with translation (100, 50) gives a model centre of
        // ((400 - 100) / 2, (300 - 50) / 2) = (150, 125).
        double modelCenterY = (viewportHeight / 2.0 - translationY) / zoom;

        // Shifting by half the node size centres the node on that point rather than putting its
        // top-left corner there, so the node size is in model units.
        return new NodePosition(
            modelCenterX - nodeWidth / 2.0,
            modelCenterY - nodeHeight / 2.0);
    }
}
