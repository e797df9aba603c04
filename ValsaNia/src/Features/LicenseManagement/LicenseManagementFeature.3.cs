/*
 * Shows the license settings tab and reacts to license changes. The constructor records the
 * current license as the previous one and registers the object for LicenseUpdatedNotification, so
 * notifications can arrive before ActivateAsync runs. ActivateAsync registers the "license" tab
 * and logs the loaded license, and DeactivateAsync removes that tab. HandleNotification compares
 * each new license with the last one seen and shows an upgrade dialog on the UI dispatcher when
 * moving from a free license or no license to a paid one.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.LicenseManagement.Controls;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.LicenseManagement;

internal class LicenseManagementFeature : IFeature, INotificationListner<LicenseUpdatedNotification>
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    private readonly IDispatcherService _dispatcherService;
    private readonly ILicenseManagementService _licenseManagementService;
    private readonly ILogger<LicenseManagementFeature> _logger;
    /// <summary>
    /// Last license seen, starting with the one current at construction; HandleNotification
    /// compares against it and then replaces it.
    /// </summary>
    private License? _previousLicense;





    public LicenseManagementFeature(
        IServiceProvider serviceProvider,
        ISettingsTabRegistry settingsTabRegistry,
        ILicenseManagementService licenseManagementService,
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        ILogger<LicenseManagementFeature> logger
        )
    {
        _serviceProvider = serviceProvider;
        _settingsTabRegistry = settingsTabRegistry;
        _dispatcherService = dispatcherService;
        _licenseManagementService = licenseManagementService;
        _logger = logger;

        _previousLicense = licenseManagementService.GetCurrentLicense();

        notificationService.RegisterListener(this);
    }



    public string DisplayName => "License Management";



    public Task ActivateAsync()
    {
        var viewModel = _serviceProvider.GetRequiredService<LicenseSettingsControlViewModel>();
        var control = _serviceProvider.GetRequiredService<LicenseSettingsControl>();
        control.DataContext = viewModel;

        var tabIcon = new BitmapImage(new Uri($"pack://application:,,,/Resources/Icons/license.png"));
        // Order -3 is passed to the tab registry along with the "license" key that DeactivateAsync
        // uses to remove the tab.
        _settingsTabRegistry.RegisterTab(tabIcon, "License", "license", order: -3, control, iconColorType: Settings.IconColorType.Default);

        var currentLicense = _licenseManagementService.GetCurrentLicense();
        if (currentLicense is not null)
        {
            // The end date is optional, so a license without one logs an empty end date.
            _logger.LogInformation($"License loaded - LicenseTypeName: '{currentLicense.LicenseType.DisplayName}', Source: '{currentLicense.Source}', StartDate: '{currentLicense.StartDateUtc.ToString("dd-MM-yyyy")}, EndDate: '{currentLicense.EndDateUtc?.ToString("dd-MM-yyyy")} '.");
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

        // For example, a change from free, or from no previous license, to paid shows the dialog,
        // while paid to paid and paid to free do not.
        if ((_previousLicense?.LicenseType is FreeLicenseType or null) &&
            newLicense.LicenseType is PaidLicenseType)
        {
            // The dialog is created and shown modally through the dispatcher, and the handler
            // waits for that call before recording the new license.
            await _dispatcherService.InvokeAsync(() =>
            {
                var dialog = new LicenseUpgradeDialog(newLicense.LicenseType.DisplayName);
                dialog.ShowDialog();
            });
        }

        // Updated on every notification, whether or not a dialog was shown.
        _previousLicense = newLicense;
    }
}
