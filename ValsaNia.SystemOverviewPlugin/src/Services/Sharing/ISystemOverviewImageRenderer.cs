using System.IO;
using System.Windows.Media.Imaging;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Sharing;

/// <summary>Produces a flat PNG image of the current system overview for export or social sharing.</summary>
internal interface ISystemOverviewImageRenderer
{
    /// <summary>Renders the source view models into a detached bitmap at export resolution.</summary>
    BitmapSource Render(SystemOverviewExportSource source);

    /// <summary>Encodes a previously rendered bitmap as PNG into <paramref name="destination"/>.</summary>
    void SavePng(BitmapSource image, Stream destination);
}
