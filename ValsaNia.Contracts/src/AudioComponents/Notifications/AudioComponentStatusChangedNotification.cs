/*
 * Notification recording an audio component's old and new status along with an optional exception.
 * It also overrides ToString to summarize those values.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Notifications;

public sealed class AudioComponentStatusChangedNotification(
    IAudioComponent audioComponent,
    AudioComponentStatus oldStatus,
    AudioComponentStatus newStatus,
    Exception error) : INotification
{
    public IAudioComponent AudioComponent { get; } = audioComponent;
    
    public AudioComponentStatus OldStatus { get; } = oldStatus;

    public AudioComponentStatus NewStatus { get; } = newStatus;

    /// <summary>
    /// Unlike the other properties, this one can be replaced after construction.
    /// </summary>
    public Exception? Error { get; set; } = error;

    public override string ToString()
    {
        // Starts from the base ToString, which gives the type name, then appends the component id
        // and both statuses.
        var result =
            $"{base.ToString()}, {nameof(AudioComponent)} = {AudioComponent.Id}, {nameof(OldStatus)} = {OldStatus}, {nameof(NewStatus)} = {NewStatus}";
        // The exception part is added only when Error is not null.
        if (Error != null)
        {
            result += $", {nameof(Error)} = {Error}";
        }

        return result;
    }
}
