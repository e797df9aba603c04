/*
 * Groups the inputs for exporting an overview: background brush, canvas layers, legend and
 * empty-overview size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Sharing;

internal sealed record SystemOverviewExportSource(
    Brush Background,
    IReadOnlyList<Canvas> ContentLayers,
    FrameworkElement Legend,
    Size EmptyOverviewSize);
