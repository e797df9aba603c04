namespace ValsaNia.HeosClient.Models;

/// <summary>
/// Repeat behaviour for <c>player/set_play_mode</c>.
/// </summary>
public enum RepeatMode
{
    /// <summary>Play through the queue once.</summary>
    Off,
    /// <summary>Repeat the current track.</summary>
    One,
    /// <summary>Repeat the whole queue.</summary>
    All
}
