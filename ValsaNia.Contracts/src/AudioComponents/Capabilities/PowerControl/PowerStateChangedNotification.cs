/*
 * Notification carrying the audio component object itself, rather than its id, together with a
 * PowerState value.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;

public class PowerStateChangedNotification(
    IAudioComponent audioComponent,
    PowerState powerState) : INotification
{
    public IAudioComponent AudioComponent { get; } = audioComponent;

    public PowerState PowerState { get; } = powerState;
}
