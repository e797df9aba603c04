/*
 * Matches a discovered audio component to a stored favorite by provider and hardware address, and
 * reports when the favorite's stored IP differs from the discovered one. StillApplies then
 * confirms, before the change is applied, that the favorite still holds the old address. Only IP
 * literals are compared; favorites whose host names do not parse as IP addresses are skipped.
 */
using System.Linq;
using System.Net;
using System.Text;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;

namespace ValsaNia.Features.ConnectionManagement.Services;

internal sealed record DetectedDeviceAddressChange(
    string FavoriteDeviceId,
    string OldIpAddress,
    string NewIpAddress);

internal static class DeviceAddressChangeDetector
{
    public static bool TryDetect(
        IEnumerable<FavoriteDevice> favorites,
        AudioComponentRegistration discoveredComponent,
        out DetectedDeviceAddressChange? change)
    {
        change = null;
        var discoveredMacAddress = NormalizeMacAddress(discoveredComponent.MacAddress);
        // Without a usable hardware address or an IP-literal host name, the component cannot be
        // matched.
        if (discoveredMacAddress is null ||
            !IPAddress.TryParse(discoveredComponent.HostName, out var discoveredAddress))
        {
            return false;
        }

        var providerId = discoveredComponent.Provider.ProviderId;
        foreach (var favorite in favorites)
        {
            // A favorite is skipped unless its provider matches (case-insensitively) and its
            // normalized address equals the discovered one, and also if its stored IP already
            // equals the discovered IP. The first favorite that passes every check is returned.
            if (!string.Equals(favorite.Provider, providerId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    NormalizeMacAddress(favorite.MacAddress),
                    discoveredMacAddress,
                    StringComparison.Ordinal) ||
                !IPAddress.TryParse(favorite.HostName, out var storedAddress) ||
                storedAddress.Equals(discoveredAddress))
            {
                continue;
            }

            // Both addresses are written in IPAddress's own text form, so the stored text may
            // differ in format from the favorite's original host name.
            change = new DetectedDeviceAddressChange(
                favorite.Id,
                storedAddress.ToString(),
                discoveredAddress.ToString());
            return true;
        }

        return false;
    }

    public static bool StillApplies(
        FavoriteDevice favorite,
        DetectedDeviceAddressChange change)
    {
        // The addresses are compared as parsed IPs rather than as text, so the same address
        // written two ways still matches.
        return
            favorite.Id == change.FavoriteDeviceId &&
            IPAddress.TryParse(favorite.HostName, out var currentAddress) &&
            IPAddress.TryParse(change.OldIpAddress, out var detectedOldAddress) &&
            currentAddress.Equals(detectedOldAddress);
    }

    private static string? NormalizeMacAddress(string? macAddress)
    {
        if (string.IsNullOrWhiteSpace(macAddress))
        {
            return null;
        }

        // Keeps only hex digits, in upper case. Example: "aa:bb:cc:dd:ee:ff" becomes
        // "AABBCCDDEEFF"; 11 digits, or 13 or more, give null.
        var hex = new StringBuilder(12);
        foreach (var characterCode in macAddress)
        {
            if (!Uri.IsHexDigit(characterCode))
            {
                continue;
            }

            hex.Append(char.ToUpperInvariant(characterCode));
            // Stops as soon as a thirteenth digit appears, since the result can no longer be
            // valid.
            if (hex.Length > 12)
            {
                return null;
            }
        }

        return hex.Length == 12 ? hex.ToString() : null;
    }
}
