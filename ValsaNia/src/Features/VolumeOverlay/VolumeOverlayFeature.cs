/*
 * Shows the volume overlay window when a volume changes or when a controller switches its selected
 * audio component. The constructor registers the instance with the notification service, and
 * ActivateAsync and DeactivateAsync do nothing, so the handlers stay live for the object's whole
 * lifetime. Each handler passes the component's brand and model to the window and completes
 * synchronously.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.VolumeOverlay.Controls;

namespace ValsaNia.Features.VolumeOverlay;

internal class VolumeOverlayFeature : IFeature,
    INotificationListner<VolumeChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>
{
    private readonly VolumeOverlayWindow _volumeOverlayWindow;

    public string DisplayName { get; } = "Volume overlay window";

    public VolumeOverlayFeature(
        VolumeOverlayWindow volumeOverlayWindow,
        INotificationService notificationService)
    {
        _volumeOverlayWindow = volumeOverlayWindow;
        notificationService.RegisterListener(this, true);
    }

    public Task ActivateAsync() => Task.CompletedTask;
    public Task DeactivateAsync() => Task.CompletedTask;

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        // A null Volume passes a null decibel value through to the window instead of throwing.
        _volumeOverlayWindow.ShowVolume(notification.Volume?.Decibel, notification.IsMuted, notification.AudioComponent.Brand, notification.AudioComponent.Model);
        return Task.CompletedTask;
    }

    public Task HandleNotification(AudioComponentControllerSelectedComponentChangedNotification notification)
    {
        // When the selection is cleared to no component, the overlay is not shown.
        if (notification.CurrentAudioComponent == null)
            return Task.CompletedTask;

        // Every component type other than MusicPlayer is labelled "Amplifier".
        var componentType = notification.Sender.ComponentType == AudioComponentType.MusicPlayer
            ? "Music Player"
            : "Amplifier";
        _volumeOverlayWindow.ShowComponentChanged(componentType, notification.CurrentAudioComponent.Brand, notification.CurrentAudioComponent.Model);
        return Task.CompletedTask;
    }
}
