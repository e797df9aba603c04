/*
 * Defines the player-scoped commands, each a HeosPlayerCommand subclass that names the "player"
 * group and a command name and hands the player id to the base constructor. Commands that carry
 * extra arguments override GetParameters, first re-yielding every base parameter and then adding
 * their own key, so base pairs always come before the added one. Argument values are fixed at
 * construction: the volume level is clamped to 0..100, steps to 1..10, and the play state and mute
 * flag are later turned into fixed strings.
 */
using ValsaNia.HeosClient.Models;

namespace ValsaNia.HeosClient.Commands.Player;

/// <summary>
/// Command to get player information.
/// </summary>
public class GetPlayerInfoCommand : HeosPlayerCommand
{
    public override string CommandGroup => "player";
    public override string CommandName => "get_player_info";

    public GetPlayerInfoCommand(long playerId)
        : base(playerId) { }
}

/// <summary>
/// Command to get player play state.
/// </summary>
public class GetPlayStateCommand : HeosPlayerCommand
{
    public override string CommandGroup => "player";
    public override string CommandName => "get_play_state";

    public GetPlayStateCommand(long playerId)
        : base(playerId) { }
}

/// <summary>
/// Command to set player play state (play, pause, stop).
/// </summary>
public class SetPlayStateCommand : HeosPlayerCommand
{
    /// <summary>
    /// Held as the enum and turned into its wire text only when GetParameters is enumerated.
    /// </summary>
    private readonly PlayState _state;

    public override string CommandGroup => "player";
    public override string CommandName => "set_play_state";

    public SetPlayStateCommand(long playerId, PlayState state)
        : base(playerId)
    {
        _state = state;
    }

    /// <summary>
    /// Being an iterator, this body runs only when the result is enumerated, and each enumeration
    /// yields the pairs again from the start.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        // Re-yielding the base parameters first keeps whatever HeosPlayerCommand supplies ahead of
        // "state"; without this loop the command would carry only the state.
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }

        // Any value other than the three named members, such as an integer cast to PlayState,
        // falls back to "stop" instead of throwing.
        var stateValue = _state switch
        {
            PlayState.Play => "play",
            PlayState.Pause => "pause",
            PlayState.Stop => "stop",
            _ => "stop",
        };

        yield return new KeyValuePair<string, string>("state", stateValue);
    }
}

/// <summary>
/// Command to get player volume.
/// </summary>
public class GetVolumeCommand : HeosPlayerCommand
{
    public override string CommandGroup => "player";
    public override string CommandName => "get_volume";

    public GetVolumeCommand(long playerId)
        : base(playerId) { }
}

/// <summary>
/// Command to set player volume.
/// </summary>
public class SetVolumeCommand : HeosPlayerCommand
{
    private readonly int _level;

    public override string CommandGroup => "player";
    public override string CommandName => "set_volume";

    public SetVolumeCommand(long playerId, int level)
        : base(playerId)
    {
        // Out-of-range levels are clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
        _level = Math.Clamp(level, 0, 100);
    }

    /// <summary>
    /// Appends "level" after the base parameters, in the same order as the other commands in this
    /// file.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }

        yield return new KeyValuePair<string, string>("level", _level.ToString());
    }
}

/// <summary>
/// Command to volume up.
/// </summary>
public class VolumeUpCommand : HeosPlayerCommand
{
    private readonly int _step;

    public override string CommandGroup => "player";
    public override string CommandName => "volume_up";

    public VolumeUpCommand(long playerId, int step = 5)
        : base(playerId)
    {
        // Steps are clamped to 1..10: the default 5 passes through unchanged, 0 becomes 1 and 25
        // becomes 10.
        _step = Math.Clamp(step, 1, 10);
    }

    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }

        yield return new KeyValuePair<string, string>("step", _step.ToString());
    }
}

/// <summary>
/// Command to volume down.
/// </summary>
public class VolumeDownCommand : HeosPlayerCommand
{
    private readonly int _step;

    public override string CommandGroup => "player";
    public override string CommandName => "volume_down";

    public VolumeDownCommand(long playerId, int step = 5)
        : base(playerId)
    {
        // Same clamp as VolumeUpCommand, so a step of 0 still lowers the volume by 1.
        _step = Math.Clamp(step, 1, 10);
    }

    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }

        yield return new KeyValuePair<string, string>("step", _step.ToString());
    }
}

/// <summary>
/// Command to get mute state.
/// </summary>
public class GetMuteCommand : HeosPlayerCommand
{
    public override string CommandGroup => "player";
    public override string CommandName => "get_mute";

    public GetMuteCommand(long playerId)
        : base(playerId) { }
}

/// <summary>
/// Command to set mute state.
/// </summary>
public class SetMuteCommand : HeosPlayerCommand
{
    private readonly bool _mute;

    public override string CommandGroup => "player";
    public override string CommandName => "set_mute";

    public SetMuteCommand(long playerId, bool mute)
        : base(playerId)
    {
        _mute = mute;
    }

    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        foreach (var param in base.GetParameters())
        {
            yield return param;
        }

        // The flag is sent as "on" or "off" rather than a boolean literal; true becomes "on".
        yield return new KeyValuePair<string, string>("state", _mute ? "on" : "off");
    }
}

/// <summary>
/// Command to toggle mute state.
/// </summary>
public class ToggleMuteCommand : HeosPlayerCommand
{
    public override string CommandGroup => "player";
    public override string CommandName => "toggle_mute";

    public ToggleMuteCommand(long playerId)
        : base(playerId) { }
}

/// <summary>
/// Command to get play mode (repeat/shuffle).
/// </summary>
public class GetPlayModeCommand : HeosPlayerCommand
{
    public override string CommandGroup => "player";
    public override string CommandName => "get_play_mode";

    public GetPlayModeCommand(long playerId)
        : base(playerId) { }
}
