/*
 * Fills an about page with the display version, the installation id and the license status when
 * the control is constructed. It routes page links through the external URL service and opens the
 * updates settings through the command service. The log folder opens through the shell, the copy
 * button gives brief icon feedback, and the extended-logging toggle writes straight to user
 * settings. Services for licensing and commands are resolved from the service provider only when
 * they are used.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Settings.Commands;
using ValsaNia.Features.VersionManagement;
using ValsaNia.Features.LicenseManagement.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.ApplicationFeatures.Controls;

public partial class AboutSettingsUserControl : UserControl
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IUserSettings _userSettings;
    private bool _isInitializing;

    internal AboutSettingsUserControl(IVersionManagementService versionManagementService,
        IServiceProvider serviceProvider,
        IExternalUrlService externalUrlService,
        IUserIdentityService userIdentityService,
        IUserSettings userSettings)
    {
        _serviceProvider = serviceProvider;
        _externalUrlService = externalUrlService;
        _userSettings = userSettings;
        InitializeComponent();

        VersionText.Text = versionManagementService.GetDisplayVersion();
        InstallationIdText.Text = userIdentityService.GeneratedUserId;
        UpdateLicenseStatusDisplay();

        // The flag is raised around the programmatic IsChecked assignment so
        // ExtendedLoggingToggle_Changed returns early instead of writing back the value that was
        // just read.
        _isInitializing = true;
        // Only a case-insensitive "True" checks the toggle, so "true" and "TRUE" both turn it on,
        // while a missing value leaves it unchecked.
        ExtendedLoggingToggle!.IsChecked = string.Equals(
            _userSettings.GetValue("ExtendedLogging"), "True", StringComparison.OrdinalIgnoreCase);
        _isInitializing = false;
    }

    private void UpdateLicenseStatusDisplay()
    {
        // Resolved from the provider on each call rather than held in a field.
        var licenseService = _serviceProvider.GetRequiredService<ILicenseManagementService>();
        LicenseStatusText.Text = licenseService.GetLicenseStatusText();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        _externalUrlService.OpenUrl(e.Uri, "about_page");
        // Marking the event handled stops it from routing further once the external URL service
        // has been asked to open the link.
        e.Handled = true;
    }

    private void UpdatesCard_Click(object sender, MouseButtonEventArgs e)
    {
        var commandService = _serviceProvider.GetRequiredService<ICommandService>();
        commandService.ExecuteCommand<ShowSettingsCommand>(new ShowSettingsCommand("updates"));
    }

    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = ValsaNia.Infrastructure.LoggingBootstrapper.GetLogDirectory(),
            UseShellExecute = true
        });
    }

    private void CopyInstallationIdButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(InstallationIdText.Text);

            // The glyph is swapped for 1.5 seconds as copy feedback. Each click starts its own
            // timer, which restores the original glyph and stops itself on its first tick.
            CopyInstallationIdIcon.Text = "\uE8FB";
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (_, _) =>
            {
                CopyInstallationIdIcon.Text = "\uE8C8";
                timer.Stop();
            };
            timer.Start();
        }
        catch
        {
            // Clipboard may be unavailable temporarily (e.g. locked by another process).
        }
    }

    private void ExtendedLoggingToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;

        // An indeterminate (null) toggle state is stored as "False".
        var enabled = ExtendedLoggingToggle!.IsChecked ?? false;
        _userSettings.SetValue("ExtendedLogging", enabled ? "True" : "False");
    }
}
