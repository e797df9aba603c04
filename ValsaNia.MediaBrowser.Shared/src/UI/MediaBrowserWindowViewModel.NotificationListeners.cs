using System;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Presentation;

namespace ValsaNia.Features.MediaBrowser.UI;

internal partial class MediaBrowserWindowViewModel<TImage, TBrush> : BaseViewModel, IDisposable,
    INotificationListner<AudioComponentStatusChangedNotification>, INotificationListner,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
    where TImage : class
    where TBrush : class
{
}
