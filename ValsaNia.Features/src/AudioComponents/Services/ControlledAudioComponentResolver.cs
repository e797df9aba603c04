/*
 * Finds audio components and their controllers through IAudioComponentManager and
 * IAudioComponentController services keyed by AudioComponentType. Lookup by id searches the
 * manager's active components. Lookup by type returns a controller's active component only when
 * that component is also the selected one. Controller lookup by component id tries the music
 * player controller first and then the amplifier controller.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.AudioComponents.Services;

internal class ControlledAudioComponentResolver : IControlledAudioComponentResolver
{
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IServiceProvider _serviceProvider;

    public ControlledAudioComponentResolver(IAudioComponentManager audioComponentManager, IServiceProvider serviceProvider)
    {
        this._audioComponentManager = audioComponentManager;
        _serviceProvider = serviceProvider;
    }

    public IAudioComponent? FindControlledAudioComponent(string id)  => _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == id);

    public IAudioComponent? FindControlledAudioComponent(AudioComponentType componentType)
    {
        // GetRequiredKeyedService throws when no controller is registered for the type.
        var controlService = _serviceProvider.GetRequiredKeyedService<IAudioComponentController>(componentType);
        var activeComponent = controlService.ActiveComponent;
        // A component that is active but does not match SelectedComponentId yields null.
        return activeComponent != null && controlService.SelectedComponentId == activeComponent.Id
            ? activeComponent
            : null;
    }

    public IAudioComponentController? FindAudioComponentControlService(string componentId)
    {
        var playbackController = _serviceProvider.GetRequiredKeyedService<IAudioComponentController>(AudioComponentType.MusicPlayer);
        if (playbackController.ActiveComponent?.Id == componentId)
            return playbackController;
        
        var outputController = _serviceProvider.GetRequiredKeyedService<IAudioComponentController>(AudioComponentType.Amplifier);
        if (outputController.ActiveComponent?.Id == componentId)
            return outputController;

        // Components attached to controllers of any other type are not found.
        return null;
    }
}
