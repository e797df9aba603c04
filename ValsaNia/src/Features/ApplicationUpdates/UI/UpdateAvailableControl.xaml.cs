/*
 * Shows a clickable "New version available" hint when an update check finds one. The control
 * starts collapsed and does nothing until Initialize stores the services, registers for
 * user-setting notifications and runs the first check. Each check replaces the cached result and
 * sets visibility from it. A change to either the alpha or beta notification setting triggers a
 * fresh check, because eligibility depends on them. Clicking the hint opens
 * ApplicationUpdateDialog modally, built from the cached result.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Settings.Notifications;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.ApplicationUpdates.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Features.ApplicationUpdates.UI;

/// <summary>
/// Displayed when a newer eligible release is available. Clicking it opens the update dialog.
/// </summary>
public partial class UpdateAvailableControl : UserControl, INotificationListner<UserSettingChangedNotification>
{
    private IVersionManagementService? _versionManagementService;
    private IServiceProvider? _serviceProvider;
    private UpdateCheckResult? _latestCheckResult;

    public UpdateAvailableControl()
    {
        InitializeComponent();
        // The hint stays hidden until a check reports an update.
        Visibility = Visibility.Collapsed;
    }

    public async Task Initialize(IVersionManagementService versionManagementService, IServiceProvider serviceProvider)
    {
        _versionManagementService = versionManagementService;
        _serviceProvider = serviceProvider;

        serviceProvider.GetRequiredService<INotificationService>().RegisterListener(this, true);

        await RefreshAsync();
    }

    public Task HandleNotification(UserSettingChangedNotification notification)
    {
        switch (notification.Name)
        {
            case "NotifyAlphaReleaseUpdateAvailable":
            case "NotifyBetaReleaseUpdateAvailable":
                // The recheck starts without being awaited, so this handler returns at once.
                _ = RefreshAsync();
                break;
        }

        return Task.CompletedTask;
    }

    private async Task RefreshAsync()
    {
        if (_versionManagementService == null)
        {
            return;
        }

        var result = await _versionManagementService.CheckForUpdatesAsync();
        // The result is cached even when it is null or reports no update, so a click always uses
        // the latest check.
        _latestCheckResult = result;

        // Visibility requires a non-null result, the available flag and a release to name; any
        // missing piece hides the hint.
        if (result != null && result.IsUpdateAvailable && result.LatestRelease != null)
        {
            NewVersionText.Text = "New version available: " + result.LatestRelease.Version;
            Visibility = Visibility.Visible;
        }
        else
        {
            Visibility = Visibility.Collapsed;
        }
    }

    private void HintBorder_OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Before Initialize, or after a check returned null, clicks are ignored.
        if (_latestCheckResult == null || _serviceProvider == null || _versionManagementService == null)
        {
            return;
        }

        // openedAutomatically is false because the user asked for the dialog. All other services
        // come from the provider stored by Initialize.
        var viewModel = new ApplicationUpdateDialogViewModel(
            _versionManagementService,
            _serviceProvider.GetRequiredService<IUserSettings>(),
            _serviceProvider.GetRequiredService<IExternalUrlService>(),
            _serviceProvider.GetRequiredService<IUpdateInstallerService>(),
            _serviceProvider.GetRequiredService<ICommandService>(),
            _serviceProvider.GetRequiredService<IUsageTelemetry>(),
            _latestCheckResult,
            openedAutomatically: false);

        var dialog = new ApplicationUpdateDialog { DataContext = viewModel };
        // When the control is hosted in a window, the dialog is owned by it and opens modally over
        // it.
        var owner = Window.GetWindow(this);
        if (owner != null)
        {
            dialog.Owner = owner;
        }

        dialog.ShowDialog();
    }
}
