namespace ValsaNia.Presentation.ControlCards;

/// <summary>
/// Represents optional transport and timeline controls.
/// </summary>
public sealed record PlaybackCardState(
    bool? IsPlaying,
    bool CanPlayPause,
    bool CanNavigate)
{
    /// <summary>
    /// Creates playback card state.
    /// </summary>
    public static PlaybackCardState Create(bool? isPlaying, bool supported, bool canControl) =>
        new(isPlaying,
            supported && canControl && isPlaying is not null,
            supported && canControl);

    /// <summary>
    /// Gets the Play/Pause accessible label for the current state.
    /// </summary>
    public string PlayPauseText =>
        IsPlaying is null ?
        "Play / Pause" :
        IsPlaying.Value ?
        "Pause" :
        "Play";
}
