using Avalonia;
using Avalonia.Media;

namespace ValsaNia.Mac.Controls.Typography;

public static class ApplicationTypography
{
    public const string BundledBodyFontFamily = "avares://ValsaNia.Mac.Controls/Assets/Fonts/Selawik#Selawik";

    /// <summary>
    /// Segoe UI is tried first; the bundled Selawik is used where it is absent.
    /// </summary>
    public const string BodyFontFamily = "Segoe UI, avares://ValsaNia.Mac.Controls/Assets/Fonts/Selawik#Selawik";

    public static AppBuilder WithValsaNiaFonts(this AppBuilder builder)
        => builder.With(new FontManagerOptions
        {
            // The system's default font closes the list, so text still renders where neither
            // Segoe UI nor the bundled Selawik can be loaded (a missing family makes every text
            // element throw).
            DefaultFamilyName = BodyFontFamily + ", " + SkiaSharp.SKTypeface.Default.FamilyName
        });
}
