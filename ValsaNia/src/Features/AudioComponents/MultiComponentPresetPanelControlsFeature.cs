/*
 * Adds a shared preset control to the multi-component panel. It returns one entry when at least
 * one given component exposes a preset capability, and an empty array otherwise. The view model
 * and control come from factories stored in the entry, so nothing is built until the panel invokes
 * them. Activation and deactivation are no-ops.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.MultiComponent;
using ValsaNia.Controls.AudioComponents.MultiComponent.AllComponentTypesControls;

namespace ValsaNia.Features.AudioComponents;

/// <summary>
/// Provides multi-component preset controls.
/// </summary>
internal sealed class MultiComponentPresetPanelControlsFeature :
  IProvideMultiComponentPanelControls
{
  private readonly INotificationService _notificationService;
  private readonly IDispatcherService _dispatcherService;
  private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;

  public MultiComponentPresetPanelControlsFeature(
      INotificationService notificationService,
      IDispatcherService dispatcherService,
      IAudioComponentCapabilitiesResolver capabilitiesResolver)
  {
    _notificationService = notificationService;
    _dispatcherService = dispatcherService;
    _capabilitiesResolver = capabilitiesResolver;
  }

  public string DisplayName => "Multi-Component Preset Panel Controls";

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
    // Any stops at the first preset-capable component, so the resolver runs at most once per
    // component; an empty list gives false.
    var hasPresets =
        audioComponents.Any(component => _capabilitiesResolver
            .GetCapabilitiesFor(component).HasCapability<IPresetCapability>());

    if (!hasPresets)
    {
      // Returns an empty array instead of null, so no preset control is offered.
      return [];
    }

    // The factories capture this feature's services, so every preset view model shares the same
    // notification, dispatcher and resolver instances. Weight 75 is the lowest of the four panel
    // entries (volume 100, power 90, playback 80).
    return
    [
        new MultiComponentPanelControlEntry(
            controlKey: "MultiComponentPresets",
            viewModelFactory: () =>
              new MultiComponentPresetControlViewModel(
                  _notificationService,
                  _dispatcherService,
                  _capabilitiesResolver),

            controlFactory: () => new MultiComponentPresetControl(),
            weight: 75)
    ];
  }
}
