/*
 * Audio component reachable over the network, with a settable, nullable Hostname.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface INetworkedAudioComponent : IAudioComponent
{
    string? Hostname { get; set; }
}
