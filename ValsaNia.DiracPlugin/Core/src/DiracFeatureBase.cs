/*
 * Platform-neutral Dirac feature that contributes two preset actions for BluOS music players,
 * settings editors for those actions, and a preset-selector card for components that have the
 * Dirac capability. Subclasses supply only the concrete views and the selector view model through
 * the abstract factory methods. The entitlement check gates the preset actions and the card, while
 * CreateControlForPresetAction builds editors without checking it. All services are resolved from
 * the provider when each method runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.DiracPlugin.Features.Dirac.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Entitlements;
using ValsaNia.DiracPlugin.Features.Dirac.PresetActions;
using ValsaNia.Presentation.Presets;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin.Features.Dirac;

public abstract class DiracFeatureBase<TControl>(IServiceProvider services)
    : IProvidePresetActions<TControl>,
        IProvideControlCardControls<TControl>,
        IFeature,
        IEntitlementGatedFeature
    where TControl : class
{
    /// <summary>
    /// Receives settings.Type, which CreateControlForPresetAction has already matched to one of the
    /// two action class names.
    /// </summary>
    protected abstract TControl CreatePresetEditor(string actionType);

    protected abstract IControlCardControlViewModel CreateSelectorModel();

    protected abstract TControl CreateSelectorView();

    protected IServiceProvider Services { get; } = services;

    /// <summary>Gets the feature display name for entitlement dialogs.</summary>
    public string DisplayName => "Dirac Live support";

    /// <inheritdoc />
    public bool IsEntitled(IEntitlementService entitlements)
    {
        // HasEntitlement is checked first so GetEntitlement is reached only when the entitlement
        // exists; both presence and a true Value are required.
        return entitlements.HasEntitlement<DiracEntitlement>() &&
               entitlements.GetEntitlement<DiracEntitlement>().Value;
    }

    public virtual Task ActivateAsync()
    {
        return Task.CompletedTask;
    }

    public virtual Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    public PresetActionRegistration[] GetPresetActions()
    {
        if (!IsEntitled(Services.GetRequiredService<IEntitlementService>()))
            return [];

        // Providers are matched by type name, case-insensitively: a provider type named
        // "BluOSProvider" or "bluosprovider" qualifies.
        var musicComponentIds = Services.GetRequiredService<IAudioComponentRegistry>()
            .GetAllRegistrations(AudioComponentType.MusicPlayer)
            .Where(registration => registration.Provider.GetType().Name.Contains("BluOS", StringComparison.OrdinalIgnoreCase))
            .Select(registration => registration.Id)
            .ToArray();

        // With no matching music players, no preset actions are offered, even when entitled.
        if (musicComponentIds.Length == 0)
            return [];

        return
        [
            PresetActionRegistration.ForSpecificComponents(
                ActivatorUtilities.CreateInstance<SelectDiracPresetPresetAction>(Services),
                musicComponentIds),
            PresetActionRegistration.ForSpecificComponents(
                ActivatorUtilities.CreateInstance<SetDiracEnabledPresetAction>(Services),
                musicComponentIds)
        ];
    }

    public bool CreateControlForPresetAction(PresetActionSettings settings, out PresetActionSettingsViewModel? model, out TControl? control)
    {
        model = null;
        control = null;
        // The case labels are the action class names, so settings.Type must equal one of them
        // exactly; any other type leaves model null.
        switch (settings.Type)
        {
            case nameof(SelectDiracPresetPresetAction):
                model = ActivatorUtilities.CreateInstance<SelectDiracPresetPresetActionSettingsViewModel>(
                    Services,
                    ActivatorUtilities.CreateInstance<SelectDiracPresetPresetAction>(Services),
                    settings);
                break;
            case nameof(SetDiracEnabledPresetAction):
                model = ActivatorUtilities.CreateInstance<SetDiracEnabledPresetActionSettingsViewModel>(
                    Services,
                    ActivatorUtilities.CreateInstance<SetDiracEnabledPresetAction>(Services),
                    settings);
                break;
        }
        // An unrecognized type returns false before CreatePresetEditor is called, so subclasses
        // only see the two known types.
        if (model == null)
            return false;

        control = CreatePresetEditor(settings.Type);
        return true;
    }

    public AudioComponentCardControlEntry<TControl>[] CreateControlsForAudioComponent(IAudioComponent component)
    {
        // The capability check goes through the resolver, so the card only appears once
        // DiracAudioComponentCapabilitiesProvider is registered there and reports the capability
        // for this component.
        if (!IsEntitled(Services.GetRequiredService<IEntitlementService>()) ||
            !Services.GetRequiredService<IAudioComponentCapabilitiesResolver>().GetCapabilitiesFor(component).HasCapability<IDiracPresetSelectionCapability>())
            return [];

        // The view model and view are passed as method groups, so the card's consumer creates them
        // later, not this call.
        return
        [
            new AudioComponentCardControlEntry<TControl>(
                component,
                controlKey: "DiracPresetSelection",
                componentType: AudioComponentType.MusicPlayer,
                viewModelFactory: CreateSelectorModel,
                controlFactory: CreateSelectorView,
                weight: 250)
        ];
    }

    /// <summary>
    /// Each call registers a handler under the new command's Id; the handler is resolved from
    /// services each time a request runs, not when it is registered.
    /// </summary>
    protected ICommand CreatePresetCommand(string value, string name)
    {
        var command = new SelectDiracPresetCommand(value, name);
        Services.GetRequiredService<ICommandHandlerRegistrar>().RegisterHandler(
            command.Id,
            request => Services.GetRequiredService<ICommandHandler<SelectDiracPresetCommand>>().Handle((SelectDiracPresetCommand)request));
        return command;
    }

}
