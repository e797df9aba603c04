/*
 * Exposes a BluOS player's volume and mute through ValsaNia's volume interface, fetching the
 * player from the owning component on each call. When no player is available, calls return null or
 * false, or do nothing. Player calls pass through WithErrorHandling, so failures yield a default
 * result and non-channel exceptions mark the component NotConnected. Connect subscribes to the
 * player's volume stream and forwards each change as a notification, and Disconnect disposes that
 * subscription.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// Provides volume and mute control for a BluOS player.
/// The plugin does not use or configure the device's BluOS fixed-volume setting as a safety layer;
/// ValsaNia's configurable dB limits remain the protection against overly loud behaviour.
/// </summary>
public class BluOSVolumeControlCapability : IVolumeControlCapability, IBluOSAudioComponentCapability
{
    private BluOSAudioComponent _bluOSAudioComponent;
    private IDisposable? _volumeChangesSubscription;
    private readonly Lazy<INotificationService> _notificationService;

    public BluOSVolumeControlCapability(
        BluOSAudioComponent bluOSAudioComponent,
        IServiceProvider serviceProvider)
    {
        _bluOSAudioComponent = bluOSAudioComponent;

        // Resolved lazily, so the notification service is first requested when a volume change
        // arrives rather than at construction.
        _notificationService = new Lazy<INotificationService>(() =>
            serviceProvider.GetRequiredService<INotificationService>());
    }

    public string AudioComponentId => _bluOSAudioComponent.Id;

    public ValsaNia.Contracts.Features.AudioComponents.AudioComponentType ComponentType => ValsaNia.Contracts.Features.AudioComponents.AudioComponentType.Amplifier;

    public double MinDecibel => -80.0;
    public double MaxDecibel => 0;

    /// <summary>BluOS uses a 0.5 dB volume grid.</summary>
    public Task<double> GetMinimumVolumeStepDb() => Task.FromResult(0.5);

    public async Task<Volume?> GetVolume()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var client))
            return null;

        // WithErrorHandling returns null on any exception, so a failed read reports no volume.
        var bluVolume = await client.GetVolume().WithErrorHandling(_bluOSAudioComponent);
        return bluVolume != null ? ConvertVolume(bluVolume) : null;
    }

    public async Task<bool> GetIsMuted()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var client))
            return false;

        var bluVolume = await client.GetVolume().WithErrorHandling(_bluOSAudioComponent);
        return bluVolume?.IsMuted ?? false;
    }

    public async Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var client))
        {
            return null;
        }

        // The cap applies only to increases; decreases pass through unchanged. With current -20
        // dB, a maximum of -15 and delta +8, the delta is clipped to 5. At current -14 the delta
        // becomes -1, so no write happens and the current percentage is returned.
        if (maximumVolumeDb is not null && deltaDb > 0)
        {
            var currentVolume = await client.GetVolume().WithErrorHandling(_bluOSAudioComponent);
            if (currentVolume is null)
            {
                return null;
            }

            deltaDb = Math.Min(deltaDb, maximumVolumeDb.Value - currentVolume.Decibel);
            if (deltaDb <= 0)
            {
                return currentVolume.Percentage;
            }
        }

        // Returns the player's result, or null when the call failed.
        return await client.AdjustVolumeDb(deltaDb).WithErrorHandling(_bluOSAudioComponent);
    }

    public async Task ToggleMute()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var client))
            return;

        // Reading the mute state costs a separate request. A failed read counts as unmuted, so the
        // toggle then mutes.
        var isMuted = await GetIsMuted();
        await client.Mute(!isMuted).WithErrorHandling(_bluOSAudioComponent);
    }

    public void Connect()
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var client))
            return;

        // Stream errors go to HandleConnectionError instead of WithErrorHandling.
        _volumeChangesSubscription = client.VolumeChanges.Subscribe(
            volume =>
            {
                _notificationService.Value.Notify(new VolumeChangedNotification(
                    _bluOSAudioComponent, ConvertVolume(volume), volume.IsMuted));
            },
            ex => _bluOSAudioComponent.HandleConnectionError(ex)
        );
    }

    public void Disconnect()
    {
        _volumeChangesSubscription?.Dispose();
        // Clearing the field makes a repeated Disconnect harmless.
        _volumeChangesSubscription = null;
    }

    private Volume ConvertVolume(Blu4Net.Volume bluVolume)
    {
        // The native text keeps both the player's percentage and decibel reading, for example "35%
        // -27.5 dB".
        return new Volume(
            decibel: bluVolume.Decibel,
            isMuted: bluVolume.IsMuted,
            nativeVolume: $"{bluVolume.Percentage}% {bluVolume.Decibel} dB"
        );
    }
}
