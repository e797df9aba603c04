/*
 * Handles a preset command by finding the controlled amplifier, checking that its capabilities
 * include IDiracPresetSelectionCapability, and having DiracDeviceActions select the command's
 * PresetValue on the amplifier's Id. If either lookup fails it does nothing, and every path
 * returns null, so callers never get an operation result.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

internal class SelectDiracPresetCommandHandler(
    IControlledAudioComponentResolver componentResolver,
    IAudioComponentCapabilitiesResolver capabilitiesProvider,
    DiracDeviceActions actions) : ICommandHandler<SelectDiracPresetCommand>
{
    public async Task<IOperationResult?> Handle(SelectDiracPresetCommand command)
    {
        var amplifier = componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
        if (amplifier is null)
            return null;

        if (capabilitiesProvider.GetCapabilitiesFor(amplifier).FindCapability<IDiracPresetSelectionCapability>() is null)
            return null;

        await actions.Select(amplifier.Id, command.PresetValue);
        return null;
    }
}
