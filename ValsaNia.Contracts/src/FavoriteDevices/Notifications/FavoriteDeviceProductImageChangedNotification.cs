/*
 * Notification carrying only the id of the favorite device whose product image changed, not the
 * image data.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.FavoriteDevices.Notifications;

public sealed class FavoriteDeviceProductImageChangedNotification(string deviceId) : INotification
{
    public string DeviceId { get; } = deviceId;
}
