/*
 * Computes a horizontal scroll offset that brings a selected item into view.
 */
namespace ValsaNia.Presentation.ControlCards;

public static class ControlCardScrolling
{
    public static double RevealSelectedItem(double itemLeft, double itemWidth, double offset, double viewportWidth, double extentWidth)
    {
        if (itemLeft >= offset && itemLeft + itemWidth <= offset + viewportWidth) return offset;
        // Otherwise centre it: left 500, width 100, viewport 300 gives 400, clamped to the
        // scrollable range.
        return Math.Clamp(itemLeft - ((viewportWidth - itemWidth) / 2), 0, Math.Max(0, extentWidth - viewportWidth));
    }
}
