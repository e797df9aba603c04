/*
 * Adds a shared playback control to the multi-component panel. Given the components on show, it
 * returns one entry when at least one of them reports a playback control capability, and an empty
 * array otherwise. The entry carries factories instead of instances, so the view model and control
 * are only built when the panel invokes them. Activation and deactivation do no work.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.MultiComponent;
using ValsaNia.Controls.AudioComponents.MultiComponent.MusicPlayerControls;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent.MusicPlayerControls;

namespace ValsaNia.Features.AudioComponents;

/// <summary>
/// Provides the default multi-component Playback panel control.
/// </summary>
internal sealed class MultiComponentPlaybackPanelControlsFeature :
  IProvideMultiComponentPanelControls
{
  private readonly INotificationService _notificationService;
  private readonly IDispatcherService _dispatcherService;
  private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;

  public MultiComponentPlaybackPanelControlsFeature(
      INotificationService notificationService,
      IDispatcherService dispatcherService,
      IAudioComponentCapabilitiesResolver capabilitiesResolver)
  {
    _notificationService = notificationService;
    _dispatcherService = dispatcherService;
    _capabilitiesResolver = capabilitiesResolver;
  }

  public string DisplayName => "Multi-Component Playback Panel Controls";

  public Task ActivateAsync()
  {
    return Task.CompletedTask;
  }

  public Task DeactivateAsync()
  {
    return Task.CompletedTask;
  }

  public MultiComponentPanelControlEntry[] CreateControlsForComponents(
      IReadOnlyList<IAudioComponent> audioComponents)
  {
    // Any stops at the first component whose resolved capabilities include playback, so the
    // resolver runs at most once per component; an empty list yields false.
    var hasPlayback =
        audioComponents.Any(component => _capabilitiesResolver
            .GetCapabilitiesFor(component).HasCapability<IPlaybackControlCapability>());

    if (!hasPlayback)
    {
      // Returns an empty array, not null, when no component can play back.
      return [];
    }

    // The view model factory captures this feature's fields, so every view model it creates shares
    // the same notification, dispatcher and resolver instances; weight 80 is below the volume
    // (100) and power (90) entries and above presets (75).
    return
    [
        new MultiComponentPanelControlEntry(
            controlKey: "MultiComponentPlayback",
            viewModelFactory: () =>
              new MultiComponentPlaybackControlViewModel(
                  _notificationService,
                  _dispatcherService,
                  _capabilitiesResolver),
            controlFactory: () => new MultiComponentPlaybackControl(),
            weight: 80)
    ];
  }
}
