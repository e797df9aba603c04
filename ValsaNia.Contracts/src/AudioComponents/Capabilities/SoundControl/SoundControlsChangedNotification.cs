/*
 * Notification carrying the audio component object, not just its id, together with an
 * AudioComponentType; both are read-only.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;

public sealed class SoundControlsChangedNotification(
    IAudioComponent audioComponent,
    AudioComponentType componentType) : INotification
{
    public IAudioComponent AudioComponent { get; } = audioComponent;

    public AudioComponentType ComponentType { get; } = componentType;
}
