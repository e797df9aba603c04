/*
 * Moves the controller for one component type to the next or previous registered component of that
 * type, wrapping around at either end. The controller is picked by type, its attached component is
 * found among the registrations, and the controller is then attached to the neighbouring
 * registration.
 */
using ValsaNia.Contracts.Features.AudioComponents;

using Microsoft.Extensions.DependencyInjection;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentControllerRotator : IAudioComponentControllerRotator
{
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    /// <summary>
    /// Holds only the amplifier and music player controllers, so other types make the lookup throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<AudioComponentType, IAudioComponentController> _controllers = [];

    public AudioComponentControllerRotator(
        [FromKeyedServices(AudioComponentType.Amplifier)] IAudioComponentController amplifierController,
        [FromKeyedServices(AudioComponentType.MusicPlayer)] IAudioComponentController musicplayerController,
        IAudioComponentRegistry audioComponentRegistry)
    {
        _audioComponentRegistry = audioComponentRegistry;
        _controllers.Add(AudioComponentType.Amplifier, amplifierController);
        _controllers.Add(AudioComponentType.MusicPlayer, musicplayerController);
    }

    public Task RotateControllersAsync(AudioComponentType componentType, SelectionDirection direction)
    {
        var controller = _controllers[componentType];

        var registrations = _audioComponentRegistry.GetAllRegistrations(componentType).ToList();
        var attachedComponent = registrations.FirstOrDefault(a => a.Id == controller.ActiveComponent?.Id);
        // Nothing attached, or the attached component is no longer registered: rotation starts
        // from the first registration.
        if(attachedComponent == null)
        {
            attachedComponent = registrations.FirstOrDefault();
        }

        if(attachedComponent == null)
        {
            return Task.CompletedTask;
        }

        var currentIndex = registrations.IndexOf(attachedComponent);
        // With three registrations, Up from index 2 wraps to 0 and Down from 0 wraps to 2; with
        // one registration both reattach it.
        switch(direction)
        {
            case SelectionDirection.Up:
                currentIndex++;
                if(currentIndex >= registrations.Count)
                {
                    currentIndex = 0;
                }
                break;
            case SelectionDirection.Down:
                currentIndex--;
                if(currentIndex < 0)
                {
                    currentIndex = registrations.Count - 1;
                }
                break;
        }

        var registration = registrations[currentIndex];

        return controller.AttachToComponent(registration.Id);
    }
}
