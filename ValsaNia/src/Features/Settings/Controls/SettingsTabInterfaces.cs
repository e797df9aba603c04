/*
 * Optional interfaces a settings tab can implement to receive the settings pane, reset to
 * defaults, or receive a context id.
 */
namespace ValsaNia.Features.Settings.Controls;

public interface IBreadcrumbAware
{
    void SetBreadcrumbService(SettingsPane settingsPane);
}

public interface IResettableSettingsTab
{
    void ResetToDefaultState();
}

public interface ISettingsTabWithContext
{
    void OnContextReceived(string contextId);
}
