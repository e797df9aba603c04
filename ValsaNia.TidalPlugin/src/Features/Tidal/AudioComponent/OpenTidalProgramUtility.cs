using System;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent
{
    /// <summary>
    /// Utility that starts the Tidal desktop application. It shows the Tidal logo and is shown
    /// with the action icon colour.
    /// </summary>
    internal class OpenTidalProgramUtility(ITidalDesktopApplicationService tidalService) : IAudioComponentUtility, IAudioComponentUtility<ImageSource>
    {
        public ImageSource Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia.TidalPlugin;component/Resources/tidal-logo-white.png"));

        public string Title => "Open Tidal";

        public IconColorType IconColorType => ValsaNia.Features.Settings.IconColorType.White;

        public Action Invoke => () =>
        {
            tidalService.StartTidal();
        };
    }
}
