/*
 * Offers the multi-component playback control to the panel host. CreateControlsForComponents asks
 * the capabilities resolver about each given component. If any component supports
 * IPlaybackControlCapability, it returns a single entry keyed "MultiComponentPlayback" with the
 * value 80; otherwise it returns an empty array. The injected services are held only to be passed
 * into each new view model, and activation has no work to do.
 */
using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent.MusicPlayerControls;

namespace ValsaNia.Features.AudioComponents;

/// <summary>
/// Avalonia twin of the Windows MultiComponentPlaybackPanelControlsFeature: adds the shared panel control when at least one
/// selected component has the capability.
/// </summary>
internal sealed class MultiComponentPlaybackPanelControlsFeature(
    INotificationService notificationService,
    IDispatcherService dispatcherService,
    IAudioComponentCapabilitiesResolver capabilitiesResolver)
    : IProvideMultiComponentPanelControls<Control>
{
    public string DisplayName => "Multi-Component Playback Panel Controls";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;

    /// <summary>
    /// An empty component list makes Any false, so no entry is returned.
    /// </summary>
    public MultiComponentPanelControlEntry<Control>[] CreateControlsForComponents(IReadOnlyList<IAudioComponent> audioComponents)
    {
        // Any stops at the first capable component, so later components may never reach the
        // resolver.
        if (!audioComponents.Any(component => capabilitiesResolver.GetCapabilitiesFor(component).HasCapability<IPlaybackControlCapability>()))
            return [];

        // The factories build a new view model and control on each call.
        return
        [
            new MultiComponentPanelControlEntry<Control>(
                "MultiComponentPlayback",
                () => new MultiComponentPlaybackControlViewModel(notificationService, dispatcherService, capabilitiesResolver),
                () => new MultiComponentPlaybackControl(),
                80)
        ];
    }
}
