using System.Windows;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.SystemOverviewPlugin.Windows;

/// <summary>
/// Adds the overview to the main window as a secondary mode and activates it on Show. The view resolves the
/// plug-in's services (the topology, detection and inference services are registered only there).
/// </summary>
internal sealed class WpfOverviewPresentation(IMainWindowStub mainWindow, ISecondaryModeActivationService modes, IServiceProvider services)
    : ISystemOverviewPresentation, ISecondaryApplicationMode
{
    public string Id => "system-overview";
    public string DisplayName => "System Overview";
    public int Order => 20;
    public string IconPathData => "M4,8 C4,6.3 5.3,5 7,5 C8.7,5 10,6.3 10,8 C10,9.7 8.7,11 7,11 C5.3,11 4,9.7 4,8 Z M10,8 L13,5 M10,8 L13,11 M13,4 C13,3.4 13.4,3 14,3 C14.6,3 15,3.4 15,4 C15,4.6 14.6,5 14,5 C13.4,5 13,4.6 13,4 Z M13,12 C13,11.4 13.4,11 14,11 C14.6,11 15,11.4 15,12 C15,12.6 14.6,13 14,13 C13.4,13 13,12.6 13,12 Z M1,8 C1,7.4 1.4,7 2,7 C2.6,7 3,7.4 3,8 C3,8.6 2.6,9 2,9 C1.4,9 1,8.6 1,8 Z M3,8 L4,8";

    public void Register() => mainWindow.AddSecondaryMode(this);

    public void Unregister() => mainWindow.RemoveSecondaryMode(this);

    public void Show() => modes.Activate(Id);

    public UIElement CreateContent(IServiceProvider hostServices) => new SystemOverviewView(services);
}
