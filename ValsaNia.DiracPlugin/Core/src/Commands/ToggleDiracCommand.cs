/*
 * Defines the Toggle Dirac Live hotkey command and its handler. The command's Key comes from
 * DiracCommandKeys and it has no default hotkey. The handler resolves the controlled amplifier and
 * requires its capabilities to include IDiracPresetSelectionCapability. It then has
 * DiracDeviceActions toggle Dirac on that amplifier's Id.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

/// <summary>
/// Command to enable or disable the Dirac processor.
/// </summary>
public class ToggleDiracCommand : IHotkeyCommand
{
    public string Id => "ToggleDirac";
    public string DisplayName => "Toggle Dirac Live";
    public string Key => DiracCommandKeys.ToggleDiracCommandKey;
    public Hotkey? DefaultHotkey { get; }
    public string CategoryDisplayName => "Dirac Live";
}

/// <summary>
/// Handles the toggle Dirac command.
/// </summary>
public class ToggleDiracCommandHandler(
    IControlledAudioComponentResolver componentResolver,
    IAudioComponentCapabilitiesResolver capabilitiesProvider,
    DiracDeviceActions actions) : ICommandHandler<ToggleDiracCommand>
{
    public async Task<IOperationResult?> Handle(ToggleDiracCommand command)
    {
        var amplifier = componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
        // A missing amplifier or capability ends the command silently, and the toggle path also
        // returns null, so no operation result reaches the caller.
        if (amplifier is null)
            return null;

        if (capabilitiesProvider.GetCapabilitiesFor(amplifier).FindCapability<IDiracPresetSelectionCapability>() is null)
            return null;

        await actions.Toggle(amplifier.Id);
        return null;
    }
}
