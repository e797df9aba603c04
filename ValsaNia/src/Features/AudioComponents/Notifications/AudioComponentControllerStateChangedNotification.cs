using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Notifications;

/// <summary>
/// Represents a notification that an audio component controller has changed its connection state.
/// </summary>
/// <param name="audioComponentId">The id of the source whose controller changed state. Pass the empty string when no source is bound.</param>
/// <param name="oldState">The state before the transition.</param>
/// <param name="newState">The state after the transition.</param>
/// <param name="error">The error that caused the transition to <see cref="AudioComponentControlState.Error"/>, or <see langword="null"/> for any other state.</param>
public class AudioComponentControllerStateChangedNotification(string audioComponentId, AudioComponentControlState oldState, AudioComponentControlState newState, Exception? error) : INotification
{
    /// <summary>
    /// Gets the id of the source whose controller changed state. Empty when the controller isn't bound to a source.
    /// </summary>
    public string AudioComponentId => audioComponentId;

    /// <summary>
    /// Gets the state the controller transitioned from.
    /// </summary>
    public AudioComponentControlState OldState => oldState;

    /// <summary>
    /// Gets the state the controller transitioned to.
    /// </summary>
    public AudioComponentControlState NewState => newState;

    /// <summary>
    /// Gets the error that caused the transition to <see cref="AudioComponentControlState.Error"/>, or <see langword="null"/>
    /// for any other state.
    /// </summary>
    public Exception? Error => error;
}
