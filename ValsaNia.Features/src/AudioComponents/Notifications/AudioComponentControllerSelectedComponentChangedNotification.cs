/*
 * Immutable notification telling listeners that a controller has switched to another component. It
 * carries the controller, the Id it held before, which may be null, and the component it has now
 * selected.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Features.AudioComponents.Notifications;

public class AudioComponentControllerSelectedComponentChangedNotification : INotification
{
    public AudioComponentControllerSelectedComponentChangedNotification(IAudioComponentController sender,
                                                                        string? previousAudioComponentId,
                                                                        Contracts.Features.AudioComponents.IAudioComponent currentAudioComponent)
    {
        Sender = sender;
        PreviousAudioComponentId = previousAudioComponentId;
        CurrentAudioComponent = currentAudioComponent;
    }

    public IAudioComponentController Sender { get; }
    public string? PreviousAudioComponentId { get; }
    public Contracts.Features.AudioComponents.IAudioComponent CurrentAudioComponent { get; }
}
