/*
 * Decides whether a component may be controlled under the favourite-devices entitlement. A
 * component is allowed when the cap is int.MaxValue or its registration is an online music
 * service. It is also allowed when its id matches a favourite, ignoring case, or when its
 * registration matches a favourite by normalized MAC or, failing that, by trimmed host name. The
 * same cap limits how many favourites may be stored.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Features.Entitlement.Entitlements;

namespace ValsaNia.Features.Entitlement.Services;

internal sealed class DeviceControlEntitlementService : IDeviceControlEntitlementService
{
    private IEntitlementService entitlementService;
    private IFavoriteDevicesService favoriteDevicesService;
    private IAudioComponentRegistry audioComponentRegistry;

    public DeviceControlEntitlementService(
        IEntitlementService entitlementService,
        IFavoriteDevicesService favoriteDevicesService,
        IAudioComponentRegistry audioComponentRegistry)
    {
        this.entitlementService = entitlementService;
        this.favoriteDevicesService = favoriteDevicesService;
        this.audioComponentRegistry = audioComponentRegistry;
    }

    public int MaxControllableDevices
    {
        get
        {
            // Without the entitlement the cap is 0, so CanStoreAdditionalDevice is false.
            // CanControl still allows online services and existing favourites.
            if (!entitlementService.HasEntitlement<MaxNofFavoriteDevicesEntitlement>())
            {
                return 0;
            }

            return entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value;
        }
    }

    public bool CanControl(string componentId)
    {
        // int.MaxValue works as an unlimited cap and skips every lookup.
        if (MaxControllableDevices == int.MaxValue)
        {
            return true;
        }

        var registration = audioComponentRegistry.FindRegistrationById(componentId);
        if (registration?.IsOnlineMusicService == true)
        {
            return true;
        }

        var favoriteDevices = favoriteDevicesService.GetFavoriteDevices();
        if (favoriteDevices.Any(favorite => string.Equals(favorite.Id, componentId, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Covers a favourite stored under a different id than the registered component.
        return registration is not null && favoriteDevices.Any(favorite => RepresentsSameDevice(registration, favorite));
    }

    public bool CanStoreAdditionalDevice => favoriteDevicesService.GetFavoriteDevices().Length < MaxControllableDevices;

    private static bool RepresentsSameDevice(AudioComponentRegistration registration, FavoriteDevice favorite)
    {
        var registrationMac = NormalizeMac(registration.MacAddress);
        var favoriteMac = NormalizeMac(favorite.MacAddress);
        // When both MACs exist, they alone decide the result, so two differing MACs never fall
        // through to the host-name check.
        if (registrationMac is not null && favoriteMac is not null)
            return registrationMac == favoriteMac;

        return !string.IsNullOrWhiteSpace(registration.HostName) && !string.IsNullOrWhiteSpace(favorite.HostName) &&
            string.Equals(registration.HostName.Trim(), favorite.HostName.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them: "aa:bb-cc" becomes "AABBCC". Blank input
    /// gives null.
    /// </summary>
    private static string? NormalizeMac(string? macAddress) => string.IsNullOrWhiteSpace(macAddress)
        ? null
        : new string(macAddress.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
