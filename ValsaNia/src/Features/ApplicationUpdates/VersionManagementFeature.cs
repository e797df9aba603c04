/*
 * Adds update management to the application. On activation it resolves the version, settings, URL,
 * installer, command and telemetry services, builds the update settings control with its own view
 * model as data context, and registers that control as a settings tab under the key "updates". It
 * also adds an update hint to the main window footer and starts that hint's initialisation without
 * waiting for it. Deactivation reverses both steps, so it depends on the same tab key and on the
 * footer control kept from activation.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Features.ApplicationUpdates.UI;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.ApplicationUpdates;

/// <summary>
/// Feature that provides version management and update functionality.
/// Includes a dedicated settings tab for update configuration and management.
/// </summary>
internal class VersionManagementFeature : IFeature
{
  /// <summary>
  /// The container is kept and queried inside ActivateAsync and DeactivateAsync instead of in the
  /// constructor, so every service lookup happens when those methods run.
  /// </summary>
  private readonly IServiceProvider _serviceProvider;
  private readonly ISettingsTabRegistry _settingsTabRegistry;
  /// <summary>
  /// Assigned only in ActivateAsync; the null check in DeactivateAsync skips the footer removal
  /// when activation never ran.
  /// </summary>
  private UpdateAvailableControl? _updateAvailableControl;

  public VersionManagementFeature(
      IServiceProvider serviceProvider,
      ISettingsTabRegistry settingsTabRegistry)
  {
    _serviceProvider = serviceProvider;
    _settingsTabRegistry = settingsTabRegistry;
  }

  public string DisplayName => "Version Management";

  public Task ActivateAsync()
  {
    var versionManagementService =
        _serviceProvider.GetRequiredService<IVersionManagementService>();
    var userSettings = _serviceProvider.GetRequiredService<IUserSettings>();
    var urlService = _serviceProvider.GetRequiredService<IExternalUrlService>();
    var updateInstallerService =
        _serviceProvider.GetRequiredService<IUpdateInstallerService>();
    var commandService =
        _serviceProvider.GetRequiredService<ICommandService>();
    var usageTelemetry =
        _serviceProvider.GetRequiredService<IUsageTelemetry>();

    var userControl = new UpdateSettingsUserControl(
      versionManagementService,
      userSettings,
      urlService,
      updateInstallerService,
      commandService,
      usageTelemetry);

    // The view model resolves IUserSettings and INotificationService separately from the services
    // passed to the control's constructor.
    var viewModel = new UpdateSettingsViewModel(
      _serviceProvider.GetRequiredService<IUserSettings>(),
      _serviceProvider.GetRequiredService<INotificationService>());

    userControl.DataContext = viewModel;

    // Register the settings tab
    var icon =
      new System.Windows.Media.Imaging.BitmapImage(
        new Uri("pack://application:,,,/Resources/Icons/update.png"));

    // DeactivateAsync passes the same key "updates" to UnregisterTab, so changing the key in only
    // one place would leave the tab registered.
    _settingsTabRegistry.RegisterTab(
        icon,
        "Updates",
        "updates",
        weight: -2,
        userControl);

    // The "new version available" hint in the main window's footer; it checks the releases feed when initialised.
    _updateAvailableControl = new UpdateAvailableControl();
    _serviceProvider.GetRequiredService<IMainWindowStub>().AddFooterComponent(_updateAvailableControl, 0);
    // The returned task is discarded, so ActivateAsync can complete before the footer hint has
    // finished initialising.
    _ = _updateAvailableControl.Initialize(versionManagementService, _serviceProvider);

    return Task.CompletedTask;
  }

  public Task DeactivateAsync()
  {
    _settingsTabRegistry.UnregisterTab("updates");
    if (_updateAvailableControl != null)
      _serviceProvider.GetRequiredService<IMainWindowStub>().RemoveFooterComponent(_updateAvailableControl);

    return Task.CompletedTask;
  }
}
