/*
 * Declares a controller's connection states and the contract for activating, cancelling, and
 * attaching to a component by id.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

public enum AudioComponentControlState
{
    /// <summary>
    /// Pinned to 0, so it is the enum's default value.
    /// </summary>
    NotConfigured = 0,
    Connecting,
    Connected,
    Disconnected
}

public interface IAudioComponentController
{
    IAudioComponent? ActiveComponent { get; }
    AudioComponentControlState State { get; }
    AudioComponentType ComponentType { get; }

    Task Activate();

    Task CancelActivationAsync();

    Task AttachToComponent(string componentId);
}
