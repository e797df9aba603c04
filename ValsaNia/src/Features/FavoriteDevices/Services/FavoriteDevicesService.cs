/*
 * Stores favorite devices in user settings, one section per device id under "FavoriteDevices",
 * with every field kept as a string and parsed back on read. An entitlement value caps how many
 * favorites can be added. When a license update notification arrives, the stored list is trimmed
 * down to that cap. Every save and every removal raises FavoriteDevicesChanged. Adds and removals
 * also publish notifications, and usage telemetry is tracked for adds, updates and user-requested
 * removals. The constructor subscribes the instance to license notifications.
 */
using ValsaNia.Contracts.Features.Audio;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.LicenseManagement.Notifications;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace ValsaNia.Features.FavoriteDevices.Services;

internal class FavoriteDevicesService : IFavoriteDevicesService, INotificationListner<LicenseUpdatedNotification>
{
    private readonly IUserSettings _userSettings;
    private readonly INotificationService _notificationService;
    private readonly IEntitlementService _entitlementService;
    private readonly ILogger<FavoriteDevicesService> _logger;
    private readonly IUsageTelemetry _usageTelemetry;

    public event EventHandler? FavoriteDevicesChanged;

    /// <summary>
    /// The entitlement is read again on every access, so a changed cap applies at once;
    /// AddFavoriteDevice reads it twice when it throws.
    /// </summary>
    private int MaxFavoriteDevices => _entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value;

    public FavoriteDevicesService(
        IUserSettings userSettings,
        INotificationService notificationService,
        IEntitlementService entitlementService,
        ILogger<FavoriteDevicesService> logger,
        IUsageTelemetry usageTelemetry)
    {
        _userSettings = userSettings;
        _notificationService = notificationService;
        _entitlementService = entitlementService;
        _logger = logger;
        _usageTelemetry = usageTelemetry;
        notificationService.RegisterListener(this);
    }

