using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Contracts.Features.ApplicationFeatures;

public delegate void MainWindowEvent(Window mainWindow);

public delegate void OverlayEvent(UIElement overlay);

/// <summary>
/// The Windows program's main window as features see it before and after it exists: Loaded is raised once it
/// has loaded; footer components and secondary modes added here are shown by the window.
/// </summary>
public interface IMainWindowStub
{
    event MainWindowEvent Loaded;
    event EventHandler SecondaryModesChanged;

    void Show();
    void AddFooterComponent(UserControl footerComponent, int weight);
    void RemoveFooterComponent(UserControl footerComponent);
    void AddSecondaryMode(ISecondaryApplicationMode secondaryMode);
    void RemoveSecondaryMode(ISecondaryApplicationMode secondaryMode);
    ISecondaryApplicationMode[] GetSecondaryModes();
}
