/*
 * Adds a shared amplifier power control to the multi-component panel when any of the given
 * components supports power control. It returns an empty array otherwise. The control entry holds
 * factories, so the view model and control are built only when the panel calls them. Activation
 * and deactivation return completed tasks and change no state.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.MultiComponent;
using ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;

namespace ValsaNia.Features.AudioComponents;

internal sealed class MultiComponentPowerPanelControlsFeature :
  IProvideMultiComponentPanelControls
{
  private readonly INotificationService _notificationService;
  private readonly IDispatcherService _dispatcherService;
  private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;

  public MultiComponentPowerPanelControlsFeature(
      INotificationService notificationService,
      IDispatcherService dispatcherService,
      IAudioComponentCapabilitiesResolver capabilitiesResolver)
  {
    _notificationService = notificationService;
    _dispatcherService = dispatcherService;
    _capabilitiesResolver = capabilitiesResolver;
  }

  public string DisplayName => "Multi-Component Power Panel Controls";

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
    // Capabilities are resolved one component at a time until one reports power control; with an
    // empty list or no power-capable component the result is false.
    var hasPower = audioComponents.Any(c =>
        _capabilitiesResolver.GetCapabilitiesFor(c)
            .HasCapability<IPowerControlCapability>());

    if (!hasPower)
    {
      // Returns an empty array instead of null.
      return [];
    }

    // Each call builds a new entry. Each view model created by the factory receives this feature's
    // shared notification, dispatcher and resolver instances. Weight 90 is the second highest of
    // the four panel entries, below volume at 100.
    return
    [
        new MultiComponentPanelControlEntry(
            controlKey: "MultiComponentPower",
            viewModelFactory: () =>
                new MultiComponentAmplifierPowerControlViewModel(
                    _notificationService,
                    _dispatcherService,
                    _capabilitiesResolver),
            controlFactory: () => new MultiComponentAmplifierPowerControl(),
            weight: 90)
    ];
  }
}
