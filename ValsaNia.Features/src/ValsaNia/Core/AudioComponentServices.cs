/*
 * Registers the audio component control services: an options object, command executors, command
 * handlers, sound-control and input-selection services, and one controller per audio component
 * type. Some concrete singletons are added first and an interface is then mapped onto them, so
 * callers of either get the same object. Command handlers are transient, so each resolution
 * creates a new handler.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.AudioComponents.Commands;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Plugins.Services;

namespace ValsaNia.Core;

public static class AudioComponentServices
{
	/// <summary>
	/// restoreOnRegistryChange defaults to true and is stored only in the AudioControllerOptions
	/// singleton registered below.
	/// </summary>
	public static void AddAudioComponentControls(
		this IServiceCollection services,
		bool restoreOnRegistryChange = true
	)
	{
		// The options are registered as a ready-made instance, so every consumer receives that one
		// object and the container never constructs it.
		services.AddSingleton(
			new AudioControllerOptions(restoreOnRegistryChange)
		);

		services.AddSingleton<AudioComponentControlAccess>();
		services.AddSingleton<AudioComponentCommandExecutor>();
		// The interface resolves through the concrete singleton registered just above, so code
		// asking for either receives one shared executor.
		services.AddSingletonWithPluginForwarding<
			IAudioComponentActionExecutor>(
				sp => sp.GetRequiredService<AudioComponentCommandExecutor>());
		services.AddSingleton<AudioComponentPlaybackSwitchService>();

		// One handler class serves two command types; as transient registrations, each lookup
		// creates a separate instance, and instances are not shared between them.
		services.AddTransient<
			ICommandHandler<AudioComponentCommand>,
			AudioComponentCommandHandler>();
		services.AddTransient<
			ICommandHandler<ToggleDevicePowerCommand>,
			AudioComponentCommandHandler>();

		// TryAdd keeps any TimeProvider registered earlier, such as a test fake, and adds the
		// system clock only when none exists.
		services.TryAddSingleton(TimeProvider.System);
		services.AddTransient<ControlledAudioComponentResolver>();
		services.AddSingleton<SoundControlAdjustmentService>();

		services.AddTransient<
			ICommandHandler<SetSoundControlCommand>,
			SetSoundControlCommandHandler>();
		services.AddTransient<
			ICommandHandler<SetSoundControlChoiceCommand>,
			SetSoundControlChoiceCommandHandler>();
		services.AddTransient<
			ICommandHandler<AdjustSoundControlCommand>,
			AdjustSoundControlCommandHandler>();
		services.AddSingletonWithPluginForwarding<
			ISoundControlCommandFactory,
			SoundControlCommandFactory>();

		services.AddSingletonWithPluginForwarding<
			IControlledAudioComponentResolver,
			ControlledAudioComponentResolver>();
		services.AddTransient<
			IAudioComponentControllerRotator,
			AudioComponentControllerRotator>();
		services.AddSingletonWithPluginForwarding<
			IVolumeAdjustmentCoordinator,
			VolumeAdjustmentCoordinator>();
		services.AddSingletonWithPluginForwarding<
			ISafeVolumeAdjustmentService,
			SafeVolumeAdjustmentService>();

		// The same controller class is registered under two keys, giving one independent singleton
		// for MusicPlayer and one for Amplifier, each fetched by its key.
		services.AddKeyedSingleton<
			IAudioComponentController,
			AudioComponentController>(
				AudioComponentType.MusicPlayer);
		services.AddKeyedSingleton<
			IAudioComponentController,
			AudioComponentController>(
				AudioComponentType.Amplifier);

		services.AddSingletonWithPluginForwarding<
			IControlledAudioComponentSelectionService,
			ControlledAudioComponentSelectionService>();

		services.AddTransient<
			ICommandHandler<SelectInputSourceCommand>,
			SelectInputSourceCommandHandler>();
		services.AddSingletonWithPluginForwarding<
			IInputSourceSelectionCommandFactory,
			InputSourceSelectionCommandFactory>();
		services.AddSingletonWithPluginForwarding<
			IInputSourceVisibilityService,
			InputSourceVisibilityService>();
	}
}

internal sealed record AudioControllerOptions(
	bool RestoreOnRegistryChange
);
