/*
 * Builds the list of control-card entries for one audio component, each pairing a view-model
 * factory with a view factory, a key, a component type and an order value. Entries from every
 * active feature that supplies card controls come first, then entries for each capability the
 * resolver reports for the component, and last two utilities entries that are always added.
 * Amplifier and music-player command services are obtained once per call and captured by the
 * factories, and the view models and views are created only when a caller invokes those factories.
 * Services resolved before the entries are built are shared by all entries of that call.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard.AllComponentTypesControls;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard.MusicPlayerControls;
using ValsaNia.Presentation.ControlCards;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard;

public sealed class ControlCardControlsBuilder : IControlCardControlsBuilder<Control>
{
    /// <summary>
    /// Given a component and a component type, returns the command service the view models use; it
    /// is called twice up front and again inside each sound-control factory for that factory's own
    /// type.
    /// </summary>
    private readonly Func<IAudioComponent, AudioComponentType, ICommandService> _commandServices;
    private readonly INotificationService _notificationService;
    private readonly IGlobalExceptionHandler _globalExceptionHandler;
    private readonly IServiceProvider _serviceProvider;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IFeatureManager _featureManager;

    public ControlCardControlsBuilder(Func<IAudioComponent, AudioComponentType, ICommandService> commandServices,
                                      INotificationService notificationService,
                                      IGlobalExceptionHandler globalExceptionHandler,
                                      IServiceProvider serviceProvider,
                                      IFavoriteDevicesService favoriteDevicesService,
                                      IDispatcherService dispatcherService,
                                      IAudioComponentCapabilitiesResolver capabilitiesProvider,
                                      IFeatureManager featureManager)
    {
        _commandServices = commandServices;
        _notificationService = notificationService;
        _globalExceptionHandler = globalExceptionHandler;
        _serviceProvider = serviceProvider;
        _favoriteDevicesService = favoriteDevicesService;
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;
        _featureManager = featureManager;
    }

    /// <summary>
    /// Entries appear in the order of the Add calls; the order values are only stored in each
    /// entry, and this method does not sort by them.
    /// </summary>
    public AudioComponentCardControlEntry<Control>[] CreateControls(IAudioComponent audioComponent)
    {
        // Both command services are requested on every call, even for a component with no
        // capability that uses them.
        var amplifierCommands = _commandServices(audioComponent, AudioComponentType.Amplifier);
        var playerCommands = _commandServices(audioComponent, AudioComponentType.MusicPlayer);

        var controls = new List<AudioComponentCardControlEntry<Control>>();
        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(audioComponent);
        // Resolved once per call and captured by the factories, so every view model built from
        // this call's entries gets these same instances.
        var userSettings = _serviceProvider.GetRequiredService<IUserSettings>();
        var inputSourceSelectionCommandFactory = _serviceProvider.GetRequiredService<IInputSourceSelectionCommandFactory>();
        var inputSourceVisibilityService = _serviceProvider.GetRequiredService<IInputSourceVisibilityService>();

        // Active features are queried on each call; a feature that does not implement the
        // card-controls interface adds nothing, and one that returns several entries contributes
        // all of them.
        var feature = _featureManager.GetAllActiveFeatures();
        var featureControls = feature
            .OfType<IProvideControlCardControls<Control>>()
            .SelectMany(f => f.CreateControlsForAudioComponent(audioComponent))
            .ToArray();

        controls.AddRange(featureControls);

        // The volume and input entries are typed as amplifier controls and use the amplifier
        // command service.
        if (capabilities.HasCapability<IVolumeControlCapability>())
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent, 
                                                                     ControlCardDefinitions.Volume.Key,
                                                                     AudioComponentType.Amplifier, 
                                                                     () => new AmplifierVolumeControlViewModel(amplifierCommands, _globalExceptionHandler, _notificationService, _favoriteDevicesService, _dispatcherService, _capabilitiesProvider),
                                                                     () => new AmplifierVolumeControl(),
                                                                     ControlCardDefinitions.Volume.DefaultOrder));

        if (capabilities.HasCapability<IInputSelectionCapability>())
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     ControlCardDefinitions.Input.Key,
                                                                     AudioComponentType.Amplifier,
                                                                     () => new AmplifierInputSourceControlViewModel(_notificationService, _dispatcherService, _capabilitiesProvider, userSettings, amplifierCommands, inputSourceSelectionCommandFactory, inputSourceVisibilityService),
                                                                     () => new AmplifierInputSourceControl(),
                                                                     ControlCardDefinitions.Input.DefaultOrder));

        // Adds one sound-controls entry per distinct component type: two capabilities that both
        // report MusicPlayer give a single entry, while one Amplifier and one MusicPlayer give
        // two, each with key SoundControls and order 150. The loop variable is captured per
        // iteration, so each factory keeps its own type and resolves its logger, command factory
        // and command service only when invoked.
        foreach (var componentType in capabilities.OfType<ISoundControlCapability>().Select(c=>c.ComponentType).Distinct())
        {
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     "SoundControls",
                                                                     componentType,
                                                                     () => new SoundControlsViewModel(_notificationService, _dispatcherService, _capabilitiesProvider, componentType, _serviceProvider.GetRequiredService<ILogger<SoundControlsViewModel>>(), _commandServices(audioComponent, componentType), _serviceProvider.GetRequiredService<ISoundControlCommandFactory>(), userSettings),
                                                                     () => new SoundControls(), 150));
        }
        
        // The now-playing, playback-device, playback, queue and preset entries belong to the
        // music-player type; now-playing, playback and queue use the player command service.
        if (capabilities.HasCapability<INowPlayingUpdatesCapability>())
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     ControlCardDefinitions.NowPlaying.Key,
                                                                     AudioComponentType.MusicPlayer,
                                                                     () => new MusicPlayerNowPlayingControlViewModel(playerCommands, _globalExceptionHandler, _notificationService, _dispatcherService, _capabilitiesProvider),
                                                                     () => new MusicPlayerNowPlayingControl(),
                                                                     ControlCardDefinitions.NowPlaying.DefaultOrder));

        if (capabilities.HasCapability<IPlaybackDeviceSelectionCapability>())
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     "PlaybackDevices",
                                                                     AudioComponentType.MusicPlayer,
                                                                     () => new MusicPlayerPlaybackDevicesControlViewModel(_notificationService, _globalExceptionHandler, _dispatcherService, _capabilitiesProvider),
                                                                     () => new MusicPlayerPlaybackDevicesControl(), 400));

        if (capabilities.HasCapability<IPlaybackControlCapability>())
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     ControlCardDefinitions.Playback.Key,
                                                                     AudioComponentType.MusicPlayer,
                                                                     () => new MusicPlayerMediaControlsControlViewModel(playerCommands, _globalExceptionHandler, _notificationService, _dispatcherService, _capabilitiesProvider),
                                                                     () => new MusicPlayerMediaControlsControl(),
                                                                     ControlCardDefinitions.Playback.DefaultOrder));

        // A failed registry lookup only sets queueEditorAvailable to false and does not drop the
        // entry, which exists whenever the queue capability does.
        if (capabilities.HasCapability<IQueueCapability>())
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     "UpNext",
                                                                     AudioComponentType.MusicPlayer,
                                                                     () =>
                                                                     {
                                                                         // The queue editor is offered only when the registry
                                                                         // knows the command with this id; the lookup runs
                                                                         // each time the factory is invoked, not when the
                                                                         // entry is built.
                                                                         return new MusicPlayerUpNextControlViewModel(_notificationService,
                                                                            _dispatcherService,
                                                                            _capabilitiesProvider,
                                                                            playerCommands, _globalExceptionHandler, queueEditorAvailable: _serviceProvider.GetRequiredService<ICommandRegistry>().FindCommand("F1A2B3C4-D5E6-47F8-A9B0-C1D2E3F4A5B6") != null);
                                                                     },
                                                                     () => new MusicPlayerUpNextControl(),410));

        // The preset logger is resolved once and shared; the capability yields two entries with
        // the same key and order 450, one per component type, and each builds its own view model.
        if (capabilities.HasCapability<IPresetCapability>())
        {
            var presetsLogger = _serviceProvider.GetRequiredService<ILogger<PresetsControlViewModel>>();
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     "Presets",
                                                                     AudioComponentType.MusicPlayer,
                                                                     () => new PresetsControlViewModel(_notificationService, _dispatcherService, _capabilitiesProvider, userSettings, presetsLogger),
                                                                     () => new PresetsControl(), 450));
                
            controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                     "Presets",
                                                                     AudioComponentType.Amplifier,
                                                                     () => new PresetsControlViewModel(_notificationService, _dispatcherService, _capabilitiesProvider, userSettings, presetsLogger),
                                                                     () => new PresetsControl(), 450));
        }
        
        // Resolved outside the factories, so both utilities entries share one resolver and one
        // theme service; these lookups happen on every call because no capability gates them.
        var audioComponentUtilitesResolver = _serviceProvider.GetRequiredService<IAudioComponentUtilitiesResolver<IImage>>();
        var themeService = _serviceProvider.GetRequiredService<IThemeService>();
        // Utilities entries are added for both component types regardless of capabilities, and
        // among the entries built in this method only these two set AvailableInStandby.
        controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                 "Utilities",
                                                                 AudioComponentType.Amplifier,
                                                                 () => new AudioComponentUtilitiesControlViewModel(audioComponentUtilitesResolver, _notificationService, _dispatcherService, themeService),
                                                                 () => new AudioComponentUtilitiesControl(),
                                                                 500)
        {
            AvailableInStandby = true
        });
        
        controls.Add(new AudioComponentCardControlEntry<Control>(audioComponent,
                                                                 "Utilities",
                                                                 AudioComponentType.MusicPlayer,
                                                                 () => new AudioComponentUtilitiesControlViewModel(audioComponentUtilitesResolver, _notificationService, _dispatcherService, themeService),
                                                                 () => new AudioComponentUtilitiesControl(),
                                                                 500)
        {
            AvailableInStandby = true
        });
        
        // The result holds feature entries, then capability entries, then the two utilities
        // entries; with no active features and no capabilities it holds exactly the two utilities
        // entries.
        return controls.ToArray();
    }
} 
