/*
 * Registers a license tab in the settings window and shows an upgrade dialog when a license change
 * moves the user from no license or a free license to a paid one. The constructor records the
 * current license and subscribes to license-update notifications. ActivateAsync builds the
 * settings control, registers its tab and logs the loaded license, and DeactivateAsync removes
 * that tab. HandleNotification compares each incoming license with the recorded one and then
 * replaces it, so every notification is judged against the one before it.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Features.LicenseManagement.Controls;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ValsaNia.Features.LicenseManagement.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.LicenseManagement
{
    internal class LicenseManagementFeature : IFeature, INotificationListner<LicenseUpdatedNotification>
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingsTabRegistry _settingsTabRegistry;
        private readonly IDispatcherService _dispatcherService;
        private readonly ILicenseManagementService _licenseManagementService;
        private readonly ILogger<LicenseManagementFeature> _logger;
        /// <summary>
        /// Last license seen, used as the "before" side of the upgrade check; null means no
        /// license.
        /// </summary>
        private License? _previousLicense;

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
            // Recorded before registering as a listener, so the first notification already has a
            // license to compare against.
            _previousLicense = licenseManagementService.GetCurrentLicense();
            notificationService.RegisterListener(this, true);
        }

        public string DisplayName => "License Management";

        public Task ActivateAsync()
        {
            var licenseManagementSettingsControlViewModel = _serviceProvider
                .GetRequiredService<LicenseSettingsControlViewModel>();
            var licenseManagementSettingsControl = _serviceProvider.GetRequiredService<LicenseSettingsControl>();
            // The view model is resolved separately and attached here, so the control binds to it.
            licenseManagementSettingsControl.DataContext = licenseManagementSettingsControlViewModel;

            var iconUri = new Uri("pack://application:,,,/Resources/Icons/license.png");
            var icon = new BitmapImage(iconUri);
            // DeactivateAsync passes the same "license" key to UnregisterTab, so the two must stay
            // identical.
            _settingsTabRegistry.RegisterTab(icon, "License", "license", -3,
                licenseManagementSettingsControl);
            
            
            var license = _licenseManagementService.GetCurrentLicense();
            if (license != null)
            {
                // EndDateUtc is nullable, so a license with no end date logs an empty end date.
                _logger.LogInformation(
                    $"License loaded - LicenseTypeName: '{license.LicenseType.DisplayName}', Source: '{license.Source}', StartDate: '{license.StartDateUtc.ToString("dd-MM-yyyy")}, EndDate: '{license.EndDateUtc?.ToString("dd-MM-yyyy")} '.");
            }
            else
            {
                _logger.LogInformation("License loaded - No license.");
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
            // Pattern checks bind tighter than &&, so this reads as (previous type is null or
            // free) and (new type is paid). A missing previous license makes the null-conditional
            // yield null, which counts the same as free. Paid-to-paid changes show nothing.
            if (_previousLicense?.LicenseType is null or FreeLicenseType && newLicense.LicenseType is PaidLicenseType)
            {
                // The dialog is created and shown through the dispatcher, and ShowDialog blocks
                // until the user closes it.
                await _dispatcherService.InvokeAsync(() =>
                {
                    var dialog = new LicenseUpgradeDialog(newLicense.LicenseType.DisplayName);
                    dialog.ShowDialog();
                });
            }
            // Updated for every notification, whether or not the dialog appeared.
            _previousLicense = newLicense;
        }
    }
}
