/*
 * Contributes the Updates settings tab as a feature. Activation resolves six services for the
 * UpdateSettingsUserControl and two for its view model, joins the control and view model through
 * DataContext, and registers the tab with an application-resource icon under the key "updates".
 * Deactivation removes the tab by that same key.
 */
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Features.ApplicationUpdates.UI;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.ApplicationUpdates;

class VersionManagementFeature : IFeature
{
    private readonly IServiceProvider _services;
    private readonly ISettingsTabRegistry _settingsTabRegistry;

    public VersionManagementFeature(IServiceProvider serviceProvider, ISettingsTabRegistry settingsTabRegistry)
    {
        _services = serviceProvider;
        _settingsTabRegistry = settingsTabRegistry;
    }

    public string DisplayName => "Version Management";

    public Task ActivateAsync()
    {
        // Each activation creates new control and view model instances, and GetRequiredService
        // throws if any of these services is not registered.
        var updateSettingsUserControl = new UpdateSettingsUserControl(
            _services.GetRequiredService<IVersionManagementService>(),
            _services.GetRequiredService<IUserSettings>(),
            _services.GetRequiredService<IExternalUrlService>(),
            _services.GetRequiredService<IUpdateInstallerService>(),
            _services.GetRequiredService<ICommandService>(),
            _services.GetRequiredService<IUsageTelemetry>()
        );

        var updateSettingsViewModel = new UpdateSettingsViewModel(
            _services.GetRequiredService<IUserSettings>(),
            _services.GetRequiredService<INotificationService>()
        );

        updateSettingsUserControl.DataContext = updateSettingsViewModel;

        var updatesIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/update.png"));
        // The key "updates" must match the one passed to UnregisterTab in DeactivateAsync.
        _settingsTabRegistry.RegisterTab(updatesIcon, "Updates", "updates", -2, updateSettingsUserControl);

        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab("updates");
        return Task.CompletedTask;
    }
}
