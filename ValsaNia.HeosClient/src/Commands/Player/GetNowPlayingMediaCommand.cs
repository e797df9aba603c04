namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to get the currently playing media for a player.
/// </summary>
public class GetNowPlayingMediaCommand : HeosPlayerCommand
{
    /// <inheritdoc />
    public override string CommandGroup => "player";
    
    /// <inheritdoc />
    public override string CommandName => "get_now_playing_media";

    /// <summary>
    /// Initializes a new instance of the <see cref="GetNowPlayingMediaCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    public GetNowPlayingMediaCommand(long playerId) : base(playerId)
    {
    }
}
