/*
 * Marker notification with no data, signalling that the application has started.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.ApplicationFeatures.Notifications;

public class ApplicationStartedNotification : INotification
{
}
