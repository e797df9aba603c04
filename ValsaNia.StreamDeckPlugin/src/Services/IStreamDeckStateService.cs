using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Service for gathering and aggregating component state for Stream Deck plugins.
/// </summary>
internal interface IStreamDeckStateService
{
    /// <summary>
    /// Get complete state of all registered audio components.
    /// </summary>
    /// <returns>Array of component states for all components.</returns>
    Task<DeviceState[]> GetAllDeviceStatesAsync();

    /// <summary>
    /// Get list of available input sources for the specified component.
    /// </summary>
    /// <param name="component">Component to get input sources for.</param>
    /// <returns>Array of available input sources.</returns>
    Task<InputSourceState[]> GetInputSourcesAsync(IAudioComponent component);
}
