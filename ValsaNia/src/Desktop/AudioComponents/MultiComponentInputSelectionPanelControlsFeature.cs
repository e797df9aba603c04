using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AmplifierControls;

namespace ValsaNia.Features.AudioComponents;

/// <summary>
/// Avalonia twin of the Windows MultiComponentInputSelectionPanelControlsFeature: adds the shared panel control when at least one
/// selected component has the capability.
/// </summary>
internal sealed class MultiComponentInputSelectionPanelControlsFeature(
    INotificationService notificationService,
    IDispatcherService dispatcherService,
    IAudioComponentCapabilitiesResolver capabilitiesResolver)
    : IProvideMultiComponentPanelControls<Control>
{
    public string DisplayName => "Multi-Component Input Selection Panel Controls";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;

    public MultiComponentPanelControlEntry<Control>[] CreateControlsForComponents(IReadOnlyList<IAudioComponent> audioComponents)
    {
        if (!audioComponents.Any(component => capabilitiesResolver.GetCapabilitiesFor(component).HasCapability<IInputSelectionCapability>()))
            return [];

        // The factories build a new view model and control on each call.
        return
        [
            new MultiComponentPanelControlEntry<Control>(
                "MultiComponentInputSelection",
                () => new MultiComponentInputSelectionControlViewModel(notificationService, dispatcherService, capabilitiesResolver),
                () => new MultiComponentInputSelectionControl(),
                70)
        ];
    }
}
