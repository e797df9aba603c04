/*
 * Listeners register, optionally for main-thread dispatch, and can unregister. Notify publishes a
 * notification asynchronously, and each typed listener handles one notification type.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Infrastructure.Notifications;

public interface INotificationListner<in TNotification> : INotificationListner where TNotification : INotification
{
    Task HandleNotification(TNotification notification);
}

public interface INotificationService
{
    void RegisterListener(INotificationListner listener, bool distpatchOnMainThread = false);

    void UnregisterListener(INotificationListner listener);

    Task Notify(INotification notification);
}
