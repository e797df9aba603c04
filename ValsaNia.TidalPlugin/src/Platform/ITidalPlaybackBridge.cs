namespace ValsaNia.TidalPlugin.Platform;

/// <summary>
/// The way to the TIDAL desktop app: reads its play state and presses its playback menu items.
/// </summary>
internal interface ITidalPlaybackBridge
{
    TidalPlaybackState ReadState();

    void Execute(TidalPlaybackAction action);
}

internal enum TidalPlaybackAction
{
    Play,
    Pause,
    Next,
    Previous
}
