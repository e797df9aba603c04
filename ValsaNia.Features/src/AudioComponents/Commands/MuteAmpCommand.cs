/*
 * Defines the mute/unmute hotkey command and its handler. The handler resolves the controlled
 * amplifier and passes it, with a Mute action, to the shared executor. The command's Id is the
 * same string AudioComponentCommand uses for Mute.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class MuteAmpCommand : IHotkeyCommand
{
    public string Id => "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7";
    public string Key => "MuteAmpCommandHotKey";
    public string DisplayName => "Mute/Unmute";
    /// <summary>
    /// The default binding is Ctrl+Alt+Win plus the Decimal key, and a new Hotkey is built each
    /// time the property is read.
    /// </summary>
    public Hotkey DefaultHotkey => new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows, DefaultHotkeyKeys.Decimal);
    public string CategoryDisplayName => "Amplifier controls";
}

internal class MuteAmpCommandHandler : ICommandHandler<MuteAmpCommand>
{
    private readonly Services.ControlledAudioComponentResolver _componentResolver;
    private readonly Services.AudioComponentCommandExecutor _executor;

    public MuteAmpCommandHandler(Services.ControlledAudioComponentResolver componentResolver,
                                 Services.AudioComponentCommandExecutor executor)
    {
        _componentResolver = componentResolver;
        _executor = executor;
    }

    public Task<IOperationResult?> Handle(MuteAmpCommand command)
    {
        // The role comes from TargetRole rather than being written here, so the component chosen
        // follows that mapping, which gives Amplifier for Mute.
        var role = AudioControlActions.TargetRole(AudioControlAction.Mute);
        return _executor.ExecuteAsync(AudioControlAction.Mute, _componentResolver.FindControlledAudioComponent(role));
    }
}
