using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AllComponentTypesControls;

namespace ValsaNia.Features.AudioComponents;

/// <summary>
/// Avalonia twin of the Windows MultiComponentPresetPanelControlsFeature: adds the shared panel control when at least one
/// selected component has the capability.
/// </summary>
internal sealed class MultiComponentPresetPanelControlsFeature(
    INotificationService notificationService,
    IDispatcherService dispatcherService,
    IAudioComponentCapabilitiesResolver capabilitiesResolver)
    : IProvideMultiComponentPanelControls<Control>
{
    public string DisplayName => "Multi-Component Preset Panel Controls";

    public Task ActivateAsync() => Task.CompletedTask;

    public Task DeactivateAsync() => Task.CompletedTask;

    public MultiComponentPanelControlEntry<Control>[] CreateControlsForComponents(IReadOnlyList<IAudioComponent> audioComponents)
    {
        if (!audioComponents.Any(component => capabilitiesResolver.GetCapabilitiesFor(component).HasCapability<IPresetCapability>()))
            return [];

        // The factories build a new view model and control on each call.
        return
        [
            new MultiComponentPanelControlEntry<Control>(
                "MultiComponentPresets",
                () => new MultiComponentPresetControlViewModel(notificationService, dispatcherService, capabilitiesResolver),
                () => new MultiComponentPresetControl(),
                75)
        ];
    }
}
