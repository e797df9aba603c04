/*
 * Notification carrying an audio component id together with an array of PlaybackDeviceInfo entries
 * for that component.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;

public class PlaybackDevicesChangedNotification(
    string audioComponentId,
    PlaybackDeviceInfo[] devices) : INotification
{
    public string AudioComponentId { get; } = audioComponentId;

    public PlaybackDeviceInfo[] Devices { get; } = devices;
}
