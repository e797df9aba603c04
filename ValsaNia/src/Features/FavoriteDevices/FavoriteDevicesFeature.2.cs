/*
 * Adds a favorite-devices tab to the settings window and fills in missing product images.
 * ActivateAsync reads the favorite-device limit from the entitlement service and builds a
 * single-device or multi-device settings card to match. It registers that card as the
 * "favorite-devices" tab, then downloads catalog images for stored favorites that have no image
 * data. DeactivateAsync removes the tab by the same key. Both card builders wire the same
 * add-device dialog and device-settings view models into the card.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.Settings.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.FavoriteDevices;

internal class FavoriteDevicesFeature : IFeature
{
    private IServiceProvider _serviceProvider;
    private ISettingsTabRegistry _settingsTabRegistry;
    private IFavoriteDevicesService _favoriteDevicesService;
    private IProductInformationCatalog _productInformationCatalog;
    private ILogger<FavoriteDevicesFeature> _logger;

    public FavoriteDevicesFeature(
        IServiceProvider serviceProvider,
        ISettingsTabRegistry settingsTabRegistry,
        IFavoriteDevicesService favoriteDevicesService,
        IProductInformationCatalog productInformationCatalog,
        ILogger<FavoriteDevicesFeature> logger)
    {
        _serviceProvider = serviceProvider;
        _settingsTabRegistry = settingsTabRegistry;
        _favoriteDevicesService = favoriteDevicesService;
        _productInformationCatalog = productInformationCatalog;
        _logger = logger;
    }

    public string DisplayName => "Favorite devices";

    public async Task ActivateAsync()
    {
        // Only a limit of exactly 1 picks the single-device card; a missing entitlement gives 0
        // and, like a limit of 5, picks the multi-device card.
        var isSingleDevice = GetMaxFavoriteDevices() == 1;

        var favoriteDevicesControl = isSingleDevice ?
            CreateSingleDeviceSettingsCard() :
            CreateMultiDeviceSettingsCard();

        var title = isSingleDevice ? "Device" : "Favorite devices";

        var tabIcon = new BitmapImage(new Uri($"pack://application:,,,/Resources/Icons/star.png"));
        _settingsTabRegistry.RegisterTab(
            tabIcon,
            title,
            "favorite-devices",
            order: 2,
            favoriteDevicesControl,
            Settings.IconColorType.Default);

        // Activation does not finish until every missing image has been tried, since the downloads
        // run one after another and are awaited here.
        await UpdateFavoriteDeviceImagesFromCatalogAsync();
    }

    private async Task UpdateFavoriteDeviceImagesFromCatalogAsync()
    {
        // ToArray takes the list of devices without image data before the loop, so updates made
        // inside the loop do not change what is being enumerated.
        var favoriteDevices = _favoriteDevicesService
            .GetFavoriteDevices()
            .Where(d => string.IsNullOrEmpty(d.ProductImageData))
            .ToArray();

        foreach (var device in favoriteDevices)
        {
            _logger.LogInformation("Updating product image for: '{brand}', model: '{model}'...", device.Brand, device.ProductName);

            var productInfo = _productInformationCatalog.FindProductInformation(device.Brand, device.ProductName);

            // A device with no catalog entry or no image URL is logged and skipped; it keeps empty
            // image data and so is picked up again on the next activation.
            if (productInfo == null || string.IsNullOrEmpty(productInfo.ProductImageUrl))
            {
                _logger.LogWarning("Could not find product image for brand: '{brand}', model: '{model}'.", device.Brand, device.ProductName);
                continue;
            }

            // Only the base64 part of the downloaded result is used, and an empty value is treated
            // as a failed download.
            var (_, base64) = await ImageHelper.DownloadImageWithBase64Async(productInfo.ProductImageUrl);
            if (string.IsNullOrEmpty(base64))
            {
                _logger.LogWarning("Failed to download product image for {Brand} {ProductName} from {Url}", device.Brand, device.ProductName, productInfo.ProductImageUrl);
                continue;
            }

            // The image is set on the device object and then passed back to the service, one
            // device at a time, as each download succeeds.
            device.ProductImageData = base64;
            _favoriteDevicesService.UpdateFavoriteDevice(device);
            _logger.LogInformation("Updated product image for favorite device '{DisplayName}' ({Brand} {ProductName}) from product catalog",
                device.DisplayName, device.Brand, device.ProductName);
        }
    }

    /// <summary>
    /// Returns the entitlement's value when the entitlement is present and 0 otherwise; the
    /// entitlement service is resolved on each call rather than injected.
    /// </summary>
    private int GetMaxFavoriteDevices()
    {
        var entitlementService = _serviceProvider.GetRequiredService<IEntitlementService>();

        if (entitlementService.HasEntitlement<MaxNofFavoriteDevicesEntitlement>())
        {
            return entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value;
        }

        return 0;
    }

    public Task DeactivateAsync()
    {
        // Uses the same key that ActivateAsync passed to RegisterTab.
        _settingsTabRegistry.UnregisterTab("favorite-devices");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Differs from CreateMultiDeviceSettingsCard only in the card type and the card's own view
    /// model.
    /// </summary>
    private UserControl CreateSingleDeviceSettingsCard()
    {
        var singleControl = new Controls.Settings.SingleFavoriteDeviceSettingsCard
        {
            DataContext = _serviceProvider.GetRequiredService<Controls.Settings.SingleFavoriteDeviceSettingsCardViewModel>()
        };

        var addDeviceDialogViewModel = _serviceProvider.GetRequiredService<Controls.Settings.AddFavoriteDeviceDialogViewModel>();
        singleControl.SetAddDeviceDialogViewModel(addDeviceDialogViewModel);

        var deviceSettingsViewModel = _serviceProvider.GetRequiredService<Controls.Settings.DeviceSettingsViewModel>();
        singleControl.SetDeviceSettingsViewModel(deviceSettingsViewModel);

        return singleControl;
    }

    private UserControl CreateMultiDeviceSettingsCard()
    {
        var multiControl = new Controls.Settings.FavoriteDeviceSettingsCard
        {
            DataContext = _serviceProvider.GetRequiredService<Controls.Settings.FavoriteDeviceSettingsCardViewModel>()
        };

        var addDeviceDialogViewModel = _serviceProvider.GetRequiredService<Controls.Settings.AddFavoriteDeviceDialogViewModel>();
        multiControl.SetAddDeviceDialogViewModel(addDeviceDialogViewModel);

        var deviceSettingsViewModel = _serviceProvider.GetRequiredService<Controls.Settings.DeviceSettingsViewModel>();
        multiControl.SetDeviceSettingsViewModel(deviceSettingsViewModel);

        return multiControl;
    }
}
