/*
 * Registers the scenes feature with the dependency container. Settings view models and action
 * settings view models are transient, and the scenes service is a singleton. ScenesFeature is not
 * constructed here; it is resolved from the registered IFeature collection, so it must appear
 * there exactly once or Single throws. IProvideSceneActions resolves to that same feature
 * instance.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Infrastructure;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Controls.Scenes;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.Scenes.Commands;
using ValsaNia.Features.Scenes.Controls.Settings;
using ValsaNia.Features.Scenes.Controls.Settings.SceneActions;
using ValsaNia.Features.Scenes.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Scenes.Infrastructure;

internal class ScenesServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddTransient<ScenesSettingsCardViewModel>();
        services.AddTransient<SceneSettingsViewModel>();

        // A single instance for the container, so every consumer subscribes to the same
        // ScenesChanged event.
        services.AddSingleton<IScenesService, ScenesService>();

        services.AddTransientTypesAssignableTo<ISceneAction, ISceneAction>(typeof(ScenesFeature).Assembly);
        
        services.AddTransient<ScenesFeature>(provider => provider
            .GetRequiredService<IEnumerable<IFeature>>()
            .OfType<ScenesFeature>()
            .Single());
        
        services.AddTransient<IProvideSceneActions>(provider => 
            provider.GetRequiredService<ScenesFeature>());

        services.AddTransient<SelectAudioComponentSceneActionSettingsViewModel>();
        services.AddTransient<SetAmplifierVolumeSceneActionSettingsViewModel>();
        services.AddTransient<SelectPresetSceneActionSettingsViewModel>();
		services.AddTransient<AudioComponentBoundSceneActionSettingsViewModel>();
        services.AddTransient<SelectInputSourceSceneActionSettingsViewModel>();
        services.AddTransient<SelectPlaybackDeviceSceneActionSettingsViewModel>();

        services.AddTransient<ICommandHandler<ActivateSceneCommand>, ActivateSceneCommandHandler>();
    }
}
