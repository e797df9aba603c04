namespace ValsaNia.HeosClient.Commands.Browse;

/// <summary>
/// Command to play a preset station.
/// </summary>
public class PlayPresetCommand : HeosCommand
{
    private readonly long _playerId;
    private readonly int _preset;
    
    /// <inheritdoc />
    public override string CommandGroup => "browse";
    /// <inheritdoc />
    public override string CommandName => "play_preset";

    /// <summary>
    /// Initializes a new instance of the <see cref="PlayPresetCommand"/> class.
    /// </summary>
    /// <param name="playerId">The player ID.</param>
    /// <param name="preset">The preset number (1-based).</param>
    public PlayPresetCommand(long playerId, int preset)
    {
        _playerId = playerId;
        // Presets are 1-based, so zero or negative numbers are raised to 1 and play the first
        // preset.
        _preset = Math.Max(preset, 1);
    }
    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<string, string>> GetParameters()
    {
        yield return new KeyValuePair<string, string>("pid", _playerId.ToString());
        yield return new KeyValuePair<string, string>("preset", _preset.ToString());
    }
}
