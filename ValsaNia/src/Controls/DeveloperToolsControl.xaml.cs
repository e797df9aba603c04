/*
 * Shows a development-tools hint only while the app runs in a development environment and no
 * development tools window is visible, and clicking the hint opens that window. The control starts
 * collapsed, and its visibility is recomputed when Initialize is called and whenever the opened
 * window shows or hides.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Features.DevelopmentTools.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Controls;

public partial class DeveloperToolsControl : UserControl
{
    public DeveloperToolsControl()
    {
        InitializeComponent();
        // Stays hidden until Initialize works out the real state.
        Visibility = Visibility.Collapsed;
    }

    public Task Initialize()
    {
        UpdateVisibility();
        return Task.CompletedTask;
    }

    private void UpdateVisibility()
    {
        if (Application.Current is not App app)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        var tools = app.Services.Value.GetRequiredService<IDevelopmentTools>();
        var isDevMode = tools.IsRunningInDevelopmentEnvironment;
        var devToolsWindowOpen = app.Windows.OfType<DevelopmentToolsWindow>().Any(window => window.IsVisible);
        // For example, in development mode with the tools window visible, the hint is collapsed.
        Visibility = isDevMode && !devToolsWindowOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HintBorder_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Application.Current is App app)
        {
            var window = app.Services.Value.GetRequiredService<DevelopmentToolsWindow>();
            // Re-checking on visibility change hides the hint while the window is shown and brings
            // it back once the window is hidden.
            window.IsVisibleChanged += (_, _) => UpdateVisibility();
            window.Show();
            window.BringIntoView();
        }
    }
}
