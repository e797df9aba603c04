namespace ValsaNia.Contracts.Infrastructure.Notifications;

/// <summary>
/// Non-generic base of every notification listener, so listeners of any notification type can be
/// registered with the notification service.
/// </summary>
public interface INotificationListner
{
}
