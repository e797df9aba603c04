/*
 * Guards device control and selection for the desktop app, requiring an idle license provider
 * holding a current license before any control.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Desktop.Platform;

using System.Linq;

namespace ValsaNia.Desktop.Devices;

internal sealed class DesktopDeviceControlGuard(
    DesktopLicenseProvider license,
    IFavoriteDevicesService favorites,
    IDeviceControlEntitlementService entitlements,
    DesktopEcosystems ecosystems,
    IAudioComponentRegistry registry)
    : IAudioComponentControlGuard
{
    public bool EnforceMinimumVolumeStep => true;
    public bool RequiresKnownPlaybackState => true;

    /// <summary>
    /// Online music services pass directly. Other devices count only if they are among the first
    /// MaxControllableDevices favorites in the order the service returns them.
    /// </summary>
    public bool CanControl(string id) =>
        !license.Busy &&
        license.GetCurrentLicense() is not null &&
        (registry.FindRegistrationById(id)?.IsOnlineMusicService == true ||
         favorites.GetFavoriteDevices().Take(entitlements.MaxControllableDevices).Any(item => item.Id == id));

    /// <summary>
    /// Non-service registrations need a host name, a MAC address and a provider known to the
    /// ecosystems.
    /// </summary>
    public bool CanSelect(AudioComponentRegistration registration) => registration.IsOnlineMusicService ||
        (!string.IsNullOrWhiteSpace(registration.HostName) &&
         !string.IsNullOrWhiteSpace(registration.MacAddress) &&
         ecosystems.FindProvider(registration.Provider.ProviderId) is not null);
}
