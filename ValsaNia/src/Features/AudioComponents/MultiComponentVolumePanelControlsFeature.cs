/*
 * Adds a shared amplifier volume control to the multi-component panel when at least one given
 * component has a volume control capability. It returns an empty array otherwise. Besides the
 * notification, dispatcher and resolver services used by the other panel features, it also holds a
 * safe volume adjustment service and hands it only to the view model. The class also declares
 * IFeature directly. Its activation and deactivation do nothing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.MultiComponent;
using ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;

namespace ValsaNia.Features.AudioComponents;

internal sealed class MultiComponentVolumePanelControlsFeature :
  IProvideMultiComponentPanelControls,
  IFeature
{
  private readonly INotificationService _notificationService;
  private readonly IDispatcherService _dispatcherService;
  private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
  /// <summary>
  /// Used only as a constructor argument for the volume view model.
  /// </summary>
  private readonly ISafeVolumeAdjustmentService _safeVolumeAdjustmentService;

  public MultiComponentVolumePanelControlsFeature(
      INotificationService notificationService,
      IDispatcherService dispatcherService,
      IAudioComponentCapabilitiesResolver capabilitiesResolver,
      ISafeVolumeAdjustmentService safeVolumeAdjustmentService)
  {
    _notificationService = notificationService;
    _dispatcherService = dispatcherService;
    _capabilitiesResolver = capabilitiesResolver;
    _safeVolumeAdjustmentService = safeVolumeAdjustmentService;
  }

  public string DisplayName => "Multi-Component Volume Panel Controls";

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
    // Capabilities are resolved per component until one reports volume control; an empty list
    // yields false.
    var hasVolume =
        audioComponents.Any(c => _capabilitiesResolver
            .GetCapabilitiesFor(c)
            .HasCapability<IVolumeControlCapability>());

    if (!hasVolume)
    {
      // No volume-capable components, so don't add a volume control
      return [];
    }

    // Each view model from the factory shares this feature's four service instances. Weight 100 is
    // the highest of the four panel entries (power 90, playback 80, presets 75).
    return
    [
        new MultiComponentPanelControlEntry(
            controlKey: "MultiComponentVolume",
            viewModelFactory: () =>
                new MultiComponentAmplifierVolumeControlViewModel(
                    _notificationService,
                    _dispatcherService,
                    _capabilitiesResolver,
                    _safeVolumeAdjustmentService),
            controlFactory: () => new MultiComponentAmplifierVolumeControl(),
            weight: 100)
    ];
  }
}
