/*
 * Shows a settings tab entry as an icon plus a display name, and keeps the tab's content control
 * and tag for the caller. UpdateIconForTheme chooses between the original icon and an inverted
 * copy, based on the icon's colour type and whether the theme is dark.
 */
using ValsaNia.Contracts.Utilities;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.Settings.Controls;

public partial class SettingsListItemControl : UserControl
{
    public readonly UserControl Control;
    public readonly string TabTag;
    public readonly ImageSource OriginalIconSource;
    public readonly IconColorType IconColorType;

    public SettingsListItemControl(ImageSource iconSource, string displayName, string tabTag, UserControl control, IconColorType iconColorType = IconColorType.White)
    {
        InitializeComponent();
        
        // The untouched source is kept so each theme switch starts from the original, rather than
        // inverting an already inverted image.
        OriginalIconSource = iconSource;
        IconColorType = iconColorType;
        IconImage.Source = iconSource;
        DisplayName.Text = displayName;
        Control = control;
        TabTag = tabTag;
    }

    public void UpdateIconForTheme(bool isDarkTheme)
    {
        // Colour icons keep their current source in every theme.
        if (IconColorType == IconColorType.Color)
        {
            return;
        }

        // Only bitmap sources can be inverted; any other ImageSource keeps whatever is shown now.
        if (OriginalIconSource is not BitmapSource bitmapSource)
        {
            return;
        }

        // Invert if needed
        var shouldInvert = IconColorType switch
        {
            IconColorType.White => !isDarkTheme,
            IconColorType.Black => isDarkTheme,
            _ => false
        };

        // For example, a White icon is inverted on a light theme and shown as-is on a dark theme.
        if (shouldInvert)
        {
            var invertedImage = bitmapSource.CreateInvertedImage();
            // If inversion yields null, the original icon is shown instead.
            IconImage.Source = invertedImage ?? OriginalIconSource;
        }
        else
        {
            // Use original icon as-is
            IconImage.Source = OriginalIconSource;
        }
    }
}
