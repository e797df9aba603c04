/*
 * Exposes a MusicCast speaker's volume and mute as a volume-control capability, converting between
 * the speaker's raw integer volume and a fixed decibel scale. The raw range comes from the main
 * zone's "volume" entry in getFeatures when available, otherwise the upper bound comes from the
 * zone status's MaxVolume. Raw volume and mute are cached from status reads and after commands the
 * speaker accepts, and those caches drive later conversions and adjustments. Commands go through
 * WithErrorHandling, which turns failures into false or a default so callers notify only on
 * success. Connect subscribes to main-status events to re-read and publish the volume, and
 * Disconnect ends that subscription.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient.Events;
using ValsaNia.MusicCastClient.Models;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// Awaits a MusicCast call and logs any failure at trace level, returning a fallback result instead of
/// throwing.
/// </summary>
internal static class MusicCastTaskExtensions
{
    /// <summary>
    /// Returns true when the task completes and false when it throws; every exception is swallowed
    /// after a trace log, so callers branch on the result instead of catching.
    /// </summary>
    public static async Task<bool> WithErrorHandling(
        this Task task,
        MusicCastAudioComponent audioComponent)
    {
        try
        {
            await task.ConfigureAwait(false);
            return true;
        }
        catch (ValsaNia.MusicCastClient.MusicCastApiException e)
        {
            // The speaker rejected a well-formed command; expected for command ranges the speaker does
            // not support.
            audioComponent.Logger.LogTrace(
                e,
                "MusicCast device {Id} rejected a command (response_code {ResponseCode} for '{Endpoint}').",
                audioComponent.Id,
                e.ResponseCode,
                e.Endpoint);
        }
        catch (Exception e)
        {
            // Any other exception is also logged only at trace level, so neither kind reaches the
            // caller.
            audioComponent.Logger.LogTrace(e, "MusicCast operation failed for device {Id}.", audioComponent.Id);
        }

        return false;
    }

    /// <summary>
    /// Returns the task's result, or defaultValue when it throws; for reference types that default
    /// is null, which is how GetVolume detects a failed status read.
    /// </summary>
    public static async Task<T> WithErrorHandling<T>(
        this Task<T> task,
        MusicCastAudioComponent audioComponent,
        T defaultValue = default)
    {
        try
        {
            return await task.ConfigureAwait(false);
        }
        catch (ValsaNia.MusicCastClient.MusicCastApiException e)
        {
            audioComponent.Logger.LogTrace(
                e,
                "MusicCast device {Id} rejected a command (response_code {ResponseCode} for '{Endpoint}').",
                audioComponent.Id,
                e.ResponseCode,
                e.Endpoint);
        }
        catch (Exception e)
        {
            audioComponent.Logger.LogTrace(e, "MusicCast operation failed for device {Id}.", audioComponent.Id);
        }

        return defaultValue;
    }
}

/// <summary>
/// Capability of a <see cref="MusicCastAudioComponent"/> that is connected to and disconnected from the
/// device.
/// </summary>
public interface IMusicCastAudioComponentCapability
{
    void Connect();
    void Disconnect();
}

/// <summary>
/// Keeps per-speaker caches of range, volume and mute shared by all methods, so GetVolume must
/// succeed once before AdjustVolumeDb can act.
/// </summary>
public class MusicCastVolumeControlCapability
        (MusicCastAudioComponent musicCastAudioComponent, INotificationService notificationService)
    : ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.IVolumeControlCapability,
        IMusicCastAudioComponentCapability
{
    private MusicCastAudioComponent _musicCastAudioComponent = musicCastAudioComponent;
    private INotificationService _notificationService = notificationService;

    /// <summary>
    /// Null until a status read succeeds; AdjustVolumeDb returns null while it is null.
    /// </summary>
    private int? _cachedRawVolume;
    private int _minVolume;
    /// <summary>
    /// Null until getFeatures or a status with positive MaxVolume supplies it; _minVolume stays 0
    /// unless getFeatures gives a range.
    /// </summary>
    private int? _maxVolume;
    private int _rawVolumeStep = 1;
    /// <summary>
    /// Set only by a usable getFeatures range; once true, getFeatures is not queried again and the
    /// status's MaxVolume no longer overrides _maxVolume.
    /// </summary>
    private bool _rangeLoaded;
    /// <summary>
    /// Starts false, so the first ToggleMute sends mute=true unless a status read has refreshed it.
    /// </summary>
    private bool _cachedIsMuted;
    private IDisposable? _statusChangedSubscription;

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public double MinDecibel => -80;

    public double MaxDecibel => 0;

    /// <summary>
    /// Decibels per raw unit over the fixed span: range 0..160 gives 80/160 = 0.5; the 0.5 fallback
    /// applies when no valid range is known.
    /// </summary>
    private double DbPerRawUnit
    {
        get
        {
            if (!_maxVolume.HasValue || _maxVolume.Value <= _minVolume)
            {
                return 0.5;
            }

            return (MaxDecibel - MinDecibel) / (_maxVolume.Value - _minVolume);
        }
    }

    /// <summary>
    /// Linear map: with range 0..160, raw 80 normalizes to 0.5 and gives -80 + 0.5*80 = -40 dB;
    /// without a valid range every value maps to MinDecibel.
    /// </summary>
    private double RawVolumeToDecibel(int rawVolume)
    {
        if (!_maxVolume.HasValue || _maxVolume.Value <= _minVolume)
        {
            return MinDecibel;
        }

        var normalized = (double)(rawVolume - _minVolume) / (_maxVolume.Value - _minVolume);

        return MinDecibel + normalized * (MaxDecibel - MinDecibel);
    }

    /// <summary>
    /// When the "main" zone or "volume" entry is missing or Max &lt;= Min, _rangeLoaded stays
    /// false, so the next call queries again, yet the failure counter is still reset.
    /// </summary>
    private async Task EnsureVolumeRangeLoadedAsync()
    {
        if (_rangeLoaded || _musicCastAudioComponent.MusicCastClient == null)
        {
            return;
        }

        try
        {
            var features = await _musicCastAudioComponent.MusicCastClient.GetFeaturesAsync().ConfigureAwait(false);
            var volumeRange = features?.Zone?.FirstOrDefault(z => z.Id == "main")?.RangeStep?
                .FirstOrDefault(r => r.Id == "volume");
            if (volumeRange != null && volumeRange.Max > volumeRange.Min)
            {
                _minVolume = (int)Math.Round(volumeRange.Min);
                _maxVolume = (int)Math.Round(volumeRange.Max);
                // A step of 2.4 becomes 2; a step of 0.5 rounds to 0 under banker's rounding and
                // Max lifts it to 1; a non-positive step becomes 1.
                _rawVolumeStep = volumeRange.Step > 0 ? Math.Max(1, (int)Math.Round(volumeRange.Step)) : 1;
                _rangeLoaded = true;
            }

            _musicCastAudioComponent.Failures.Reset("EnsureVolumeRangeLoadedAsync");
        }
        catch (Exception e)
        {
            // The exception is reported and not rethrown; GetVolume then falls back to the
            // status's MaxVolume.
            _musicCastAudioComponent.Failures.Report(
                "EnsureVolumeRangeLoadedAsync",
                e,
                LogLevel.Warning,
                "Failed to read MusicCast volume range from getFeatures for {Id}; falling back to getStatus.",
                _musicCastAudioComponent.Id);
        }
    }

    /// <summary>
    /// If the range load left no maximum, a status read may set it from MaxVolume; the result is dB
    /// per unit times the raw step, e.g. 0..160 with step 2 gives 1 dB.
    /// </summary>
    public async Task<double> GetMinimumVolumeStepDb()
    {
        await EnsureVolumeRangeLoadedAsync().ConfigureAwait(false);
        if (!_maxVolume.HasValue)
        {
            await GetVolume().ConfigureAwait(false);
        }

        return DbPerRawUnit * _rawVolumeStep;
    }

    public async Task<ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.Volume?>
        GetVolume()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
        {
            return null;
        }

        try
        {
            await EnsureVolumeRangeLoadedAsync().ConfigureAwait(false);
            var client = _musicCastAudioComponent.MusicCastClient;
            // The client is read again after the await and checked, so a client that became null
            // during the range load is not used.
            if (client == null)
            {
                return null;
            }

            // A failed read yields null and falls through to return null without reporting or
            // resetting the failure counter.
            var status = await client.GetZoneStatusAsync().WithErrorHandling(_musicCastAudioComponent).ConfigureAwait(false);
            if (status != null)
            {
                _cachedRawVolume = status.Volume;
                _cachedIsMuted = status.Mute;
                // Without a range from getFeatures, take the upper bound from the status.
                if (!_rangeLoaded && status.MaxVolume > 0)
                {
                    _maxVolume = status.MaxVolume;
                }

                // The label shows raw over max, e.g. "80/160"; a null maximum renders as "80/".
                var volume = new ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.
                    Volume(RawVolumeToDecibel(status.Volume), _cachedIsMuted, $"{status.Volume}/{_maxVolume}");

                _musicCastAudioComponent.Failures.Reset("GetVolume");

                return volume;
            }
        }
        catch (Exception e)
        {
            _musicCastAudioComponent.Failures.Report("GetVolume", e, LogLevel.Error, "Failed to read volume for MusicCast device {Id}.", _musicCastAudioComponent.Id);
        }

        return null;
    }

    /// <summary>
    /// Returns the resulting position as a percentage of the raw range, or null when the client,
    /// cached volume or maximum is missing or the speaker rejects the command.
    /// </summary>
    public async Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb)
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
        {
            return null;
        }

        await EnsureVolumeRangeLoadedAsync().ConfigureAwait(false);

        if (_cachedRawVolume == null)
        {
            return null;
        }

        if (!_maxVolume.HasValue)
        {
            return null;
        }

        // If the current volume is above the requested maximum, no increase is allowed: return the
        // current percentage unchanged. The percentage follows _minVolume so it matches
        // RawVolumeToDecibel's normalisation.
        try
        {
            // Only increases are capped: current -30 dB, maximum -20 dB and delta +15 reduce the
            // delta to 10.
            if (maximumVolumeDb != null && deltaDb > 0)
            {
                var currentDb = RawVolumeToDecibel(_cachedRawVolume.Value);
                deltaDb = Math.Min(deltaDb, maximumVolumeDb.Value - currentDb);
                if (deltaDb <= 0)
                {
                    return (int)Math.Round((_cachedRawVolume.Value - _minVolume) * 100.0 /
                                           (_maxVolume.Value - _minVolume));
                }
            }

            // With 0.5 dB per unit, a 10 dB delta becomes 20 raw units.
            var rawDelta = (int)Math.Round(deltaDb / DbPerRawUnit);

            // Snap to a multiple of the speaker's own step so the clamped value is one the device accepts.
            if (_rawVolumeStep > 1)
            {
                // rawDelta 5 with step 2 gives 2.5, which rounds to 2, so the delta becomes 4.
                rawDelta = (int)Math.Round(rawDelta / (double)_rawVolumeStep) * _rawVolumeStep;
            }

            // A non-zero request that rounds to zero still moves one step in its direction, so
            // small nudges are not lost.
            if (rawDelta == 0 && Math.Abs(deltaDb) > double.Epsilon)
            {
                rawDelta = deltaDb > 0 ? _rawVolumeStep : -_rawVolumeStep;
            }

            // Clamping keeps the value within the range; at the boundary the value is unchanged
            // and the percentage is returned without sending.
            var newVolume = Math.Clamp(_cachedRawVolume.Value + rawDelta, _minVolume, _maxVolume.Value);

            if (newVolume == _cachedRawVolume.Value)
            {
                // Already at the requested boundary: nothing to send.
                return (int)Math.Round((newVolume - _minVolume) * 100.0 / (_maxVolume.Value - _minVolume));
            }

            // Only notify and reset once the speaker has accepted the command.
            if (!await _musicCastAudioComponent.MusicCastClient.SetVolumeAsync(newVolume).WithErrorHandling(_musicCastAudioComponent)
                    .ConfigureAwait(false))
            {
                return null;
            }

            // The cache changes only after acceptance; e.g. raw 80 in 0..160 is reported as 50
            // percent.
            _cachedRawVolume = newVolume;

            var volume = new ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.
                Volume(RawVolumeToDecibel(_cachedRawVolume.Value), _cachedIsMuted, $"{_cachedRawVolume.Value}/{_maxVolume}");

            // If Notify throws, the catch reports it and returns null although the new volume is
            // already cached.
            await _notificationService.Notify(new ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.VolumeChangedNotification(
                _musicCastAudioComponent, volume, _cachedIsMuted));

            _musicCastAudioComponent.Failures.Reset("AdjustVolumeDb");

            return (int)Math.Round((_cachedRawVolume.Value - _minVolume) * 100.0 / (_maxVolume.Value - _minVolume));
        }
        catch (Exception e)
        {
            _musicCastAudioComponent.Failures.Report(
                "AdjustVolumeDb",
                e,
                LogLevel.Error,
                "Failed to adjust volume for MusicCast device {Id}.",
                _musicCastAudioComponent.Id);

            return null;
        }
    }

    /// <summary>
    /// Flips the cached mute state instead of reading the device; on rejection nothing changes or
    /// is notified, and the notified volume is null when no volume has been read yet.
    /// </summary>
    public async Task ToggleMute()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
        {
            return;
        }

        try
        {
            var newMuteState = !_cachedIsMuted;
            if (!await _musicCastAudioComponent.MusicCastClient.SetMuteAsync(newMuteState).WithErrorHandling(_musicCastAudioComponent)
                    .ConfigureAwait(false))
            {
                return;
            }

            _cachedIsMuted = newMuteState;
            var volume = _cachedRawVolume.HasValue
                ? new ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.
                    Volume(RawVolumeToDecibel(_cachedRawVolume.Value), _cachedIsMuted, $"{_cachedRawVolume.Value}/{_maxVolume}")
                : null;

            await _notificationService.Notify(
                      new ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.
                          VolumeChangedNotification(_musicCastAudioComponent, volume, _cachedIsMuted));

            _musicCastAudioComponent.Failures.Reset("ToggleMute");
        }
        catch (Exception e)
        {
            _musicCastAudioComponent.Failures.Report(
                "ToggleMute",
                e,
                LogLevel.Error,
                "Failed to toggle mute for MusicCast device {Id}.",
                _musicCastAudioComponent.Id);
        }
    }

    /// <summary>
    /// Each main-status event triggers GetVolume, refreshing both caches before publishing; without
    /// a client nothing is subscribed, so Connect must be called again later.
    /// </summary>
    public void Connect()
    {
        if (_musicCastAudioComponent.MusicCastClient == null)
        {
            return;
        }

        _statusChangedSubscription = _musicCastAudioComponent.MusicCastClient.Events
            .Where(e => e.MainStatusUpdated)
            .Subscribe(async _ =>
            {
                // GetVolume handles its own exceptions and returns null, in which case nothing is
                // published.
                var volume = await GetVolume().ConfigureAwait(false);
                if (volume != null)
                {
                    try
                    {
                        await _notificationService.Notify(
                                new ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl.
                                    VolumeChangedNotification(_musicCastAudioComponent, volume, _cachedIsMuted));
                    }
                    catch (Exception e)
                    {
                        _musicCastAudioComponent.Failures.Report(
                            "StatusChanged",
                            e,
                            LogLevel.Error,
                            "Failed to publish volume change for MusicCast device {Id}.",
                            _musicCastAudioComponent.Id);
                    }
                }
            });
    }

    /// <summary>
    /// Calling this before Connect or twice does nothing more, since the field is null-checked and
    /// cleared.
    /// </summary>
    public void Disconnect()
    {
        _statusChangedSubscription?.Dispose();
        _statusChangedSubscription = null;
    }
}
