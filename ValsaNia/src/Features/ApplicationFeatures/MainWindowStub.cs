/*
 * Lets features reach the main window. TriggerLoadedEvent stores the window and then raises
 * Loaded, and only after that does ShowSettingsPane forward to the window; until then, settings
 * requests are dropped without error. Overlay add and remove requests are only raised as events
 * for subscribers to act on.
 */
using System.Windows;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.Features.ApplicationFeatures;

internal class MainWindowStub : IMainWindowStub
{
    public event MainWindowEvent Loaded;
    public event OverlayEvent OverlayAddRequested;
    public event OverlayEvent OverlayRemoveRequested;

    private MainWindow _mainWindow;

    internal void TriggerLoadedEvent(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;

        Loaded?.Invoke(mainWindow);
    }

    public void ShowSettingsPane(string requestOpenTab, string contextId = null)
    {
        _mainWindow?.ShowSettingsPane(requestOpenTab, contextId);
    }

    public void AddOverlay(UIElement overlay)
    {
        OverlayAddRequested?.Invoke(overlay);
    }

    public void RemoveOverlay(UIElement overlay)
    {
        OverlayRemoveRequested?.Invoke(overlay);
    }
}
