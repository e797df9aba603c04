/*
 * Defines a hotkey command that likes the song playing in the controlled music player, together
 * with its handler. The command supplies its id, display name, settings key and category, and
 * binds no default hotkey. The handler resolves the controlled music player, gathers its
 * capabilities and looks for the like-current-song capability. If no player or no capability is
 * found it returns success without acting; otherwise it awaits the like call and then returns
 * success.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Commands;

internal class LikeCurrentSongCommand : IHotkeyCommand
{
    public string Id => "22523037-47FC-40CC-AD5C-7E3936624379";

    public string DisplayName => "Like Current Song";

    public string Key => "LikeCurrentSongHotKey";

    public Hotkeys.Services.Hotkey? DefaultHotkey => null;

    public string CategoryDisplayName => "Player controls";
}

internal class LikeCurrentSongCommandHandler : ICommandHandler<LikeCurrentSongCommand>
{
    private readonly ControlledAudioComponentResolver _controlledAudioComponentResolver;
    private readonly IAudioComponentCapabilitiesProvider _capabilitiesProvider;

    public LikeCurrentSongCommandHandler(ControlledAudioComponentResolver componentResolver, IAudioComponentCapabilitiesProvider capabilitiesProvider)
    {
        _controlledAudioComponentResolver = componentResolver;
        _capabilitiesProvider = capabilitiesProvider;
    }

    public async Task<IOperationResult?> Handle(LikeCurrentSongCommand command)
    {
        // Only the controlled music player is asked to like the song.
        var controlAudioComponent = _controlledAudioComponentResolver.FindControlledAudioComponent(AudioComponentType.MusicPlayer);

        // A null component short-circuits here, so the capabilities provider is never asked about
        // a missing player.
        var likeCurrentSongCapability = controlAudioComponent != null
            ? _capabilitiesProvider.GetCapabilitiesFor(controlAudioComponent).FindCapability<Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong.ILikeCurrentSongCapability>()
            : null;

        if (likeCurrentSongCapability == null)
        {
            return OperationResult.Success();
        }

        await likeCurrentSongCapability.LikeCurrentSong();
        return OperationResult.Success();
    }
}
