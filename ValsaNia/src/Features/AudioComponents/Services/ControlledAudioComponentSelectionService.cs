/*
 * Validates the component id, then resolves the controller registered under the component type as
 * a DI key at call time and hands the attach to it.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class ControlledAudioComponentSelectionService : IControlledAudioComponentSelectionService
{
    private readonly IServiceProvider serviceProvider;

    public ControlledAudioComponentSelectionService(
        IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    public Task SelectAsync(
        AudioComponentType componentType,
        string componentId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(componentId);

        // Throws if no controller is registered under this type key.
        IAudioComponentController controller = serviceProvider.
            GetRequiredKeyedService<IAudioComponentController>(componentType);

        // The controller's task is returned unawaited, so its failures surface to the caller's
        // await.
        return controller.AttachToComponent(componentId);
    }
}
