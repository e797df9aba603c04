/*
 * Turns a navigation node into a left margin proportional to its depth in the tree, for one-way
 * bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValsaNia.Features.MediaBrowser.UI;

public sealed class MediaBrowserTreeIndentConverter : IValueConverter
{
    public double IndentSize { get; set; } = 16;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        int depth = 0;
        if (value is MediaBrowserNavNodeViewModel node)
        {
            // Counts ancestors through Parent: a root gives 0 and a grandchild gives 2, which with
            // the default IndentSize of 16 is a 32-unit left margin. Values that are not nodes get
            // no indent.
            for (MediaBrowserNavNodeViewModel? p = node.Parent; p is not null; p = p.Parent)
            {
                depth++;
            }
        }

        return new Thickness(depth * IndentSize, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
