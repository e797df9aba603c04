/*
 * Defines a player hotkey with no default binding that toggles the like state of the current song,
 * and its handler that resolves the controlled media player, finds its like-song capability and
 * awaits ToggleLikeCurrentSong. It follows the same resolve, look up, then act sequence as the
 * stop command. Null comes back whether the toggle ran or was skipped, so the caller learns
 * nothing about which outcome occurred.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class ToggleLikeSongCommand : IHotkeyCommand
{
    /// <summary>
    /// This fixed Id is independent of the hotkey Key below.
    /// </summary>
    public string Id => "22523037-47FC-40CC-AD5C-7E3936624379";
    public string DisplayName => "Toggle Like Current Song";
    public string Key => "ToggleLikeSongHotKey";
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Player controls";
}

internal class ToggleLikeSongCommandHandler : ICommandHandler<ToggleLikeSongCommand>
{
    private readonly ControlledAudioComponentResolver _componentResolver;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;

    public ToggleLikeSongCommandHandler(ControlledAudioComponentResolver componentResolver,
        IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        _componentResolver = componentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public async Task<IOperationResult?> Handle(ToggleLikeSongCommand command)
    {
        // Null when no media player is currently being controlled.
        IAudioComponent? activeMediaPlayer = _componentResolver.FindControlledAudioComponent(AudioComponentType.MediaPlayer);

        // The capability lookup is reached only when a player exists, so a missing player gives a
        // null capability without calling the resolver.
        IToggleLikeSongCapability? toggleLikeSongCapability = activeMediaPlayer is null
            ? null
            : _capabilitiesProvider.GetCapabilitiesFor(activeMediaPlayer)
                .FindCapability<IToggleLikeSongCapability>();

        // A player that cannot like songs is treated like no player: nothing happens.
        if (toggleLikeSongCapability is null)
        {
            return null;
        }

        await toggleLikeSongCapability.ToggleLikeCurrentSong();
        return null;
    }
}
