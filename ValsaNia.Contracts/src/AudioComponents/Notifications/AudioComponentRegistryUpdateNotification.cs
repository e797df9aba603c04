/*
 * Marker notification with no data; the notification itself is the whole message.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Notifications;

public class AudioComponentRegistryUpdateNotification : INotification;
