/*
 * Adds this object to the application mode registry when the feature is activated, and builds the
 * mode's UI lazily. The first CreateContent call resolves a SettingsPane from the given service
 * provider and wraps it, together with the registry, in a SettingsModeContent. That content is
 * cached and returned on later calls. Deactivation does nothing.
 */
using System.Threading.Tasks;
using System.Windows;
using ValsaNia.Contracts.Features;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.Settings.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Settings;

/// <summary>
/// Registers the Settings mode and presents the SettingsPane.
/// </summary>
internal sealed class SettingsModeFeature : IFeature, IApplicationMode
{
    private readonly IApplicationModeRegistry _modeRegistry;
    private SettingsModeContent? _content;


    public SettingsModeFeature(IApplicationModeRegistry modeRegistry)
    {
        _modeRegistry = modeRegistry;
    }


    public string DisplayName => "Settings";


    public Task ActivateAsync()
    {
        // Passes this instance, so the registry sees the explicit IApplicationMode members below.
        _modeRegistry.Register(this);
        return Task.CompletedTask;
    }


    public Task DeactivateAsync()
    {
        // Nothing is unregistered here, so the mode stays registered after deactivation.
        return Task.CompletedTask;
    }


    string IApplicationMode.Id => "settings";

    string IApplicationMode.DisplayName => "Settings";

    int IApplicationMode.Order => 1000;

    string IApplicationMode.IconPathData => "M13.5,8 A5.5,5.5 0 1 0 2.5,8 A5.5,5.5 0 1 0 13.5,8 Z M10,8 A2,2 0 1 0 6,8 A2,2 0 1 0 10,8 Z M13.5,8 L15,8 M11.89,11.89 L12.95,12.95 M8,13.5 L8,15 M4.11,11.89 L3.05,12.95 M2.5,8 L1,8 M4.11,4.11 L3.05,3.05 M8,2.5 L8,1 M11.89,4.11 L12.95,3.05";

    UIElement IApplicationMode.CreateContent(System.IServiceProvider services)
    {
        // Once cached, later calls ignore their services argument and reuse the pane resolved on
        // the first call.
        if (_content != null)
        {
            return _content;
        }

        var settingsPane = services.GetRequiredService<SettingsPane>();
        _content = new SettingsModeContent(settingsPane, _modeRegistry);
        return _content;
    }
}
