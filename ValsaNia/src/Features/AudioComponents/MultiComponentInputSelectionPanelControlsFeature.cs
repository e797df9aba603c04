/*
 * Supplies the multi-component panel with one input-selection control entry, gated on the
 * capabilities resolver reporting IInputSelectionCapability for a selected component. The entry
 * carries factories rather than instances. The view model, built from the injected notification,
 * dispatcher and resolver services, and its control are created only when the panel invokes those
 * factories.
 */
namespace ValsaNia.Features.AudioComponents;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.AudioComponents.MultiComponent;
using ValsaNia.Controls.AudioComponents.MultiComponent.AmplifierControls;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

/// <summary>
/// Contributes the Multi-Component input selection panel strip.
/// Visible only when at least one selected component has the
/// InputSelectionCapability.
/// </summary>
internal sealed class MultiComponentInputSelectionPanelControlsFeature(
    INotificationService notificationService,
    IDispatcherService dispatcherService,
    IAudioComponentCapabilitiesResolver capabilitiesResolver) : IProvideMultiComponentPanelControls, IFeature
{
    public string DisplayName => "Multi-Component Input Selection Panel Controls";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;

    /// <summary>
    /// An empty component list makes Any return false, so it yields no entry.
    /// </summary>
    public MultiComponentPanelControlEntry[] CreateControlsForComponents(
        IReadOnlyList<IAudioComponent> audioComponents)
    {
        // Only show when at least one selected device exposes the capability.
        if (!audioComponents.Any(component =>
            capabilitiesResolver.GetCapabilitiesFor(component).HasCapability<IInputSelectionCapability>()))
        {
            // An empty array, not null, is the "nothing to show" result.
            return System.Array.Empty<MultiComponentPanelControlEntry>();
        }

        // Each factory builds a new object every time it is called, so every call hands out a
        // fresh view model and control; the controlKey and weight 70 are passed through unchanged.
        return
        [
            new MultiComponentPanelControlEntry(
                controlKey: "MultiComponentInputSelection",
                viewModelFactory: () => new MultiComponentInputSelectionControlViewModel(
                    notificationService,
                    dispatcherService,
                    capabilitiesResolver),
                controlFactory: () => new MultiComponentInputSelectionControl(),
                weight: 70),
        ];
    }
}
