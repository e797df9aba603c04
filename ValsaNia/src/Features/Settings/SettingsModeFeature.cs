/*
 * Makes settings available as an application mode. Activation registers this object with the mode
 * registry, which then reads the mode's id, display name, sort order, icon geometry and content
 * from it. Content is built on the first CreateContent call from a SettingsPane resolved from the
 * service provider, and that same instance is returned on every later call.
 */
using System.Windows;
using ValsaNia.Contracts.Features;
using ValsaNia.Features.ApplicationFeatures.Modes;
using ValsaNia.Features.Settings.Controls;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace ValsaNia.Features.Settings;

/// <summary>
/// Registers the Settings mode, which shows the settings pane in place of
/// the main app content.
/// </summary>
internal sealed partial class SettingsModeFeature : IFeature, IApplicationMode
{
    public SettingsModeFeature(IApplicationModeRegistry modeRegistry)
    {
        _modeRegistry = modeRegistry;
    }

    public string DisplayName => "Settings";

    public Task ActivateAsync()
    {
        _modeRegistry.Register(this);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    string IApplicationMode.Id => "settings";
    string IApplicationMode.DisplayName => "Settings";
    int IApplicationMode.Order => 1000;
    string? IApplicationMode.IconPathData => "M13.5,8 A5.5,5.5 0 1 0 2.5,8 A5.5,5.5 0 1 0 13.5,8 Z M10,8 A2,2 0 1 0 6,8 A2,2 0 1 0 10,8 Z M13.5,8 L15,8 M11.89,11.89 L12.95,12.95 M8,13.5 L8,15 M4.11,11.89 L3.05,12.95 M2.5,8 L1,8 M4.11,4.11 L3.05,3.05 M8,2.5 L8,1 M11.89,4.11 L12.95,3.05";

    UIElement IApplicationMode.CreateContent(IServiceProvider services)
    {
        // The first content built is cached, so later calls reuse one SettingsModeContent instead
        // of resolving a new pane and wrapping it again.
        if (_content != null)
        {
            return _content;
        }

        var pane = services.GetRequiredService<SettingsPane>();
        _content = new SettingsModeContent(pane, _modeRegistry);
        return _content;
    }
}
