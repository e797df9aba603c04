/*
 * Stores favourite devices in user settings, one key group per device id under FavoriteDevices,
 * and rebuilds the device objects on each read. Adds, updates, replacements and removals go
 * through Persist. Persist serializes them on one lock and wraps them in an atomic update when the
 * settings store supports one. After each change the service raises FavoriteDevicesChanged,
 * records usage telemetry and publishes notifications. When the license changes, it removes
 * favourites beyond the new entitlement cap.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.Entitlement.Entitlements;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace ValsaNia.Features.FavoriteDevices.Services;

using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Features.LicenseManagement.Notifications;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

internal class FavoriteDevicesService : IFavoriteDevicesService, INotificationListner<LicenseUpdatedNotification>
{
    private readonly IUserSettings userSettings;
    private readonly INotificationService notificationService;
    private readonly IEntitlementService entitlementService;
    private readonly ILogger<FavoriteDevicesService> logger;
    private readonly IUsageTelemetry usageTelemetry;
    /// <summary>
    /// Shared by Persist and ReplaceFavoriteDevice. C# locks are reentrant, so Persist can run
    /// inside the replace lock on the same thread.
    /// </summary>
    private readonly object _changes = new();

    public FavoriteDevicesService(IUserSettings userSettings,
                                  INotificationService notificationService,
                                  IEntitlementService entitlementService,
                                  ILogger<FavoriteDevicesService> logger,
                                  IUsageTelemetry usageTelemetry)
    {
        this.userSettings = userSettings;
        this.notificationService = notificationService;
        this.entitlementService = entitlementService;
        this.logger = logger;
        this.usageTelemetry = usageTelemetry;

        notificationService.RegisterListener(this, false);
    }

    /// <summary>
    /// With InternalEntitlementService this throws when the entitlement is missing, because
    /// GetEntitlement uses Single. There is no fallback to zero here.
    /// </summary>
    private int MaxFavoriteDevices => entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value;

    public event EventHandler? FavoriteDevicesChanged;

    public FavoriteDevice[] GetFavoriteDevices()
    {
        var settingsIds = userSettings.GetKeys("FavoriteDevices");
        // Capability names are parsed back with Enum.Parse, which throws on an unknown name.
        // VolumeStepDb is parsed in the invariant culture, so "1.5" reads as 1.5 on any system.
        return [.. settingsIds.Select(id => new FavoriteDevice
        (
            id: id,
            provider: GetFavUserSetting(id, "Provider"),
            displayName: GetFavUserSetting(id, "DisplayName"),
            componentTypes: [.. GetFavUserSetting(id, "DeviceCapabilities").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<AudioComponentType>)],
            brand: GetFavUserSetting(id, "Brand"),
            productName: GetFavUserSetting(id, "Model"),
            productImageData: GetFavUserSetting(id, "ProductImageData"),
            macAddress: GetFavUserSetting(id, "MacAddress"),
            hostName: GetFavUserSetting(id, "Hostname"),
            volumeStepDb: Convert.ToDouble(GetFavUserSetting(id, "VolumeStepDb"), CultureInfo.InvariantCulture),
            maxVolume: ParseNullableDouble(GetFavUserSettingOrDefault(id, "MaxVolume"))
        ))];
    }

    public async Task AddFavoriteDevice(FavoriteDevice device)
    {
        Persist(() =>
        {
            // The count check runs inside Persist, under the lock, so two concurrent adds cannot
            // both pass it.
            if (GetFavoriteDevices().Length >= MaxFavoriteDevices)
                throw new InvalidOperationException($"Cannot add more than {MaxFavoriteDevices} favorite device(s). Please remove an existing device first.");

            WriteDevice(device);
        });

        // The event, telemetry and notification follow only a successful write. The full-list
        // exception propagates before any of them.
        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
        usageTelemetry.Track("favorite-devices", "added", DeviceCategory(device));
        await notificationService.Notify(new FavoriteDeviceAddedNotification(device.Id));
    }

    public void UpdateFavoriteDevice(FavoriteDevice device)
    {
        // The old image data is read before the write, so only a real image change sends the
        // notification, and that notification is not awaited.
        var previousProductImageData = GetFavUserSetting(device.Id, "ProductImageData");
        Persist(() => WriteDevice(device));
        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
        usageTelemetry.Track("favorite-devices", "updated", DeviceCategory(device));
        if (!string.Equals(previousProductImageData, device.ProductImageData, StringComparison.Ordinal))
            _ = notificationService.Notify(new FavoriteDeviceProductImageChangedNotification(device.Id));
    }

    public async Task ReplaceFavoriteDevice(string previousId, FavoriteDevice replacement)
    {
        FavoriteDevice? previous;
        // The lookup, checks and swap share one lock, so the checks still hold when the write
        // happens.
        lock (_changes)
        {
            previous = this.GetFavoriteDeviceById(previousId);
            // Replacement is refused when the cap is below 1 or when HasFavoriteDeviceWithId
            // reports the replacement id, which includes reusing the same id.
            if (MaxFavoriteDevices < 1 || this.HasFavoriteDeviceWithId(replacement.Id))
            {
                throw new InvalidOperationException("Choose another device to replace this favourite.");
            }

            // Without atomic settings, a failed swap is undone by rewriting the previous device
            // and deleting the replacement key, and the exception is rethrown. With atomic
            // settings the filter does not match, and the exception passes straight through.
            try
            {
                Persist(() =>
                {
                    // The replacement is written before the old key is deleted, so the swap never
                    // leaves both devices missing.
                    WriteDevice(replacement);
                    userSettings.DeleteKey("FavoriteDevices", previousId);
                });
            }
            catch when (userSettings is not IAtomicUserSettings)
            {
                WriteDevice(previous!);
                userSettings.DeleteKey("FavoriteDevices", replacement.Id);
                throw;
            }
        }

        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
        usageTelemetry.Track("favorite-devices", "removed", DeviceCategory(previous!));
        usageTelemetry.Track("favorite-devices", "added", DeviceCategory(replacement));
        // The removal is announced before the addition.
        await notificationService.Notify(new FavoriteDeviceRemovedNotification(previousId));
        await notificationService.Notify(new FavoriteDeviceAddedNotification(replacement.Id));
    }

    private void Persist(Action change)
    {
        lock (_changes)
        {
            // With IAtomicUserSettings the whole change runs inside UpdateAtomically. Otherwise
            // each SetValue or DeleteKey takes effect on its own.
            if (userSettings is IAtomicUserSettings atomicSettings) atomicSettings.UpdateAtomically(change);
            else change();
        }
    }

    private void WriteDevice(FavoriteDevice device)
    {
        var path = Path.Combine("FavoriteDevices", device.Id);
        userSettings.SetValue(path, "Provider", device.Provider);
        userSettings.SetValue(path, "DisplayName", device.DisplayName);
        userSettings.SetValue(path, "DeviceCapabilities", string.Join(',', device.ComponentTypes.Select(c => c.ToString())));
        userSettings.SetValue(path, "Brand", device.Brand);
        userSettings.SetValue(path, "Model", device.ProductName);
        userSettings.SetValue(path, "ProductImageData", device.ProductImageData);
        userSettings.SetValue(path, "MacAddress", device.MacAddress);
        userSettings.SetValue(path, "Hostname", device.HostName);
        // Numbers are stored with one decimal in the invariant culture, so 1.26 becomes "1.3". A
        // null MaxVolume is stored as empty text, which reads back as null.
        userSettings.SetValue(path, "VolumeStepDb", device.VolumeStepDb.ToString("F1", CultureInfo.InvariantCulture));
        userSettings.SetValue(path, "MaxVolume", device.MaxVolume?.ToString("F1", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    public Task RemoveFavoriteDevice(string id) => RemoveFavoriteDevice(id, true);

    private async Task RemoveFavoriteDevice(string id, bool trackUsage)
    {
        // The device is looked up before deletion so telemetry can still describe it. An unknown
        // id still deletes, raises the event and notifies, and its telemetry category is null.
        var device = GetFavoriteDevices().FirstOrDefault(item => item.Id == id);
        // Path.Combine with a single argument returns it unchanged, so the key is deleted from the
        // FavoriteDevices group.
        var path = Path.Combine("FavoriteDevices");
        Persist(() => userSettings.DeleteKey(path, id));
        FavoriteDevicesChanged?.Invoke(this, EventArgs.Empty);
        await notificationService.Notify(new FavoriteDeviceRemovedNotification(id));
        if (trackUsage) usageTelemetry.Track("favorite-devices", "removed", device is null ? null : DeviceCategory(device));
    }

    private string GetFavUserSetting(string id, string name)
    {
        var path = Path.Combine("FavoriteDevices", id);
        return userSettings.GetValue(path, name);
    }

    private string GetFavUserSettingOrDefault(string id, string name)
    {
        var path = Path.Combine("FavoriteDevices", id);
        return userSettings.GetValue(path, name);
    }

    private static double? ParseNullableDouble(string value)
    {
        // Empty or unparseable text gives null: "" or "abc" give null, and "12.5" gives 12.5.
        return string.IsNullOrEmpty(value) ? null :
               double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result :
               null;
    }

    public async Task HandleNotification(LicenseUpdatedNotification notification)
    {
        var maxFavorites = MaxFavoriteDevices;
        var favorites = GetFavoriteDevices();

        // The first maxFavorites devices in stored-key order are kept. With a cap of 2 and 5
        // stored, the last 3 are removed. Each removal raises the event and a notification but
        // records no telemetry.
        if (favorites.Length > maxFavorites)
        {
            // Remove excess favorites beyond the new max
            foreach (var favorite in favorites.Skip(maxFavorites))
            {
                await RemoveFavoriteDevice(favorite.Id, trackUsage: false);
            }

            logger.LogInformation(
                "Trimmed favorite devices from {OldCount} to {MaxCount} due to license change",
                favorites.Length,
                maxFavorites);
        }
    }

    /// <summary>
    /// Roles are sorted by enum value, so the text is the same whatever the stored order, for
    /// example "provider:x;roles:A+B". No id, name or address is included.
    /// </summary>
    private static string DeviceCategory(FavoriteDevice device) =>
        $"provider:{device.Provider};roles:{string.Join("+", device.ComponentTypes.OrderBy(type => type))}";
}
