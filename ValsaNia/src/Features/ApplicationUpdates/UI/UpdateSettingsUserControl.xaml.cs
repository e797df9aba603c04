/*
 * Settings-page control that shows the running version and runs a manual update check on request.
 * The button handler disables itself and shows an indeterminate progress bar while
 * CheckForUpdatesAsync runs. It then always opens ApplicationUpdateDialog with whatever result
 * came back, whether an update, no update or an error, and leaves the presentation to the dialog's
 * view model. A finally block restores the button and progress bar once the dialog closes or
 * anything throws.
 */
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Features.ApplicationUpdates.Services;
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Features.ApplicationUpdates.UI;

/// <summary>
/// Interaction logic for UpdateSettingsUserControl.xaml
/// </summary>
public partial class UpdateSettingsUserControl : UserControl
{
    /// <summary>
    /// These services are held only to be handed to the dialog's view model.
    /// </summary>
    private readonly IVersionManagementService _versionManagementService;
    private readonly IUserSettings _userSettings;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IUpdateInstallerService _updateInstallerService;
    private readonly ICommandService _commandService;
    private readonly IUsageTelemetry _usageTelemetry;

    public UpdateSettingsUserControl(
        IVersionManagementService versionManagementService,
        IUserSettings userSettings,
        IExternalUrlService externalUrlService,
        IUpdateInstallerService updateInstallerService,
        ICommandService commandService,
        IUsageTelemetry usageTelemetry)
    {
        _versionManagementService = versionManagementService;
        _userSettings = userSettings;
        _externalUrlService = externalUrlService;
        _updateInstallerService = updateInstallerService;
        _commandService = commandService;
        _usageTelemetry = usageTelemetry;

        InitializeComponent();

        VersionText.Text = versionManagementService.GetDisplayVersion(null);
    }

    /// <summary>
    /// As an async void event handler, any exception it does not catch reaches the dispatcher
    /// rather than a caller.
    /// </summary>
    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button stops a second check from starting while this one is awaited.
        CheckUpdatesButton.IsEnabled = false;
        UpdateCheckProgress.IsIndeterminate = true;
        UpdateCheckProgress.Visibility = Visibility.Visible;

        try
        {
            var result = await _versionManagementService.CheckForUpdatesAsync();

            // The dialog is built for every outcome, including an error result, so the user always
            // sees feedback.
            var viewModel = new ApplicationUpdateDialogViewModel(
                _versionManagementService,
                _userSettings,
                _externalUrlService,
                _updateInstallerService,
                _commandService,
                _usageTelemetry,
                result,
                openedAutomatically: false);

            var dialog = new ApplicationUpdateDialog
            {
                DataContext = viewModel
            };

            var owner = Window.GetWindow(this);
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            // ShowDialog blocks until the dialog closes, so the button stays disabled and the
            // progress bar shown until then.
            dialog.ShowDialog();
        }
        finally
        {
            // The finally block runs whether the check or dialog succeeded or threw, so the
            // control never stays stuck in its busy state.
            CheckUpdatesButton.IsEnabled = true;
            UpdateCheckProgress.IsIndeterminate = false;
            UpdateCheckProgress.Visibility = Visibility.Collapsed;
        }
    }
}
