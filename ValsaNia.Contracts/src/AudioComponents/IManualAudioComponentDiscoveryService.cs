/*
 * Discovery service adding a cancellable lookup by address, which may return null.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IManualAudioComponentDiscoveryService : IAudioComponentDiscoveryService
{
    Task<AudioComponentRegistration?> FindByAddressAsync(string address, CancellationToken cancellationToken);
}
