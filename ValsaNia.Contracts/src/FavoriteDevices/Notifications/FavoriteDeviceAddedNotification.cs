/*
 * Notification carrying the id of a favorite device that was added.
 */
namespace ValsaNia.Contracts.Features.FavoriteDevices.Notifications;

using ValsaNia.Contracts.Infrastructure.Notifications;

public class FavoriteDeviceAddedNotification(
    string deviceId
) : INotification
{
    public string DeviceId { get; } = deviceId;
}
