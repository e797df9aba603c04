/*
 * Notification carrying the id of a favorite device that was removed.
 */
namespace ValsaNia.Contracts.Features.FavoriteDevices.Notifications;

using ValsaNia.Contracts.Infrastructure.Notifications;

public class FavoriteDeviceRemovedNotification(
    string deviceId
) : INotification
{
    public string DeviceId { get; } = deviceId;
}
