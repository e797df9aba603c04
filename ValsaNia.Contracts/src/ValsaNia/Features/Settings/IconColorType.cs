namespace ValsaNia.Features.Settings;

/// <summary>
/// Whether an icon uses white, black, or its inherent color.
/// </summary>
public enum IconColorType
{
    /// <summary>
    /// Values are pinned explicitly so stored numbers keep their meaning if members are reordered.
    /// </summary>
    White = 0,
    Black = 1,
    Color = 2
}
