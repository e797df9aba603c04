/*
 * Reads and applies settings for a saved favourite device by briefly acquiring its live audio
 * component. ReadAsync and ApplyAsync both run inside WithDeviceAsync. It finds the device's
 * provider, checks that the hostname still resolves to the saved MAC address, acquires the
 * component, waits for it to connect, runs the operation and then releases the component.
 * ApplyAsync also checks licence and device-slot access both before reading the current settings
 * and again just before writing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceSettings;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.FavoriteDevices.Controls.Settings;

namespace ValsaNia.Desktop.Settings;

internal sealed class DeviceConfiguration(
    IFeatureManager features,
    IAudioComponentManager manager,
    IAudioComponentCapabilitiesResolver resolver,
    IFavoriteDevicesService favorites,
    IDeviceControlEntitlementService slots,
    IEntitlementService entitlements,
    DesktopLicenseProvider license,
    DesktopDeviceService browser)
{
    public bool CanCustomizeStep => FavoriteVolumeStep.CanCustomize(entitlements);

    public Task<DeviceConfigurationSnapshot> ReadAsync(FavoriteDevice device, CancellationToken token) =>
        WithDeviceAsync(device, async component =>
        {
            // Only enabled capabilities count, so a device without volume control gives a null
            // minimum, and one without settings gives empty groups.
            var capabilities = resolver.GetCapabilitiesFor(component).Where(item => item.CapabilityEnabled).ToArray();
            var volume = capabilities.OfType<IVolumeControlCapability>().FirstOrDefault();
            var minimum = volume is null ? (double?)null : await volume.GetMinimumVolumeStepDb();
            var settings = capabilities.OfType<IDeviceSettingsCapability>().FirstOrDefault();
            var groups = settings is null ? [] : await settings.GetSettings(token);
            return new DeviceConfigurationSnapshot(minimum, groups);
        }, token);

    public Task<DeviceSettingsApplyResult> ApplyAsync(
        FavoriteDevice device,
        string group,
        DeviceSettingEdits edits,
        CancellationToken token) =>
        WithDeviceAsync(device, async component =>
        {
            CheckControlAccess(device.Id);
            var capability = resolver.GetCapabilitiesFor(component)
                .OfType<IDeviceSettingsCapability>()
                .FirstOrDefault(item => item.CapabilityEnabled) ?? throw new InvalidOperationException("Device settings are unavailable.");
            var groups = await capability.GetSettings(token);
            // The edits are merged over the stored values of the named group; if no group has that
            // id, MergeWith receives null.
            var merged = edits.MergeWith(groups.FirstOrDefault(item => item.Id == group));
            token.ThrowIfCancellationRequested();
            // Access is checked again because the licence or favourites may have changed during
            // the awaited read.
            CheckControlAccess(device.Id);
            return await capability.ApplySettings(group, merged, token);
        }, token);

    private void CheckControlAccess(string id)
    {
        // A device is controllable only if it is among the first MaxControllableDevices
        // favourites; with a limit of 2, the third favourite fails even when CanControl passes.
        if (license.Busy || license.GetCurrentLicense() is null || !slots.CanControl(id) ||
            !favorites.GetFavoriteDevices().Take(slots.MaxControllableDevices).Any(saved => saved.Id == id))
            throw new InvalidOperationException("Activate a licence for this device before applying settings.");
    }

    private async Task<T> WithDeviceAsync<T>(
        FavoriteDevice device,
        Func<IAudioComponent, Task<T>> operation,
        CancellationToken token)
    {
        // Single throws when no active provider, or more than one, matches the saved provider id.
        var provider = features.GetAllActiveFeatures().OfType<IProvideAudioComponents>()
            .Single(p => p.ProviderId == device.Provider);
        var current = await browser.Ecosystems.IdentifyAsync(device.Provider, device.HostName, token);
        if (DeviceAddress.Identity(current.MacAddress) != DeviceAddress.Identity(device.MacAddress))
            throw new InvalidOperationException("A different device is using the saved address. Check the hostname and MAC address.");
        // Each call gets a unique consumer name, so parallel operations on one device hold
        // separate acquisitions.
        var consumer = $"Device settings {Guid.NewGuid():N}";
        var component = await manager.AcquireAsync(provider.CreateDeviceRegistration(device), consumer);
        try
        {
            // Status is polled every 100 ms, and a cancelled token ends the wait by making
            // Task.Delay throw.
            while (component.Status == AudioComponentStatus.Connecting)
                await Task.Delay(100, token);
            token.ThrowIfCancellationRequested();
            if (component.Status != AudioComponentStatus.Connected)
                throw new InvalidOperationException("The device is offline. Reconnect it and reload its settings.");
            return await operation(component);
        }
        finally
        {
            // Releasing in finally frees the component even when the wait, the status check or the
            // operation throws.
            manager.Release(device.Id, consumer);
        }
    }
}
