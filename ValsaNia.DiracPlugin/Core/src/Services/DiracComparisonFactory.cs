/*
 * Builds the view model for the Dirac preset comparison dialog. Each call makes a new
 * ComparisonDevicesViewModel, takes the Dirac, playback-position and now-playing capabilities from
 * it, and passes them with the injected services into DiracPresetCompareDialogViewModel. An
 * optional payload can preload preset profiles, but only when it refers to the same amplifier the
 * devices view model found.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Services;

public sealed class DiracComparisonFactory(
    IControlledAudioComponentResolver components,
    IAudioComponentCapabilitiesResolver capabilities,
    IAudioComponentRegistry registry,
    INotificationService notifications,
    IDispatcherService dispatcher,
    IDevelopmentTools development,
    ISecondaryModeActivationService navigation,
    IPresetsService presets,
    SoundControlComparisonService sound,
    SoundComparisonStateService state,
    DiracDeviceActions actions)
{
    public DiracPresetCompareDialogViewModel Create(DiracCompareActivationPayload? payload = null)
    {
        // A new devices view model per call means each dialog resolves the current amplifier and
        // music player itself.
        var devices = new ComparisonDevicesViewModel(components, capabilities, registry, notifications, dispatcher, navigation);
        // The Dirac capability is looked up on the amplifier, while playback position and
        // now-playing come from the music player.
        var diracCapability = devices.FindCapability<IDiracPresetSelectionCapability>(AudioComponentType.Amplifier);
        return new DiracPresetCompareDialogViewModel(
            diracCapability,
            devices.FindCapability<IPlaybackPositionControlCapability>(AudioComponentType.MusicPlayer),
            devices.FindCapability<INowPlayingUpdatesCapability>(AudioComponentType.MusicPlayer),
            presets,
            devices.MusicPlayer?.Id ?? "",
            notifications,
            dispatcher,
            payload?.DiracCapability?.AudioComponentId == devices.Amplifier?.Id
                ? payload?.DiracProfiles ?? []
                : [],
            development,
            sound,
            devices,
            state,
            actions);
    }
}
