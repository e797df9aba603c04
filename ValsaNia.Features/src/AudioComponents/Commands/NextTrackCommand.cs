/*
 * Defines the next-track hotkey command and its handler. The handler resolves the controlled music
 * player and sends it a Next action through the shared executor. The command's Id is the same
 * string AudioComponentCommand uses for Next.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class NextTrackCommand : IHotkeyCommand
{
    public string Id => "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8";
    public string DisplayName => "Next Track";
    public string Key => "NextTrackHotKey";
    /// <summary>
    /// The default binding is Ctrl+Alt+Win plus Right; the previous-track command uses Left with
    /// the same modifiers.
    /// </summary>
    public Hotkey DefaultHotkey => new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows, DefaultHotkeyKeys.Right);
    public string CategoryDisplayName => "Player controls";
}

internal class NextTrackCommandHandler : ICommandHandler<NextTrackCommand>
{
    private readonly Services.ControlledAudioComponentResolver _componentResolver;
    private readonly Services.AudioComponentCommandExecutor _executor;

    public NextTrackCommandHandler(Services.ControlledAudioComponentResolver componentResolver,
                                   Services.AudioComponentCommandExecutor executor)
    {
        _componentResolver = componentResolver;
        _executor = executor;
    }

    public Task<IOperationResult?> Handle(NextTrackCommand command)
    {
        // TargetRole maps Next to MusicPlayer, so the resolver is asked for the player currently
        // under control, not the amplifier.
        var role = AudioControlActions.TargetRole(AudioControlAction.Next);
        return _executor.ExecuteAsync(AudioControlAction.Next, _componentResolver.FindControlledAudioComponent(role));
    }
}
