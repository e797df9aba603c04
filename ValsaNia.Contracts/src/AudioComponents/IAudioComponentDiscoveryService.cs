/*
 * Starts a cancellable discovery run, reporting each found registration and the completion through
 * callbacks that also receive the service itself.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IAudioComponentDiscoveryService
{
    Task StartNewDiscoveryAsync(Action<IAudioComponentDiscoveryService, AudioComponentRegistration> onComponentFound, Action<IAudioComponentDiscoveryService> onCompleted, CancellationToken ct);
}
