/*
 * Exposes Dirac profile selection for a networked NAD amplifier through its Ethernet control
 * protocol. Every read goes through FetchDiracState, which asks for the Main.Dirac value and the
 * profile names in one batched query and builds a preset list from them. Every write goes through
 * SelectPreset, which sets Main.Dirac and records usage telemetry. EnableDirac, DisableDirac and
 * the one-second poll started by StartMonitoring share _lastNonOffPresetValue and
 * _lastKnownActiveValue. They use these so a profile can be restored after Dirac is turned off,
 * and so a change notification is sent when the active value moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.DiracPlugin.Features.Dirac.Notifications;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin.Features.Dirac.NadAvr;

internal class NadAvrDiracPresetSelectionCapability : IDiracPresetSelectionCapability, IDiracProfileCapability
{
    /// <summary>
    /// Profile slots on the device, queried as Dirac1.Name to Dirac3.Name, with preset values "1"
    /// to "3". The value "0" means Dirac is off.
    /// </summary>
    private const int NadDiracProfileCount = 3;

    private readonly INetworkedAudioComponent _audioComponent;
    private readonly INotificationService _notificationService;
    private readonly ILogger<NadAvrDiracPresetSelectionCapability> _logger;
    private readonly NadTelnetClient _client;
    private readonly IUsageTelemetry _usageTelemetry;
    /// <summary>
    /// Cancels the running poll loop; it is null while not monitoring.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Lets EnableDirac return to the profile that was on before Dirac was turned off, not just the
    /// first named one.
    /// </summary>
    private string? _lastNonOffPresetValue;
    /// <summary>
    /// Value the poll loop compares against. Enable and Disable set it themselves, so the loop does
    /// not send a second notification for a change already announced.
    /// </summary>
    private string? _lastKnownActiveValue;

    public NadAvrDiracPresetSelectionCapability(
        INetworkedAudioComponent audioComponent,
        INotificationService notificationService,
        ILoggerFactory loggerFactory,
        IUsageTelemetry usageTelemetry)
    {
        _audioComponent = audioComponent;
        _notificationService = notificationService;
        _logger = loggerFactory.CreateLogger<NadAvrDiracPresetSelectionCapability>();
        _client = new NadTelnetClient(audioComponent.Hostname);
        _usageTelemetry = usageTelemetry;
    }

    public string AudioComponentId => _audioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public async Task<IReadOnlyCollection<DiracPreset>> GetPresets()
    {
        var (presets, _) = await FetchDiracState(extendedLogging: false);
        return presets;
    }

    public async Task<DiracPreset?> GetActivePreset()
    {
        var (presets, _) = await FetchDiracState(extendedLogging: false);
        return presets.FirstOrDefault(p => p.IsActive);
    }

    public async Task SelectPreset(string presetValue)
    {
        try
        {
            await _client.SetAsync("Main.Dirac", presetValue);
            // Telemetry only tells "off" (value "0") apart from any other profile value.
            _usageTelemetry.Track("dirac", "profile-selected",
                presetValue == "0" ? "off" : "profile",
                result: "succeeded");
        }
        catch
        {
            // The failure is recorded and the exception is rethrown, so callers of SelectPreset
            // still see it.
            _usageTelemetry.Track("dirac", "profile-selected",
                presetValue == "0" ? "off" : "profile",
                result: "failed");
            throw;
        }
    }

    public async Task<bool> IsDiracEnabled()
    {
        var (_, activeValue) = await FetchDiracState(extendedLogging: false);
        // A null value means the device did not report Main.Dirac, and that counts as disabled.
        return activeValue is not null && activeValue != "0";
    }

    public async Task<bool> IsDiracAccessible()
    {
        try
        {
            // Extended logging is used here. Any exception, such as a connection failure, is
            // reported as not accessible and is not thrown.
            var (_, activeValue) = await FetchDiracState(extendedLogging: true);
            return activeValue is not null;
        }
        catch
        {
            return false;
        }
    }

    public async Task EnableDirac()
    {
        var (presets, activeValue) = await FetchDiracState(extendedLogging: false);
        // Dirac is already on, so nothing is selected and no notification is sent.
        if (activeValue is not null && activeValue != "0")
        {
            return;
        }

        // The remembered value wins. Otherwise the first preset that is not off is used: if Dirac1
        // has a blank name and Dirac2 is named, the target is "2".
        var targetValue = _lastNonOffPresetValue
            ?? presets.FirstOrDefault(p => p.Value != "0")?.Value;
        // The device lists no named profiles, so there is nothing to turn on.
        if (targetValue is null)
        {
            return;
        }

        await SelectPreset(targetValue);

        // Reads again to confirm what the device now reports. If no listed preset is active, the
        // cached values stay as they were and no notification is sent.
        var (updatedPresets, _) = await FetchDiracState(extendedLogging: false);
        var activePreset = updatedPresets.FirstOrDefault(p => p.IsActive);
        if (activePreset is not null)
        {
            _lastNonOffPresetValue = activePreset.Value;
            _lastKnownActiveValue = activePreset.Value;
            await _notificationService.Notify(
                new DiracActivePresetChangedNotification(AudioComponentId, activePreset)
            );
        }
    }

    public async Task DisableDirac()
    {
        var (_, activeValue) = await FetchDiracState(extendedLogging: false);
        if (activeValue is null || activeValue == "0")
        {
            return;
        }

        // Saved before switching off, so EnableDirac can later restore this profile.
        _lastNonOffPresetValue = activeValue;
        await SelectPreset("0");

        var (updatedPresets, _) = await FetchDiracState(extendedLogging: false);
        // FetchDiracState only builds presets "1" to "3", so off is normally stood in by this Off
        // preset.
        var activePreset =
            updatedPresets.FirstOrDefault(p => p.IsActive) ?? new DiracPreset("Off", "0", isActive: true);
        _lastKnownActiveValue = "0";
        await _notificationService.Notify(
            new DiracActivePresetChangedNotification(AudioComponentId, activePreset)
        );
    }

    public void StartMonitoring()
    {
        // Stopping first keeps a single loop running. It also clears _lastKnownActiveValue, so the
        // first poll reports the current state.
        StopMonitoring();
        _pollCts = new CancellationTokenSource();
        // Not awaited; the loop handles its own exceptions.
        _ = PollActivePresetAsync(_pollCts.Token);
    }

    public void StopMonitoring()
    {
        if (_pollCts is not null)
        {
            _pollCts.Cancel();
            _pollCts.Dispose();
            _pollCts = null;
        }
        _lastKnownActiveValue = null;
    }

    private async Task PollActivePresetAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancelling during the delay throws OperationCanceledException, which ends the
                // loop below.
                await Task.Delay(1000, cancellationToken);
                var (presets, activeValue) = await FetchDiracState(extendedLogging: false);
                // The query may be slow, so this check keeps a stopped monitor from sending a
                // notification.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (activeValue is not null && activeValue != _lastKnownActiveValue)
                {
                    _lastKnownActiveValue = activeValue;
                    if (activeValue != "0")
                    {
                        _lastNonOffPresetValue = activeValue;
                    }

                    // A nonzero value with no named preset still updates the cached values, but
                    // sends no notification.
                    var activePreset =
                        presets.FirstOrDefault(p => p.IsActive) ??
                        (activeValue == "0" ? new DiracPreset("Off", "0", isActive: true) : null);
                    if (activePreset is not null)
                    {
                        await _notificationService.Notify(
                            new DiracActivePresetChangedNotification(AudioComponentId, activePreset)
                        );
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Copies each preset's name, value and active flag into a profile.
    /// </summary>
    async Task<IReadOnlyList<DiracProfile>>
        IDiracProfileCapability.GetProfiles()
        => (await GetPresets().ConfigureAwait(false))
           .Select(p =>
               new DiracProfile(
                   p.Name, p.Value, p.IsActive))
           .ToList();

    /// <summary>
    /// Turns a thrown exception into a failure result with its message. Telemetry has already been
    /// recorded by SelectPreset.
    /// </summary>
    async Task<OperationResult>
        IDiracProfileCapability.SelectProfile(string profileValue)
    {
        try
        {
            await SelectPreset(profileValue).ConfigureAwait(false);
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Failure(ex.Message);
        }
    }

    private async Task<(List<DiracPreset> Presets, string? ActiveValue)> FetchDiracState(bool extendedLogging)
    {
        var hostname = _audioComponent.Hostname;
        if (extendedLogging)
        {
            _logger.LogTrace("Querying Dirac state from {Hostname} via NAD Ethernet control protocol", hostname);
        }

        // One batched query: Main.Dirac, then Dirac1.Name to Dirac3.Name.
        var queryKeys = new List<string> { "Main.Dirac" };
        for (var profileIndex = 1; profileIndex <= NadDiracProfileCount; profileIndex++)
        {
            queryKeys.Add($"Dirac{profileIndex.ToString(CultureInfo.InvariantCulture)}.Name");
        }

        var values = await _client.QueryManyAsync(queryKeys);

        if (extendedLogging)
        {
            _logger.LogTrace(
                "Received Dirac state from {Hostname}: {Values}",
                hostname,
                string.Join(", ", values.Select(kv => $"{kv.Key}={kv.Value}")));
        }

        var presets = new List<DiracPreset>();
        // With no active value, it returns an empty list and null. IsDiracAccessible reads that as
        // not accessible.
        if (!values.TryGetValue("Main.Dirac", out var activeValue) || activeValue is null)
        {
            return (presets, null);
        }

        for (var profileIndex = 1; profileIndex <= NadDiracProfileCount; profileIndex++)
        {
            var value = profileIndex.ToString(CultureInfo.InvariantCulture);
            // Slots with a missing or blank name are skipped, so the list can hold fewer than
            // three presets.
            if (!values.TryGetValue($"Dirac{value}.Name", out var presetName) || string.IsNullOrWhiteSpace(presetName))
            {
                continue;
            }

            // The active flag compares strings: an active value of "2" marks the preset built from
            // Dirac2.Name.
            presets.Add(new DiracPreset(presetName, value, value == activeValue));
        }

        return (presets, activeValue);
    }
}
