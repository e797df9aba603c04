namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Pure maths helpers for computing canvas positions relative to a viewport and its zoom/pan state.
/// No UI dependencies - safe to call from any layer.
/// </summary>
public static class ViewportNodePlacement
{
    /// <summary>
    /// Returns the top-left canvas coordinate (in unscaled canvas space) that places
    /// a node so that its visual centre falls at viewportMidpoint in the current view.
    /// </summary>
    /// <param name="viewportWidth">Width of the viewport in screen pixels.</param>
    /// <param name="viewportHeight">Height of the viewport in screen pixels.</param>
    /// <param name="zoom">Current zoom factor (1.0 = 100 %).</param>
    /// <param name="translationX">Current pan offset X in screen pixels.</param>
    /// <param name="translationY">Current pan offset Y in screen pixels.</param>
    /// <param name="nodeWidth">Node card width in canvas pixels.</param>
    /// <param name="nodeHeight">Node card height in canvas pixels.</param>
    public static NodePosition CenterNode(
        double viewportWidth, double viewportHeight,
        double zoom, double translationX, double translationY,
        double nodeWidth, double nodeHeight)
    {
        // Zero or negative sizes or zoom would make the division below meaningless or divide by
        // zero, so they are rejected up front; pan offsets may be any sign and are not checked.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(viewportHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(zoom);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nodeWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nodeHeight);

        // The ZoomPan parent transform is (M11, M22, OffsetX, OffsetY), so the inverse
        // mapping from screen space back to canvas space is:  canvas = (screen - offset) / scale
        double midCanvasX = ((viewportWidth / 2.0) - translationX) / zoom;
        // Example: a 1000x600 viewport at zoom 2 panned by (100, 50) gives a midpoint of ((500 -
        // 100) / 2, (300 - 50) / 2) = (200, 125) in canvas space.
        double midCanvasY = ((viewportHeight / 2.0) - translationY) / zoom;

        // Half the node size is subtracted in canvas units, because the node is drawn inside the
        // scaled canvas and its size scales with zoom like everything else.
        return new NodePosition(midCanvasX - nodeWidth / 2.0, midCanvasY - nodeHeight / 2.0);
    }
}
