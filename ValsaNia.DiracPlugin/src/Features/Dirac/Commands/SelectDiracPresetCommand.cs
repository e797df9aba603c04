/*
 * Defines a hotkey command for a single Dirac preset and the handler that applies it. The handler
 * finds the controlled amplifier, looks up its Dirac preset selection capability, and asks that
 * capability to select the command's preset value. The preset value also forms the command's Id
 * and Key, so commands for different presets stay distinct. The handler returns null on every
 * path, whether the amplifier or the capability is missing or the selection completes.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.DiracPlugin.Features.Dirac.Commands;

internal class SelectDiracPresetCommand : IHotkeyCommand, IDynamicCommand
{
    public SelectDiracPresetCommand(string presetValue, string presetDisplayName)
    {
        PresetValue = presetValue;
        // For a preset value of Movie, Id becomes SelectDiracPreset:Movie and Key becomes
        // SelectDiracPresetHotKey:Movie, so two commands built with the same value share both.
        Id = $"SelectDiracPreset:{presetValue}";
        Key = $"SelectDiracPresetHotKey:{presetValue}";
        DisplayName = presetDisplayName;
    }

    public string PresetValue { get; }

    public string Id { get; }
    public string Key { get; }
    public string DisplayName { get; }
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Dirac Live";
}

internal class SelectDiracPresetCommandHandler : ICommandHandler<SelectDiracPresetCommand>
{
    private readonly IControlledAudioComponentResolver _componentResolver;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public SelectDiracPresetCommandHandler(IControlledAudioComponentResolver componentResolver,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _componentResolver = componentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public async Task<IOperationResult?> Handle(SelectDiracPresetCommand command)
    {
        var component = _componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier);
        // Without a controlled amplifier there is nothing to switch, so the command ends quietly
        // with no result.
        if (component == null) return null;

        var diracCapability = _capabilitiesProvider.GetCapabilitiesFor(component).FindCapability<IDiracPresetSelectionCapability>();
        if (diracCapability == null) return null;

        // The preset value is passed through unchanged, so it must match a preset name the
        // capability recognises.
        await diracCapability.SelectPreset(command.PresetValue);
        return null;
    }
}
