using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValsaNia.Mac.Controls.Setup;

/// <summary>
/// Shown when the running build has passed its expiry date.
/// Only the app-update control is available so the user can
/// install a newer build.
/// </summary>
public partial class ExpiredBuildWindow : Window
{
    public ExpiredBuildWindow()
    {
        // Loads the XAML markup; the window's text and update view are declared there, so skipping
        // this leaves an empty window.
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML markup.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
