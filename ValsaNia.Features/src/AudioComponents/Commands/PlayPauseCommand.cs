/*
 * Defines the play/pause hotkey command and its handler. The handler resolves the controlled music
 * player and sends it a PlayPause action through the shared executor. The command's Id is the same
 * string AudioComponentCommand uses for PlayPause.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class PlayPauseCommand : IHotkeyCommand
{
    public string Id => "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6";
    public string DisplayName => "Play/Pause";
    public string Key => "PlayPauseHotKey";
    /// <summary>
    /// The default binding is Ctrl+Alt+Win plus Space.
    /// </summary>
    public Hotkey DefaultHotkey => new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows, DefaultHotkeyKeys.Space);
    public string CategoryDisplayName => "Player controls";
}

internal class PlayPauseCommandHandler : ICommandHandler<PlayPauseCommand>
{
    private readonly Services.ControlledAudioComponentResolver _componentResolver;
    private readonly Services.AudioComponentCommandExecutor _executor;

    public PlayPauseCommandHandler(Services.ControlledAudioComponentResolver componentResolver,
                                   Services.AudioComponentCommandExecutor executor)
    {
        _componentResolver = componentResolver;
        _executor = executor;
    }

    public Task<IOperationResult?> Handle(PlayPauseCommand command)
    {
        var role = AudioControlActions.TargetRole(AudioControlAction.PlayPause);
        // No play state is passed here, so the choice between Pause and Play is left to the
        // executor.
        return _executor.ExecuteAsync(AudioControlAction.PlayPause, _componentResolver.FindControlledAudioComponent(role));
    }
}
