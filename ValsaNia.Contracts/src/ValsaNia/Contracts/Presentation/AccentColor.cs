/*
 * ARGB color value; FromRgb builds a fully opaque color by setting alpha to 0xFF.
 */
namespace ValsaNia.Contracts.Presentation;

public readonly record struct AccentColor(byte A, byte R, byte G, byte B)
{
    public static AccentColor FromRgb(byte red, byte green, byte blue)
    {
        return new AccentColor(0xFF, red, green, blue);
    }
}
