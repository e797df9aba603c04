/*
 * Defines the previous-track hotkey command and its handler. The handler resolves the controlled
 * music player and sends it a Previous action through the shared executor. The command's Id is the
 * same string AudioComponentCommand uses for Previous.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class PreviousTrackCommand : IHotkeyCommand
{
    public string Id => "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9";
    public string DisplayName => "Previous Track";
    public string Key => "PreviousTrackHotKey";
    /// <summary>
    /// The default binding is Ctrl+Alt+Win plus Left, the mirror of the next-track command's Right.
    /// </summary>
    public Hotkey DefaultHotkey => new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows, DefaultHotkeyKeys.Left);
    public string CategoryDisplayName => "Player controls";
}

internal class PreviousTrackCommandHandler : ICommandHandler<PreviousTrackCommand>
{
    private readonly Services.ControlledAudioComponentResolver _componentResolver;
    private readonly Services.AudioComponentCommandExecutor _executor;

    public PreviousTrackCommandHandler(Services.ControlledAudioComponentResolver componentResolver,
                                       Services.AudioComponentCommandExecutor executor)
    {
        _componentResolver = componentResolver;
        _executor = executor;
    }

    public Task<IOperationResult?> Handle(PreviousTrackCommand command)
    {
        // TargetRole maps Previous to MusicPlayer, so the player under control is the target.
        var role = AudioControlActions.TargetRole(AudioControlAction.Previous);
        return _executor.ExecuteAsync(AudioControlAction.Previous, _componentResolver.FindControlledAudioComponent(role));
    }
}
