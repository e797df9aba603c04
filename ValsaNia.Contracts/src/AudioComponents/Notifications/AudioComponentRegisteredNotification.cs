/*
 * Notification wrapping the AudioComponentRegistration it was created with, exposed read-only.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Notifications;

public class AudioComponentRegisteredNotification(AudioComponentRegistration registration) : INotification
{
    public AudioComponentRegistration Registration { get; } = registration;
}
