/*
 * Selects a component by resolving the IAudioComponentController keyed by its type and asking it
 * to attach to the id; null, empty or whitespace ids throw before any lookup.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class ControlledAudioComponentSelectionService(IServiceProvider serviceProvider)
    : IControlledAudioComponentSelectionService
{
    public Task SelectAsync(AudioComponentType componentType, string componentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(componentId);

        var controlService = serviceProvider.GetRequiredKeyedService<IAudioComponentController>(componentType);
        return controlService.AttachToComponent(componentId);
    }
}
