/*
 * Defines the Toggle Dirac Live hotkey command and the handler that flips Dirac on the controlled
 * amplifier. The handler resolves the amplifier, finds its Dirac preset selection capability,
 * reads whether Dirac is enabled, and then calls whichever of disable or enable does the opposite.
 * It returns null whether it acted or found no amplifier or capability.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

public class ToggleDiracCommand : IHotkeyCommand
{
    public string Id => DiracCommandKeys.ToggleDiracCommandKey;
    public string DisplayName => "Toggle Dirac Live";
    /// <summary>
    /// Key reuses Id, so both equal the shared constant in DiracCommandKeys.
    /// </summary>
    public string Key => Id;
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Dirac Live";
}

public class ToggleDiracCommandHandler : ICommandHandler<ToggleDiracCommand>
{
    private readonly IControlledAudioComponentResolver _componentResolver;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public ToggleDiracCommandHandler(IControlledAudioComponentResolver componentResolver,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _componentResolver = componentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public async Task<IOperationResult?> Handle(ToggleDiracCommand command)
    {
        var component = _componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
        if (component == null) return null;

        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(component);
        var diracCapability = capabilities.FindCapability<IDiracPresetSelectionCapability>();
        if (diracCapability == null) return null;

        // The state is read fresh on every press, so a change made elsewhere since the last press
        // is honoured. The read and the switch are separate awaited calls.
        var isEnabled = await diracCapability.IsDiracEnabled();
        if (isEnabled)
        {
            await diracCapability.DisableDirac();
        }
        else
        {
            await diracCapability.EnableDirac();
        }

        return null;
    }
}
