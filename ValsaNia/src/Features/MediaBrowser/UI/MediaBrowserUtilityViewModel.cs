/*
 * Wraps an audio component utility for the media browser, copying its title, choosing a
 * theme-matched icon and exposing a command that calls the utility's Invoke. The icon is picked
 * once, in the constructor, so a later theme change does not update it.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Controls.Commands;
using ValsaNia.Features.Settings;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.MediaBrowser.UI;

internal sealed class MediaBrowserUtilityViewModel
{
    public MediaBrowserUtilityViewModel(IAudioComponentUtility utility, IThemeService themeService)
    {
        Title = utility.Title;
        Icon = GetThemedIcon(utility, themeService.CurrentTheme);
        InvokeCommand = new RelayCommand(_ => utility.Invoke());
    }

    public string Title { get; }

    public ImageSource Icon { get; }

    public ICommand InvokeCommand { get; }

    private static ImageSource GetThemedIcon(IAudioComponentUtility utility, ThemeMode theme)
    {
        // A dark icon is inverted on the dark theme and a light icon on the light theme; any other
        // color type keeps its original icon.
        bool shouldInvert = utility.IconColorType switch
        {
            IconColorType.DarkIcon => theme == ThemeMode.Dark,
            IconColorType.LightIcon => theme == ThemeMode.Light,
            _ => false,
        };

        if (!shouldInvert)
        {
            return utility.Icon;
        }

        // The cast requires the icon to be a BitmapSource when inversion applies; any other
        // ImageSource throws here.
        var inverted = ImageHelper.CreateInvertedImage((BitmapSource)utility.Icon);
        // A null result from the inversion falls back to the unmodified icon.
        return inverted ?? utility.Icon;
    }
}