    public FavoriteDevice[] GetFavoriteDevices()
    {
        // Each key under FavoriteDevices is a device id whose fields are rebuilt from strings.
        // Capabilities are split on commas with empty parts dropped, so an empty value gives an
        // empty array, and Enum.Parse throws on an unknown name.
        return _userSettings.GetKeys("FavoriteDevices").Select(id => new FavoriteDevice(
            id,
            GetFavUserSetting(id, "Provider"),
            GetFavUserSetting(id, "DisplayName"),
            GetFavUserSetting(id, "DeviceCapabilities").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<AudioComponentType>).ToArray(),
            GetFavUserSetting(id, "Brand"),
            GetFavUserSetting(id, "Model"),
            GetFavUserSetting(id, "ProductImageData"),
            GetFavUserSetting(id, nameof(FavoriteDevice.MacAddress)),
            GetFavUserSetting(id, "Hostname"),
            Convert.ToDouble(GetFavUserSetting(id, nameof(FavoriteDevice.VolumeStepDb)), CultureInfo.InvariantCulture),
            ParseNullableDouble(GetFavUserSettingOrDefault(id, nameof(FavoriteDevice.MaxVolume)))
        )).ToArray();
    }
    
    public async Task AddFavoriteDevice(FavoriteDevice device)
    {
        var existing = GetFavoriteDevices();
        // The count is taken before anything is written: with a cap of 3 and three stored
        // favorites, the call throws and nothing is saved or notified.
        if (existing.Length >= MaxFavoriteDevices)
            throw new InvalidOperationException($"Cannot add more than {MaxFavoriteDevices} favorite device(s). Please remove an existing device first.");

        SaveFavoriteDevice(device);
        _usageTelemetry.Track("favorite-devices", "added", DeviceCategory(device));
        await _notificationService.Notify(new FavoriteDeviceAddedNotification(device.Id));
    }

    public void UpdateFavoriteDevice(FavoriteDevice device)
    {
        // The old image is read before saving so the comparison below sees the previous value. The
        // image notification is started but not awaited, which keeps this method synchronous.
        var previousImageData = GetFavUserSetting(device.Id, "ProductImageData");
        SaveFavoriteDevice(device);
        _usageTelemetry.Track("favorite-devices", "updated", DeviceCategory(device));

        if (!string.Equals(previousImageData, device.ProductImageData, StringComparison.Ordinal))
        {
            _ = _notificationService.Notify(new FavoriteDeviceProductImageChangedNotification(device.Id));
        }
    }

    private void SaveFavoriteDevice(FavoriteDevice device)
    {
        var section = Path.Combine("FavoriteDevices", device.Id);
        _userSettings.SetValue(section, "Provider", device.Provider);
        _userSettings.SetValue(section, "DisplayName", device.DisplayName);
        _userSettings.SetValue(section, "DeviceCapabilities", string.Join(',', device.ComponentTypes.Select(c => c.ToString())));
        _userSettings.SetValue(section, "Brand", device.Brand);
        _userSettings.SetValue(section, "Model", device.ProductName);
        _userSettings.SetValue(section, "ProductImageData", device.ProductImageData);
        _userSettings.SetValue(section, nameof(FavoriteDevice.MacAddress), device.MacAddress);
        _userSettings.SetValue(section, "Hostname", device.HostName);
        // Values are written with one decimal in invariant culture to match the invariant parse on
        // read; for example, 1.04 is stored as "1.0", so any finer precision is lost. A null
        // MaxVolume is written as an empty string, which ParseNullableDouble turns back into null.
        _userSettings.SetValue(section, nameof(FavoriteDevice.VolumeStepDb), device.VolumeStepDb.ToString("F1", CultureInfo.InvariantCulture));
        _userSettings.SetValue(section, nameof(FavoriteDevice.MaxVolume), device.MaxVolume?.ToString("F1", CultureInfo.InvariantCulture) ?? string.Empty);

        // Raised only after all fields are written, for adds and updates alike.
        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
    }
    
    public async Task RemoveFavoriteDevice(string id)
    {
        await RemoveFavoriteDevice(id, trackUsage: true);
    }

    private async Task RemoveFavoriteDevice(string id, bool trackUsage)
    {
        // The device is looked up before deletion so its telemetry category can still be built; an
        // unknown id gives null here and a null category.
        var device = GetFavoriteDevices().FirstOrDefault(item => item.Id == id);
        // The change event and the removal notification that follow run even when the id was not
        // stored.
        _userSettings.DeleteKey(Path.Combine("FavoriteDevices"), id);
        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
        await _notificationService.Notify(new FavoriteDeviceRemovedNotification(id));
        if (trackUsage)
        {
            _usageTelemetry.Track("favorite-devices", "removed", device is null ? null : DeviceCategory(device));
        }
    }

    private string GetFavUserSetting(string id, string name)
    {
        var section = Path.Combine("FavoriteDevices", id);
        return _userSettings.GetValue(section, name);
    }

    private string GetFavUserSettingOrDefault(string id, string name)
    {
        var section = Path.Combine("FavoriteDevices", id);
        return _userSettings.GetValue(section, name);
    }

    private static double? ParseNullableDouble(string value)
    {
        // Empty and unparsable text both give null, so a bad maximum volume never throws, unlike
        // VolumeStepDb in GetFavoriteDevices.
        if (string.IsNullOrEmpty(value)) return null;
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    public async Task HandleNotification(LicenseUpdatedNotification notification)
    {
        var maxFavorites = MaxFavoriteDevices;
        var favorites = GetFavoriteDevices();
        // The first favorites in stored key order are kept. With a cap of 2 and five stored, the
        // last three are removed one by one. Each removal raises the change event and a removal
        // notification but tracks no usage, and the log reports 5 trimmed to 2.
        if (favorites.Length <= maxFavorites) return;

        foreach (var device in favorites.Skip(maxFavorites))
        {
            await RemoveFavoriteDevice(device.Id, trackUsage: false);
        }

        _logger.LogInformation("Trimmed favorite devices from {OldCount} to {MaxCount} due to license change",
            favorites.Length,
            maxFavorites);
    }

    private static string DeviceCategory(FavoriteDevice device) =>
        $"provider:{device.Provider};roles:{string.Join("+", device.ComponentTypes.OrderBy(type => type))}";
}
