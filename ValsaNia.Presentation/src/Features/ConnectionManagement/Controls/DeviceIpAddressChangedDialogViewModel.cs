/*
 * Shows the devices whose IP addresses changed, each with a live connection status. The
 * constructor builds one item per change and seeds its status from the matching active component,
 * or NotConnected when none matches. It then registers for status-change notifications, which find
 * the item by device id and update it. The instance stays registered until Dispose unregisters it,
 * so the owner must dispose it when the dialog closes.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.ConnectionManagement.Services;

namespace ValsaNia.Features.ConnectionManagement.Controls;

public sealed class DeviceIpAddressChangedDialogViewModel
    : INotificationListner<AudioComponentStatusChangedNotification>, IDisposable
{
    private readonly INotificationService _notificationService;

    public ObservableCollection<DeviceIpAddressChangedItem> Devices { get; }
    public string SummaryText { get; }

    public DeviceIpAddressChangedDialogViewModel(
        IReadOnlyCollection<DeviceIpAddressChange> changes,
        IAudioComponentManager audioComponentManager,
        INotificationService notificationService)
    {
        _notificationService = notificationService;

        IAudioComponent[] activeComponents = audioComponentManager.ActiveComponents;
        Devices = new ObservableCollection<DeviceIpAddressChangedItem>(
            changes.Select(change => new DeviceIpAddressChangedItem(
                change,
                activeComponents.FirstOrDefault(component => component.Id == change.Device.Id)?.Status
                    ?? AudioComponentStatus.NotConnected)));

        // The wording depends only on the number of changes; zero changes falls to the plural form
        // and gives "0 devices received new IP addresses".
        SummaryText = changes.Count == 1
            ? "A device received a new IP address. Its saved favorite was updated automatically, and any in-progress connection was restarted."
            : $"{changes.Count} devices received new IP addresses. Their saved favorites were updated automatically, and any in-progress connections were restarted.";

        _notificationService.RegisterListener(this, distpatchOnMainThread: true);

        // Runs after registration, so a status that changed between the first snapshot and
        // registering is still picked up; components with no matching item are ignored.
        foreach (IAudioComponent component in audioComponentManager.ActiveComponents)
        {
            Devices.FirstOrDefault(device => device.Id == component.Id)?.UpdateStatus(component.Status);
        }
    }

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        Devices.FirstOrDefault(device => device.Id == notification.AudioComponent.Id)?
            .UpdateStatus(notification.NewStatus);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unregisters when the dialog closes.
    /// </summary>
    public void Dispose()
    {
        _notificationService.UnregisterListener(this);
    }
}
