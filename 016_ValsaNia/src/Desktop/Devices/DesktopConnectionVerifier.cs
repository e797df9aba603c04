using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Desktop.Devices;

/// <summary>
/// Before a controller connects, asks the device's own ecosystem to identify what answers at the
/// saved address, and refuses when it is another device. Online music services have no address
/// and are not checked.
/// </summary>
internal sealed class DesktopConnectionVerifier(DesktopEcosystems ecosystems) : IAudioComponentConnectionVerifier
{
    public async Task VerifyAsync(AudioComponentRegistration registration, CancellationToken cancellationToken)
    {
        if (registration.IsOnlineMusicService) return;
        var found = await ecosystems.IdentifyAsync(registration.Provider.ProviderId, registration.HostName, cancellationToken);
        if (found.Id != registration.Id)
            throw new InvalidOperationException($"Another device answers at {registration.HostName}. Check the address of {registration.DisplayName} in Settings.");
    }
}
