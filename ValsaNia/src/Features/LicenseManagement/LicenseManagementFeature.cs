/*
 * Adds a License tab to the settings screen when activated, removes it when deactivated, and logs
 * a summary of the current license. It also listens for license-updated notifications. The license
 * read at construction is kept in _previousLicense, and each notification compares against it.
 * When the license moves from legacy free (or none) to paid, the code shows an upgrade dialog,
 * then stores the new license for the next comparison.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Controls;
using System.Windows.Controls;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using System.Windows.Media.Imaging;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.LicenseManagement;

/// <summary>
/// Feature for managing the Hifi Licenses
/// </summary>
internal class LicenseManagementFeature : IFeature, INotificationListner<LicenseUpdatedNotification>
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    private readonly IDispatcherService _dispatcherService;
    private readonly ILicenseManagementService _licenseManagementService;
    private readonly ILogger<LicenseManagementFeature> _logger;
    /// <summary>
    /// Holds the license seen at the last check. It is null when there was no license, and it is
    /// replaced on every notification.
    /// </summary>
    private License _previousLicense;

    public LicenseManagementFeature(
        IServiceProvider serviceProvider,
        ISettingsTabRegistry settingsTabRegistry,
        ILicenseManagementService licenseManagementService,
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        ILogger<LicenseManagementFeature> logger)
    {
        _serviceProvider = serviceProvider;
        _settingsTabRegistry = settingsTabRegistry;
        _dispatcherService = dispatcherService;
        _licenseManagementService = licenseManagementService;
        _logger = logger;

        // Seeds the comparison so the first notification is judged against the license in force
        // when the feature was built.
        _previousLicense = licenseManagementService.GetCurrentLicense();

        notificationService.RegisterListener(this, distpatchOnMainThread: true);
    }

    public string DisplayName => "License Management";

    public Task ActivateAsync()
    {
        // Instanciate all the parts
        var viewModel = _serviceProvider.GetRequiredService<LicenseSettingsControlViewModel>();
        var control = _serviceProvider.GetRequiredService<LicenseSettingsControl>();
        // The view model is attached before the control is handed to the registry.
        control.DataContext = viewModel;

        var tabIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/license.png"));
        // The "license" key is the same one DeactivateAsync passes to UnregisterTab; changing one
        // means changing the other.
        _settingsTabRegistry.RegisterTab(tabIcon, "License", "license", -3, control);

        // Log a summary of the license we are using
        var license = _licenseManagementService.GetCurrentLicense();
        // A null license means none is loaded, so the log takes the else branch.
        if (license != null)
        {
            // EndDateUtc is nullable; when it is null the end date prints as empty.
            _logger.LogInformation($"License loaded - LicenseTypeName: '{license.LicenseType.Type}', Source: '{license.Source}', StartDate: '{license.StartDateUtc.ToString("dd-MM-yyyy")}, EndDate: '{license.EndDateUtc?.ToString("dd-MM-yyyy")} '.");
        }
        else
        {
            _logger.LogInformation($"License loaded - No license.");
        }

        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab("license");
        return Task.CompletedTask;
    }

    public async Task HandleNotification(LicenseUpdatedNotification notification)
    {
        var newLicense = notification.CurrentLicense;

        // If the license has changed from free to paid, then we want to show an notification to the user to inform them of any differences in features and any additional services that now are available
        if (_previousLicense?.LicenseType is LegacyFreeLicenseType or null && newLicense.LicenseType is PaidLicenseType)
        {
            // The dialog is created and shown inside the dispatcher call rather than directly in
            // this handler.
            await _dispatcherService.InvokeAsync(() =>
            {
                var licenseUpgradeDialog = new LicenseUpgradeDialog(newLicense.LicenseType.DisplayName);
                licenseUpgradeDialog.ShowDialog();
            });
        }

        // This is updated whether or not the dialog was shown, so a later paid-to-paid update will
        // not show it again.
        _previousLicense = newLicense;
    }
}
