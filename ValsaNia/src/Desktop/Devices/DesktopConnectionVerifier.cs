using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Desktop.Devices;

/// <summary>
/// Before a controller connects, asks the device's own ecosystem to identify what answers at the
/// saved address, and refuses when its MAC address is another device's. Online music services
/// have no address and are not checked.
/// </summary>
internal sealed class DesktopConnectionVerifier(DesktopEcosystems ecosystems) : IAudioComponentConnectionVerifier
{
    public async Task VerifyAsync(AudioComponentRegistration registration, CancellationToken cancellationToken)
    {
        if (registration.IsOnlineMusicService) return;
        var found = await ecosystems.IdentifyAsync(registration.Provider.ProviderId, registration.HostName, cancellationToken);
        if (Normalize(found.MacAddress) is { Length: > 0 } answering && Normalize(registration.MacAddress) is { Length: > 0 } saved
            && answering != saved)
            throw new InvalidOperationException($"Another device answers at {registration.HostName}. Check the address of {registration.DisplayName} in Settings.");
    }

    private static string Normalize(string? mac) => new((mac ?? "").Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
}
