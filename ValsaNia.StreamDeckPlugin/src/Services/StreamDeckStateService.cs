/*
 * Builds the Stream Deck view of the active audio components. For each component it gathers the
 * capabilities through the resolver, derives its component types and active flag, and reads volume
 * and the selected input only while the component is connected. It also lists one component's
 * input sources, with the selected one marked.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin.Services;

/// <summary>
/// Reads the active components' state through their capabilities; a component that is not
/// connected is listed without volume or input.
/// </summary>
internal sealed class StreamDeckStateService(
    IAudioComponentManager componentManager,
    IAudioComponentRegistry registry,
    IAudioComponentCapabilitiesResolver capabilities,
    IControlledAudioComponentResolver controlledComponents) : IStreamDeckStateService
{
    /// <summary>
    /// Components are read one after another in the manager's order; a null component list gives an
    /// empty array.
    /// </summary>
    public async Task<DeviceState[]> GetAllDeviceStatesAsync()
    {
        var states = new List<DeviceState>();
        foreach (var component in componentManager.ActiveComponents ?? [])
        {
            states.Add(await GetDeviceStateAsync(component));
        }
        return [.. states];
    }

    private async Task<DeviceState> GetDeviceStateAsync(IAudioComponent component)
    {
        var componentCapabilities = capabilities.GetCapabilitiesFor(component) ?? [];
        // Several capabilities with the same component type yield that type only once.
        var types = componentCapabilities.Select(c => c.ComponentType).Distinct().ToArray();
        var connected = component.Status == AudioComponentStatus.Connected;
        var volumeControl = connected ? componentCapabilities.FindCapability<IVolumeControlCapability>() : null;
        var volume = volumeControl is null ? null : await volumeControl.GetVolume();
        var inputSelection = connected ? componentCapabilities.FindCapability<IInputSelectionCapability>() : null;
        // The name is the registry's display name, or else brand and model joined by a space. The
        // component counts as active when the controlled component for at least one of its types
        // has its id.
        return new DeviceState(
            component.Id,
            registry.FindRegistrationById(component.Id)?.DisplayName ?? $"{component.Brand} {component.Model}",
            component.Brand,
            component.Model,
            component.Status.ToString(),
            [.. types.Select(t => t.ToString())],
            types.Any(t => controlledComponents.FindControlledAudioComponent(t)?.Id == component.Id),
            volume?.Decibel,
            volume?.IsMuted,
            volumeControl?.MinDecibel,
            volumeControl?.MaxDecibel,
            inputSelection is null ? null : await inputSelection.GetActiveInputSourceId());
    }

    /// <summary>
    /// The active id is read before the list, and each source is flagged by comparing its Id with
    /// it; a component without input selection gives an empty array.
    /// </summary>
    public async Task<InputSourceState[]> GetInputSourcesAsync(IAudioComponent component)
    {
        var inputSelection = capabilities.GetCapabilitiesFor(component).FindCapability<IInputSelectionCapability>();
        if (inputSelection is null)
        {
            return [];
        }
        var activeId = await inputSelection.GetActiveInputSourceId();
        return [.. (await inputSelection.GetInputSources()).Select(s => new InputSourceState(s.Id, s.Name, s.Id == activeId))];
    }
}
