using System;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media.Imaging;

namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent
{
    /// <summary>
    /// Utility that starts the Tidal desktop application. It reuses the feature's icon and is shown
    /// with the action icon colour.
    /// </summary>
    internal class OpenTidalProgramUtility(TidalFeature feature, ITidalDesktopApplicationService tidalService) : IAudioComponentUtility
    {
        public BitmapImage Icon => feature.Icon;

        public string Title => "Open Tidal";

        public IconColorType IconColorType => ValsaNia.Features.Settings.IconColorType.Action;

        public Action Invoke => () =>
        {
            tidalService.StartTidal();
        };
    }
}
