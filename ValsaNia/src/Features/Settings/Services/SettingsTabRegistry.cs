/*
 * Forwards settings tab registration and removal to the SettingsPane taken from the service
 * provider.
 */
using ValsaNia.Features.Settings.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValsaNia.Features.Settings.Services;

internal class SettingsTabRegistry : ISettingsTabRegistry
{
    private readonly IServiceProvider _serviceProvider;

    public SettingsTabRegistry(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Every argument, including weight and icon colour type, goes unchanged to
    /// SettingsPane.AddTab.
    /// </summary>
    public void RegisterTab(ImageSource iconSource, string displayName, string key, int weight, UserControl control, IconColorType iconColorType = IconColorType.White)
    {
        // The pane is resolved on each call, not in the constructor; GetRequiredService throws if
        // no SettingsPane is registered.
        var settingsPane = _serviceProvider.GetRequiredService<SettingsPane>();
        settingsPane.AddTab(iconSource, displayName, key, weight, control, iconColorType);
    }

    public void UnregisterTab(string key)
    {
        var settingsPane = _serviceProvider.GetRequiredService<SettingsPane>();
        settingsPane.RemoveTab(key);
    }
}
