using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to set the play mode (repeat and shuffle) for a player.
/// </summary>
public class SetPlayModeCommand : HeosPlayerCommand
{
    private readonly RepeatMode _repeat;
    private readonly bool _shuffle;

    /// <inheritdoc />
    public override string CommandGroup => "player";
    
    /// <inheritdoc />
    public override string CommandName => "set_play_mode";

    /// <summary>
    /// Initializes a new instance of the <see cref="SetPlayModeCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="repeat">The repeat mode.</param>
    /// <param name="shuffle">Whether to enable shuffle.</param>
    public SetPlayModeCommand(long playerId, RepeatMode repeat, bool shuffle) : base(playerId)
    {
        _repeat = repeat;
        _shuffle = shuffle;
    }

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Base parameters come first so the player id precedes the command-specific ones.
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }
        // Any RepeatMode value outside the three named cases, such as a cast integer, is sent as
        // "off" rather than throwing.
        var repeatValue = _repeat switch
        {
            RepeatMode.Off => "off",
            RepeatMode.One => "on_one",
            RepeatMode.All => "on_all",
            _ => "off"
        };
        yield return new KeyValuePair<string, string>("repeat", repeatValue);
        // Shuffle is always sent, so this command resets shuffle to off whenever the caller passes
        // false.
        yield return new KeyValuePair<string, string>("shuffle", _shuffle ? "on" : "off");
    }
}
