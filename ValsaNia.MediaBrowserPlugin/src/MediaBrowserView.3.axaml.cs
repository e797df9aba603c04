using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace ValsaNia.MediaBrowserPlugin.Avalonia;

/// <summary>
///     The Avalonia view that shows the media browser tree.
/// </summary>
public partial class MediaBrowserView : UserControl, IDisposable
{
    /// <summary>
    /// Releases the view model so it stops holding bindings to this view after disposal.
    /// </summary>
    public void Dispose()
    {
        // Clearing the context detaches every binding in the tree and its templates.
        DataContext = null;
    }

}
