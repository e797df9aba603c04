/*
 * Notification carrying the component, a Volume and a mute flag; the constructor takes that flag
 * independently of Volume.IsMuted.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;

public class VolumeChangedNotification(
    IAudioComponent audioComponent,
    Volume volume,
    bool isMuted) : INotification
{
    public IAudioComponent AudioComponent { get; } = audioComponent;

    public Volume Volume { get; } = volume;

    public bool IsMuted { get; } = isMuted;
}
