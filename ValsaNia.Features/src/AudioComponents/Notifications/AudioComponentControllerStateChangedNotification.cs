/*
 * Immutable notification recording a control-state change for one component, identified by Id. It
 * holds the state before and after the change, plus an exception that may be null.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Notifications;

public class AudioComponentControllerStateChangedNotification : INotification
{
    public AudioComponentControllerStateChangedNotification(string audioComponentId,
                                                            AudioComponentControlState oldState,
                                                            AudioComponentControlState newState,
                                                            Exception? error)
    {
        AudioComponentId = audioComponentId;
        OldState = oldState;
        NewState = newState;
        Error = error;
    }

    public string AudioComponentId { get; }
    public AudioComponentControlState OldState { get; }
    public AudioComponentControlState NewState { get; }
    public Exception? Error { get; }
}
