/*
 * Adds a favorite-devices tab to the settings on activation, removes it on deactivation, and then
 * fills in missing product images for stored favorites. The maximum-favorites entitlement picks
 * the card: exactly 1 gives a single-device card headed "Device"; any other value, including 0
 * when the entitlement is absent, gives the multi-device card. Both cards get their DataContext,
 * an add-device dialog view model and a device settings view model from the service provider.
 * Image backfill runs after registration, one device at a time, storing each downloaded catalog
 * image as base64 through the favorites service.
 */
namespace ValsaNia.Features.FavoriteDevices
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    using ValsaNia.Contracts.Features;
    using ValsaNia.Contracts.Features.FavoriteDevices;
    using ValsaNia.Contracts.Features.Entitlement;
    using ValsaNia.Features.Entitlement.Entitlements;
    using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
    using ValsaNia.Contracts.Utilities;
    using ValsaNia.Features.FavoriteDevices.Controls.Settings;
    using ValsaNia.Features.Settings;
    using ValsaNia.Features.Settings.Services;

    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;

    internal class FavoriteDevicesFeature(
        IServiceProvider serviceProvider,
        ISettingsTabRegistry settingsTabRegistry,
        IFavoriteDevicesService favoriteDevicesService,
        IProductInformationCatalog productInformationCatalog,
        ILogger<FavoriteDevicesFeature> logger) : IFeature
    {
        public string DisplayName => "Favorite devices";

        /// <summary>
        /// The tab is registered before the first await, so it exists while images download; the
        /// returned task completes only after every device missing an image has been tried.
        /// </summary>
        public async Task ActivateAsync()
        {
            System.Windows.Controls.UserControl settingsCard;
            string header;
            // Example: an entitlement value of 1 selects the single-device card, while 5 or a
            // missing entitlement (reported as 0) selects the multi-device card.
            if (GetMaxFavoriteDevices() == 1)
            {
                settingsCard = this.CreateSingleDeviceSettingsCard();
                header = "Device";
            }
            else
            {
                settingsCard = this.CreateMultiDeviceSettingsCard();
                header = "Favorite devices";
            }

            var icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Icons/star.png"));
            // The id "favorite-devices" is the key DeactivateAsync passes to UnregisterTab, so the
            // two strings must stay equal.
            settingsTabRegistry.RegisterTab(icon, header, "favorite-devices", 2, settingsCard);

            await this.UpdateFavoriteDeviceImagesFromCatalogAsync();
        }

        private async Task UpdateFavoriteDeviceImagesFromCatalogAsync()
        {
            // Only devices whose ProductImageData is null or empty are picked; ToArray takes a
            // snapshot, so the UpdateFavoriteDevice calls inside the loop do not alter what is
            // being iterated.
            var devicesMissingImages = favoriteDevicesService.GetFavoriteDevices()
                .Where(d => string.IsNullOrEmpty(d.ProductImageData))
                .ToArray();

            foreach (var device in devicesMissingImages)
            {
                logger.LogInformation("Updating product image for: '{brand}', model: '{model}'...", device.Brand, device.ProductName);

                var productInfo = productInformationCatalog.FindProductInformation(device.Brand, device.ProductName);
                // A missing catalog entry or empty image URL skips the device with a warning; it
                // keeps no image and is picked again on the next activation.
                if (productInfo == null || string.IsNullOrEmpty(productInfo.ProductImageUrl))
                {
                    logger.LogWarning("Could not find product image for brand: '{brand}', model: '{model}'.", device.Brand, device.ProductName);
                    continue;
                }

                // Only the base64 part of the returned tuple is used; the first element is
                // discarded.
                var (_, base64Image) = await ImageHelper.DownloadImageWithBase64Async(productInfo.ProductImageUrl);
                // A null or empty result counts as a failed download and leaves the stored device
                // untouched.
                if (string.IsNullOrEmpty(base64Image))
                {
                    logger.LogWarning("Failed to download product image for {Brand} {ProductName} from {Url}", device.Brand, device.ProductName, productInfo.ProductImageUrl);
                    continue;
                }

                // The device is changed in place, then handed to UpdateFavoriteDevice so the
                // service holds the new image.
                device.ProductImageData = base64Image;
                favoriteDevicesService.UpdateFavoriteDevice(device);
                logger.LogInformation("Updated product image for favorite device '{DisplayName}' ({Brand} {ProductName}) from product catalog", device.DisplayName, device.Brand, device.ProductName);
            }
        }

        /// <summary>
        /// The entitlement service is resolved at call time; when the entitlement is absent this
        /// returns 0, which the caller treats the same as any value other than 1.
        /// </summary>
        private int GetMaxFavoriteDevices()
        {
            var entitlementService = serviceProvider.GetRequiredService<IEntitlementService>();
            if (entitlementService.HasEntitlement<MaxNofFavoriteDevicesEntitlement>())
            {
                return entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value;
            }

            return 0;
        }

        /// <summary>
        /// Only the tab is removed; images written during activation stay on the devices.
        /// </summary>
        public Task DeactivateAsync()
        {
            settingsTabRegistry.UnregisterTab("favorite-devices");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The two card builders differ only in card type and DataContext view model; the
        /// add-device dialog and device settings view models are resolved and attached the same way
        /// in both.
        /// </summary>
        private System.Windows.Controls.UserControl CreateSingleDeviceSettingsCard()
        {
            var settingsCard = new Controls.Settings.SingleFavoriteDeviceSettingsCard
            {
                DataContext = serviceProvider.GetRequiredService<SingleFavoriteDeviceSettingsCardViewModel>()
            };

            var addFavoriteDeviceDialog = serviceProvider.GetRequiredService<AddFavoriteDeviceDialogViewModel>();
            settingsCard.SetAddDeviceDialogViewModel(addFavoriteDeviceDialog);

            var deviceSettings = serviceProvider.GetRequiredService<DeviceSettingsViewModel>();
            settingsCard.SetDeviceSettingsViewModel(deviceSettings);

            return settingsCard;
        }

        /// <summary>
        /// Used whenever the maximum favorites value is anything other than 1.
        /// </summary>
        private System.Windows.Controls.UserControl CreateMultiDeviceSettingsCard()
        {

            var settingsCard = new Controls.Settings.FavoriteDeviceSettingsCard
            {
                DataContext = serviceProvider.GetRequiredService<FavoriteDeviceSettingsCardViewModel>()
            };

            var addFavoriteDeviceDialog = serviceProvider.GetRequiredService<AddFavoriteDeviceDialogViewModel>();
            settingsCard.SetAddDeviceDialogViewModel(addFavoriteDeviceDialog);

            var deviceSettings = serviceProvider.GetRequiredService<DeviceSettingsViewModel>();
            settingsCard.SetDeviceSettingsViewModel(deviceSettings);

            return settingsCard;
        }
    }
}
