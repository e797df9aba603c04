using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ValsaNia.Mac.Controls.Footer;

/// <summary>
/// Bottom status footer showing licence, update and issue chips, the
/// workspace's plugin components and the active workspace's hotkey hint.
/// </summary>
public partial class ApplicationFooter : UserControl
{
    /// <summary>
    /// All bindings in the markup resolve against the DataContext inherited from the host window.
    /// </summary>
    public ApplicationFooter()
    {
        // Must run first; it builds the chips and panels declared in the markup.
        InitializeComponent();
    }
}
