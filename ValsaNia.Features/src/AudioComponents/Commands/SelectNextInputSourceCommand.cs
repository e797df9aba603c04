/*
 * Defines a hotkey command, unbound by default, for stepping the controlled amplifier to another
 * input source. Its handler passes that amplifier to the executor's CycleInputAsync.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class SelectNextInputSourceCommand : IHotkeyCommand
{
    public string Id => "E5F6A7B8-C9D0-41E2-F3A4-B5C6D7E8F9G0";
    public string DisplayName => "Select next input source";
    public string Key => "SelectNextInputSource";
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Amplifier controls";
}

internal class SelectNextInputSourceCommandHandler : ICommandHandler<SelectNextInputSourceCommand>
{
    private readonly Services.ControlledAudioComponentResolver _componentResolver;
    private readonly Services.AudioComponentCommandExecutor _executor;

    public SelectNextInputSourceCommandHandler(Services.ControlledAudioComponentResolver componentResolver,
                                               Services.AudioComponentCommandExecutor executor)
    {
        _componentResolver = componentResolver;
        _executor = executor;
    }

    /// <summary>
    /// The role is given directly as Amplifier instead of through TargetRole. TargetRole also maps
    /// SelectInput to Amplifier, so both paths act on the same component.
    /// </summary>
    public Task<IOperationResult?> Handle(SelectNextInputSourceCommand command)
        => _executor.CycleInputAsync(_componentResolver.FindControlledAudioComponent(AudioComponentType.Amplifier), 1);
}
