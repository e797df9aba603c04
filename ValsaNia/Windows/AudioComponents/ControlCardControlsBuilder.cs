/*
 * Builds the list of control entries for one component's control card. Entries from every active
 * feature implementing IProvideControlCardControls come first, followed by one entry per
 * capability the component has. Sound controls get a separate entry for each component type. Each
 * entry holds factories rather than instances, so a view model and its view are created only when
 * the card calls them, and the last argument is the weight the card orders by.
 */
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.Logging;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls;
using ValsaNia.Controls.AudioComponents.ControlCard.AmplifierControls;
using ValsaNia.Controls.AudioComponents.ControlCard.MusicPlayerControls;
using ValsaNia.Presentation.ControlCards;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Builds the WPF control entries of one component's card (AudioComponentControlCardService): the controls active
/// features offer, then one per capability the component has and ValsaNia.Controls holds a view model for (volume, input source, sound
/// controls per component type, now playing, playback, playback devices, up next), in the desktop builder's keys and order.
/// </summary>
internal sealed class ControlCardControlsBuilder(IServiceProvider services, ICommandService commands, INotificationService notifications,
    IGlobalExceptionHandler exceptionHandler, IDispatcherService dispatcher, IAudioComponentCapabilitiesResolver capabilities,
    IFeatureManager featureManager) : IControlCardControlsBuilder
{
    /// <summary>
    /// Returns an empty array when no feature offers controls and the component has none of the
    /// checked capabilities.
    /// </summary>
    public AudioComponentCardControlEntry[] CreateControls(IAudioComponent audioComponent)
    {
        var controls = featureManager.GetAllActiveFeatures().OfType<IProvideControlCardControls>()
            .SelectMany(feature => feature.CreateControlsForAudioComponent(audioComponent)).ToList();
        // Capabilities are resolved once per call and reused by every check below, while the
        // view-model factories receive the resolver itself rather than this result.
        var has = capabilities.GetCapabilitiesFor(audioComponent);

        // Volume and input entries are tagged Amplifier, and now playing, playback devices,
        // playback and up next are tagged MusicPlayer, so each entry is listed for that type's
        // card whatever kind the component is.
        if (has.HasCapability<IVolumeControlCapability>())
            controls.Add(new(audioComponent, ControlCardDefinitions.Volume.Key, AudioComponentType.Amplifier,
                () => new AmplifierVolumeControlViewModel(commands, exceptionHandler, notifications, dispatcher, capabilities),
                () => new AmplifierVolumeControl(), ControlCardDefinitions.Volume.DefaultOrder));
        // The settings and input-source services are resolved from the provider inside the
        // factory, so they are fetched each time a model is built.
        if (has.HasCapability<IInputSelectionCapability>())
            controls.Add(new(audioComponent, ControlCardDefinitions.Input.Key, AudioComponentType.Amplifier,
                () => new AmplifierInputSourceControlViewModel(notifications, dispatcher, capabilities, services.GetRequiredService<IUserSettings>(), commands,
                    services.GetRequiredService<IInputSourceSelectionCommandFactory>(), services.GetRequiredService<IInputSourceVisibilityService>()),
                () => new AmplifierInputSourceControl(), ControlCardDefinitions.Input.DefaultOrder));
        // One sound-control section per component type the component's sound controls belong to.
        foreach (var componentType in has.OfType<ISoundControlCapability>().Select(capability => capability.ComponentType).Distinct())
            controls.Add(new(audioComponent, "SoundControls", componentType,
                () => new SoundControlsViewModel(notifications, dispatcher, capabilities, componentType,
                    services.GetRequiredService<ILogger<SoundControlsViewModel>>(), commands, services.GetRequiredService<ISoundControlCommandFactory>()),
                () => new SoundControls(), 150));
        if (has.HasCapability<INowPlayingUpdatesCapability>())
            controls.Add(new(audioComponent, ControlCardDefinitions.NowPlaying.Key, AudioComponentType.MusicPlayer,
                () => new MusicPlayerNowPlayingControlViewModel(commands, exceptionHandler, notifications, dispatcher, capabilities),
                () => new MusicPlayerNowPlayingControl(), ControlCardDefinitions.NowPlaying.DefaultOrder));
        // PlaybackDevices and UpNext have no ControlCardDefinitions entry, so their key and weight
        // are literals here, and the card falls back to the upper-cased key as their section
        // title.
        if (has.HasCapability<IPlaybackDeviceSelectionCapability>())
            controls.Add(new(audioComponent, "PlaybackDevices", AudioComponentType.MusicPlayer,
                () => new MusicPlayerPlaybackDevicesControlViewModel(notifications, exceptionHandler, dispatcher, capabilities),
                () => new MusicPlayerPlaybackDevicesControl(), 400));
        if (has.HasCapability<IPlaybackControlCapability>())
            controls.Add(new(audioComponent, ControlCardDefinitions.Playback.Key, AudioComponentType.MusicPlayer,
                () => new MusicPlayerMediaControlsControlViewModel(commands, exceptionHandler, notifications, dispatcher, capabilities),
                () => new MusicPlayerMediaControlsControl(), ControlCardDefinitions.Playback.DefaultOrder));
        if (has.HasCapability<IQueueCapability>())
            controls.Add(new(audioComponent, "UpNext", AudioComponentType.MusicPlayer,
                () => new MusicPlayerUpNextControlViewModel(notifications, dispatcher, capabilities, commands, exceptionHandler),
                () => new MusicPlayerUpNextControl(), 410));
        // The order here is only insertion order, because the card re-sorts entries by the saved
        // order and each entry's weight.
        return controls.ToArray();
    }
}
