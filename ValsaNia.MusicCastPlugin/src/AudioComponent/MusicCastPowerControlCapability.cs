/*
 * Reads and sets main-zone power and, once enabled and connected, notifies when status events show
 * the power changed. Reads, writes and Connect all check CapabilityEnabled, which only
 * SetCapabilityEnabled changes, so it must be enabled before Connect or no subscription is made.
 * _cachedPowerState is updated by each read and by each successful set, and the event handler
 * compares against it to report only real changes. Unlike the other capabilities, GetPowerState
 * and SetPower let client exceptions reach the caller; only the event handler catches them.
 */
using System.Reactive.Linq;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PowerControl;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient.Models;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// Network power control. The capability stays disabled until it is switched on through
/// <see cref="SetCapabilityEnabled"/>.
/// </summary>
public class MusicCastPowerControlCapability(
    MusicCastAudioComponent musicCastAudioComponent,
    INotificationService notificationService
)
    : IPowerControlCapability, IMusicCastAudioComponentCapability
{
    private MusicCastAudioComponent _musicCastAudioComponent = musicCastAudioComponent;
    private INotificationService _notificationService = notificationService;
    /// <summary>
    /// Unknown until the first read or successful set.
    /// </summary>
    private PowerState _cachedPowerState = PowerState.Unknown;
    private IDisposable? _statusChangedSubscription;

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public bool CapabilityEnabled { get; private set; }

    public async Task<PowerState> GetPowerState()
    {
        if (_musicCastAudioComponent.MusicCastClient is null || !CapabilityEnabled)
        {
            return PowerState.Unknown;
        }

        ZoneStatus? zoneStatus = await _musicCastAudioComponent.MusicCastClient.GetZoneStatusAsync()
            .WithErrorHandling(_musicCastAudioComponent)
            .ConfigureAwait(false);
        // A null status or an unrecognized value maps to Unknown and still overwrites the cache.
        _cachedPowerState = MapPowerState(zoneStatus?.Power);
        return _cachedPowerState;
    }

    public Task<OperationResult> PowerOn()
    {
        return SetPower("on", PowerState.On);
    }

    public Task<OperationResult> Standby()
    {
        return SetPower("standby", PowerState.Standby);
    }

    public async Task<OperationResult> TogglePower()
    {
        // Only a confirmed On leads to standby. Unknown and Standby both power on. This costs one
        // status read plus one set call.
        return await GetPowerState().ConfigureAwait(false) == PowerState.On
            ? await Standby().ConfigureAwait(false)
            : await PowerOn().ConfigureAwait(false);
    }

    private async Task<OperationResult> SetPower(string power, PowerState resultingState)
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        if (!CapabilityEnabled)
        {
            return OperationResult.Failure("This device does not support MusicCast network power control.");
        }

        bool success = await _musicCastAudioComponent.MusicCastClient.SetPowerAsync(power)
            .WithErrorHandling(_musicCastAudioComponent)
            .ConfigureAwait(false);
        if (!success)
        {
            return OperationResult.Failure("The device rejected the requested power state.");
        }

        // The cache takes the requested state without re-reading the device. A notification goes
        // out on every successful call, even if the device was already in that state; the event
        // handler then sees no difference and stays quiet.
        _cachedPowerState = resultingState;
        await _notificationService.Notify(new PowerStateChangedNotification(_musicCastAudioComponent, resultingState));
        return OperationResult.Success();
    }

    /// <summary>
    /// Matching is case-insensitive, so "ON" maps to On. Null maps to Unknown.
    /// </summary>
    private static PowerState MapPowerState(string? power) => power?.ToLowerInvariant() switch
    {
        "on" => PowerState.On,
        "standby" => PowerState.Standby,
        _ => PowerState.Unknown,
    };

    public void Connect()
    {
        if (_musicCastAudioComponent.MusicCastClient is null || !CapabilityEnabled)
        {
            return;
        }

        _statusChangedSubscription = _musicCastAudioComponent.MusicCastClient.Events
            .Where(e => e.MainStatusUpdated)
            .Subscribe(async _ =>
            {
                try
                {
                    PowerState previous = _cachedPowerState;
                    PowerState current = await GetPowerState().ConfigureAwait(false);
                    // Unknown results are not announced, but they do overwrite the cache. For
                    // example, after On → Unknown (failed read) → On, the second On is announced
                    // again.
                    if (current != PowerState.Unknown && current != previous)
                    {
                        await _notificationService.Notify(new PowerStateChangedNotification(_musicCastAudioComponent, current));
                    }
                }
                catch (Exception)
                {
                    // A failed read or notification is skipped; the next status event tries again.
                }
            });
    }

    public void Disconnect()
    {
        _statusChangedSubscription?.Dispose();
        _statusChangedSubscription = null;
    }

    internal void SetCapabilityEnabled(bool enabled)
    {
        // Disabling after Connect leaves the subscription in place, but GetPowerState then returns
        // Unknown, so the handler sends nothing.
        CapabilityEnabled = enabled;
    }
}
