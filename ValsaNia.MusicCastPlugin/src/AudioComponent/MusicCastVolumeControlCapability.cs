/*
 * Exposes a MusicCast device's main-zone volume and mute on a fixed -80 to 0 dB scale, mapping raw
 * device levels linearly onto it. The raw range comes from getFeatures when it offers a valid
 * volume range, otherwise from the maximum reported by the zone status. GetVolume caches the raw
 * level and mute flag; AdjustVolumeDb and ToggleMute work from that cache, write to the device,
 * update the cache only on success and publish a VolumeChangedNotification. AdjustVolumeDb returns
 * null until the raw level has been cached. Connect re-reads and republishes volume on every
 * main-status event until Disconnect disposes the subscription.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient;
using ValsaNia.MusicCastClient.Events;
using ValsaNia.MusicCastClient.Models;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// MusicCast implementation of <see cref="IVolumeControlCapability"/>.
/// </summary>
public class
    MusicCastVolumeControlCapability(
        MusicCastAudioComponent musicCastAudioComponent,
        INotificationService notificationService)
    : IVolumeControlCapability, IMusicCastAudioComponentCapability
{
    /// <summary>
    /// The minimum stays 0 unless getFeatures supplies a range; the maximum stays null until either
    /// getFeatures or a zone status read provides it.
    /// </summary>
    private int _minVolume;
    private int? _maxVolume;
    private int _rawVolumeStep = 1;
    private int? _cachedRawVolume;
    private bool _cachedIsMuted;
    /// <summary>
    /// Once true, getFeatures is not called again and zone status reads no longer overwrite the
    /// maximum.
    /// </summary>
    private bool _rangeLoaded;
    /// <summary>
    /// Held so Disconnect can stop the event handling started by Connect.
    /// </summary>
    private IDisposable? _statusChangedSubscription;

    public string AudioComponentId => musicCastAudioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.VolumeController;

    /// <summary>
    /// The minimum volume in decibels. Returns -80.0.
    /// </summary>
    public double MinDecibel => -80.0;

    /// <summary>
    /// The maximum volume in decibels. Returns 0.0.
    /// </summary>
    public double MaxDecibel => 0.0;

    /// <summary>
    /// Converts the raw device volume to a decibel value linearly mapped to
    /// [<see cref="MinDecibel"/>, <see cref="MaxDecibel"/>]. Returns
    /// <see cref="MinDecibel"/> while the raw range is unknown.
    /// </summary>
    private double RawVolumeToDecibel(int rawVolume)
    {
        // Guards against a zero or negative span, which would divide by zero or invert the scale.
        if (!_maxVolume.HasValue || _maxVolume.Value <= _minVolume)
            return MinDecibel;
        // For example, range 0..160 and raw 80 gives fraction 0.5, so -80 + 0.5 × 80 = -40 dB.
        var fraction = (double)(rawVolume - _minVolume) / (_maxVolume.Value - _minVolume);
        return MinDecibel + fraction * (MaxDecibel - MinDecibel);
    }

    /// <summary>
    /// Loads the device's advertised volume range from <c>getFeatures</c>
    /// (<c>range_step</c> supplies min/max/step). Does nothing once a range
    /// has been loaded; on failure the range stays unknown and the maximum
    /// reported by <c>getStatus</c> is used instead.
    /// </summary>
    private async Task EnsureVolumeRangeLoadedAsync()
    {
        if (_rangeLoaded || musicCastAudioComponent.MusicCastClient == null)
            return;

        try
        {
            var features = await musicCastAudioComponent.MusicCastClient.GetFeaturesAsync().ConfigureAwait(false);
            // A null anywhere in this chain leaves the range unknown without throwing.
            var mainZone = features?.Zone?.FirstOrDefault(z => z.Id == "main");
            var volumeRange = mainZone?.RangeStep?.FirstOrDefault(r => r.Id == "volume");
            // A range without positive span is ignored and the flag stays false, so the next call
            // tries getFeatures again.
            if (volumeRange != null && volumeRange.Max > volumeRange.Min)
            {
                _minVolume = (int)Math.Round(volumeRange.Min);
                _maxVolume = (int)Math.Round(volumeRange.Max);
                // The step is rounded and kept at least 1. A non-positive step becomes 1, and a
                // step of 0.5 rounds to 0 before being raised to 1.
                _rawVolumeStep = volumeRange.Step > 0 ? Math.Max(1, (int)Math.Round(volumeRange.Step)) : 1;
                _rangeLoaded = true;
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed and the flag stays false, so later calls retry
            // getFeatures.
            musicCastAudioComponent.Logger.LogWarning(ex, "Failed to read MusicCast volume range from getFeatures for {Id}; falling back to getStatus.", musicCastAudioComponent.Id);
        }
    }

    /// <summary>
    /// Returns the minimum volume step in decibels.
    /// </summary>
    public async Task<double> GetMinimumVolumeStepDb()
    {
        await EnsureVolumeRangeLoadedAsync().ConfigureAwait(false);
        // A zone status read may fill the maximum when getFeatures gave none.
        if (!_maxVolume.HasValue)
            await GetVolume().ConfigureAwait(false);
        // With range 0..160 and step 1 this gives 80 / 160 × 1 = 0.5 dB. If no range is known, it
        // is 0.5 dB per step.
        return DbPerRawUnit * _rawVolumeStep;
    }

    /// <summary>
    /// Computes the decibel-per-raw-unit ratio from the known raw volume range,
    /// or 0.5 while that range is unknown.
    /// </summary>
    private double DbPerRawUnit
    {
        get
        {
            if (!_maxVolume.HasValue || _maxVolume.Value <= _minVolume)
                return 0.5;
            // For example, range 0..160 gives 80 dB / 160 = 0.5 dB per raw unit.
            return (MaxDecibel - MinDecibel) / (_maxVolume.Value - _minVolume);
        }
    }

    public async Task<Volume?> GetVolume()
    {
        if (musicCastAudioComponent.MusicCastClient == null)
            return null;

        try
        {
            await EnsureVolumeRangeLoadedAsync().ConfigureAwait(false);
            
            var client = musicCastAudioComponent.MusicCastClient;
            // The client is read again after the await above and may have become null in between.
            if (client is null) return null;
            // If no status comes back, the method falls through to return null.
            var zoneStatus = await client.GetZoneStatusAsync().WithErrorHandling(musicCastAudioComponent, (ZoneStatus?)null).ConfigureAwait(false);
            if (zoneStatus is not null)
            {
                _cachedRawVolume = zoneStatus.Volume;
                _cachedIsMuted = zoneStatus.Mute;
                // Update max raw volume from the device if not known via getFeatures
                if (!_rangeLoaded && zoneStatus.MaxVolume > 0)
                    _maxVolume = zoneStatus.MaxVolume;
                // The label shows raw level over maximum, such as "80/160".
                return new Volume(
                    RawVolumeToDecibel(zoneStatus.Volume),
                    _cachedIsMuted,
                    $"{zoneStatus.Volume}/{_maxVolume}"
                );
            }
        }
        catch (Exception ex)
        {
            musicCastAudioComponent.Logger.LogError(ex, "Failed to read volume for MusicCast device {Id}.", musicCastAudioComponent.Id);
        }
        return null;
    }

    /// <summary>
    /// Returns the resulting level as a percentage of the raw range, or null when there is no
    /// client, the level or range is unknown, or the write fails.
    /// </summary>
    public async Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb)
    {
        if (musicCastAudioComponent.MusicCastClient == null)
            return null;

        await EnsureVolumeRangeLoadedAsync().ConfigureAwait(false);

        // Only GetVolume or an earlier successful adjustment fills this cache, so volume must be
        // read first.
        if (!_cachedRawVolume.HasValue)
            return null; 

        if (!_maxVolume.HasValue)
            return null;

        try
        {
            // Cap the increase so the volume does not exceed the maximum
            if (maximumVolumeDb.HasValue && deltaDb > 0)
            {
                var currentDecibel = RawVolumeToDecibel(_cachedRawVolume.Value);
                deltaDb = Math.Min(deltaDb, maximumVolumeDb.Value - currentDecibel);
                // With the current level at -20 dB, a -10 dB ceiling and a +15 dB request, the
                // delta is capped to +10. At or above the ceiling the delta is not positive, so
                // the current percentage is returned without a write.
                if (deltaDb <= 0)
                    return (int)Math.Round(
                        (_cachedRawVolume.Value - _minVolume) * 100.0 / (_maxVolume.Value - _minVolume));
            }

            // Convert delta dB → raw volume steps
            var deltaRaw = (int)Math.Round(deltaDb / DbPerRawUnit);
            // Snaps the raw delta to the device step. For example, +3 dB at 0.5 dB per unit is 6
            // raw units; with step 5 that gives round(1.2) × 5 = 5.
            if (_rawVolumeStep > 1)
                deltaRaw = (int)Math.Round((double)deltaRaw / _rawVolumeStep) * _rawVolumeStep;
            // A nonzero request still moves one step. For example, +0.1 dB gives round(0.2) = 0
            // raw units, which becomes +step.
            if (deltaRaw == 0 && Math.Abs(deltaDb) > double.Epsilon)
                deltaRaw = deltaDb > 0 ? _rawVolumeStep : -_rawVolumeStep;

            // Clamp to the device range
            var newVolume = Math.Clamp(_cachedRawVolume.Value + deltaRaw, _minVolume, _maxVolume.Value);

            // Clamping at a range edge can leave the level unchanged, so the device write and
            // notification are skipped.
            if (newVolume == _cachedRawVolume.Value)
                return (int)Math.Round(
                    (newVolume - _minVolume) * 100.0 / (_maxVolume.Value - _minVolume));

            var result = await musicCastAudioComponent.MusicCastClient
                .SetVolumeAsync(newVolume).WithErrorHandling(musicCastAudioComponent).ConfigureAwait(false);
                
            // On failure the cache keeps the old level and no notification is sent.
            if (!result)
                return null;

            _cachedRawVolume = newVolume;
            var newDecibel = RawVolumeToDecibel(_cachedRawVolume.Value);

            var volume = new Volume(
                    newDecibel,
                    _cachedIsMuted,
                    $"{_cachedRawVolume.Value}/{_maxVolume}"
                );

            await notificationService.Notify(new VolumeChangedNotification(musicCastAudioComponent, volume, _cachedIsMuted));
            // For example, raw 120 in range 0..160 gives 75.
            return (int)Math.Round(
                (_cachedRawVolume.Value - _minVolume) * 100.0 / (_maxVolume.Value - _minVolume));
        }
        catch (Exception ex)
        {
            musicCastAudioComponent.Logger.LogError(ex,
                "Failed to adjust volume for MusicCast device {Id}.",
                musicCastAudioComponent.Id);
            return null;
        }
    }

    public async Task ToggleMute()
    {
        if (musicCastAudioComponent.MusicCastClient == null)
            return;

        try
        {
            // The new state comes from the cached mute flag, which GetVolume refreshes from the
            // device.
            var newMuteState = !_cachedIsMuted;
            var result = await musicCastAudioComponent.MusicCastClient
                .SetMuteAsync(newMuteState).WithErrorHandling(musicCastAudioComponent).ConfigureAwait(false);

            if (!result)
                return;

            _cachedIsMuted = newMuteState;

            // Without a cached raw level the notification carries no volume but still reports the
            // new mute state.
            var volume = _cachedRawVolume.HasValue
                ? new Volume(
                    RawVolumeToDecibel(_cachedRawVolume.Value),
                    _cachedIsMuted,
                    $"{_cachedRawVolume.Value}/{_maxVolume}") 
                : null;

            await notificationService.Notify(new VolumeChangedNotification(musicCastAudioComponent, volume, _cachedIsMuted));
        }
        catch (Exception ex)
        {
            musicCastAudioComponent.Logger.LogError(ex,
                "Failed to toggle mute for MusicCast device {Id}.",
                musicCastAudioComponent.Id);
        }
    }

    public void Connect()
    {
        // Subscribe to main zone status updates from the MusicCast device
        // to push volume changes proactively
        if (musicCastAudioComponent.MusicCastClient == null)
            return;

        // Every main-status event triggers GetVolume, which refreshes both cached values before
        // the notification is published.
        _statusChangedSubscription = musicCastAudioComponent.MusicCastClient.Events
            .Where(e => e.MainStatusUpdated)
            .Subscribe(async _ =>
            {
                var volume = await GetVolume().ConfigureAwait(false);

                // GetVolume returns null on any failure, so no notification goes out for that
                // event.
                if (volume != null)
                {
                    try
                    {
                        await notificationService.Notify(new VolumeChangedNotification(musicCastAudioComponent, volume, _cachedIsMuted));
                    }
                    catch (Exception ex)
                    {
                        musicCastAudioComponent.Logger.LogError(ex, "Failed to publish volume change for MusicCast device {Id}.", musicCastAudioComponent.Id);
                    }
                }
            });
    }
    public void Disconnect()
    {
        _statusChangedSubscription?.Dispose();
        // Clearing the field makes a repeated Disconnect do nothing.
        _statusChangedSubscription = null;
    }

}
