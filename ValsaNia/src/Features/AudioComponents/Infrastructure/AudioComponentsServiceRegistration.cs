/*
 * Registers the audio-component feature with the DI container. It adds shared services, command
 * handlers and factories, one keyed controller per component type, and hotkey commands and
 * handlers found by scanning an assembly. Transient entries give a new instance on each
 * resolution, while singletons are shared. Entries made with plain Add methods are appended, so a
 * service type can end up with several registrations, as ICommand does here.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Features.AudioComponents.Commands;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValsaNia.Features.AudioComponents.Infrastructure;

/// <summary>
/// Registers the audio component services with the service collection.
/// </summary>
public class AudioComponentsServiceRegistration : IServiceRegistration
{
    /// <inheritdoc />
    public void AddServices(ServiceCollection services)
    {
        // TryAdd keeps any TimeProvider registered earlier and otherwise falls back to the system
        // clock.
        services.TryAddSingleton(TimeProvider.System);

        // Resolving this concrete class directly returns a new instance each time, separate from
        // the interface registration made further down.
        services.AddTransient<ControlledAudioComponentResolver>();

        services.AddSingleton<SoundControlAdjustmentService>();
        
        // The command handlers are transient, so each resolution creates a fresh handler for that
        // command type.
        services.AddTransient<ICommandHandler<SetSoundControlCommand>, SetSoundControlCommandHandler>();
        services.AddTransient<ICommandHandler<SetSoundControlChoiceCommand>, SetSoundControlChoiceCommandHandler>();
        services.AddTransient<ICommandHandler<AdjustSoundControlCommand>, AdjustSoundControlCommandHandler>();
        services.AddSingletonWithPluginForwarding<ISoundControlCommandFactory, SoundControlCommandFactory>();
        services.AddSingletonWithPluginForwarding<IControlledAudioComponentResolver, ControlledAudioComponentResolver>();
        services.AddTransient<IAudioComponentControllerRotator, AudioComponentControllerRotator>();
        services.AddSingletonWithPluginForwarding<IVolumeAdjustmentCoordinator, VolumeAdjustmentCoordinator>();
        services.AddSingletonWithPluginForwarding<ISafeVolumeAdjustmentService, SafeVolumeAdjustmentService>();
        services.AddSingletonWithPluginForwarding<IControlCardControlsBuilder, ControlCardControlsBuilder>();

        // One keyed, shared AudioComponentController per component type; IAudioComponentController resolves
        // to that shared instance for the same key.
        services.AddKeyedSingleton<AudioComponentController>(AudioComponentType.Amplifier);
        // The key given to each keyed singleton is its AudioComponentType, so Amplifier and
        // MusicPlayer each get their own single controller.
        services.AddKeyedSingleton<AudioComponentController>(AudioComponentType.MusicPlayer);
        
        // The factory's second argument is the requested key, so although the interface entry is
        // transient it returns the keyed singleton for the same type; every
        // IAudioComponentController resolved for MusicPlayer is the same object.
        services.AddKeyedTransient<IAudioComponentController>(AudioComponentType.MusicPlayer, (p, o) => p.GetRequiredKeyedService<AudioComponentController>(o));
        services.AddKeyedTransient<IAudioComponentController>(AudioComponentType.Amplifier, (p, o) => p.GetRequiredKeyedService<AudioComponentController>(o));
        
        services.AddSingletonWithPluginForwarding<IControlledAudioComponentSelectionService, ControlledAudioComponentSelectionService>();
        services.AddSingletonWithPluginForwarding<IAudioComponentControlCardService, AudioComponentControlCardService>();
        services.AddSingletonWithPluginForwarding<IAudioComponentCapabilitiesResolver, AudioComponentCapabilitiesResolver>();
        services.AddSingletonWithPluginForwarding<IAudioComponentUtilitiesResolver, AudioComponentUtilitiesResolver>();

        // Input-source selection: command handler, command factory and visibility service.
        services.AddTransient<ICommandHandler<SelectInputSourceCommand>, SelectInputSourceCommandHandler>();
        // Only the input-selection command handler is transient; its factory and the visibility
        // service are shared singletons.
        services.AddSingletonWithPluginForwarding<IInputSourceSelectionCommandFactory, InputSourceSelectionCommandFactory>();
        services.AddSingletonWithPluginForwarding<IInputSourceVisibilityService, InputSourceVisibilityService>();

        // The hotkey commands (ValsaNia.Features's, as the desktop registers them, and this program's SelectPrevious*) reach the
        // command registry through CommandsFeature; each runs through the ICommandHandler<T> of its type.
        foreach (var type in typeof(MuteAmpCommand).Assembly.GetTypes().Where(type => !type.IsAbstract))
        {
            // Every non-abstract type in the assembly holding MuteAmpCommand that implements
            // IHotkeyCommand is added as an ICommand, so resolving all ICommand services yields
            // one instance of each.
            if (type.IsAssignableTo(typeof(IHotkeyCommand)))
                services.AddTransient(typeof(ICommand), type);
            // Every closed ICommandHandler<T> that a type implements, where T is a hotkey command,
            // is registered for that exact interface; a type handling two such commands gets two
            // registrations.
            foreach (var handler in type.GetInterfaces().Where(item => item.IsGenericType && item.GetGenericTypeDefinition() == typeof(ICommandHandler<>)
                && item.GenericTypeArguments[0].IsAssignableTo(typeof(IHotkeyCommand))))
                services.AddTransient(handler, type);
        }
        // These SelectPrevious commands and their handlers are registered by hand, each command
        // paired with the handler for its own type, and appended to the ICommand entries from the
        // scan.
        services.AddTransient<ICommand, SelectPreviousAmplifierCommand>();
        services.AddTransient<ICommandHandler<SelectPreviousAmplifierCommand>, SelectPreviousAmplifierCommandHandler>();
        services.AddTransient<ICommand, SelectPreviousInputSourceCommand>();
        services.AddTransient<ICommandHandler<SelectPreviousInputSourceCommand>, SelectPreviousInputSourceCommandHandler>();
        services.AddTransient<ICommand, SelectPreviousMusicPlayerCommand>();
        services.AddTransient<ICommandHandler<SelectPreviousMusicPlayerCommand>, SelectPreviousMusicPlayerCommandHandler>();
    }
}
