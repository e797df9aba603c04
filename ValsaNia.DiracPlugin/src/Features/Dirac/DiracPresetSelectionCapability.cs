/*
 * Reads and switches the Dirac room-correction preset of a networked device over HTTP on port
 * 11000, and watches for changes made elsewhere. Every read goes through FetchDiracSettings, which
 * parses the device's XML settings and picks out the "eq-dirac" setting; every write goes through
 * SelectPreset. EnableDirac and DisableDirac combine the two and keep _lastNonOffPresetValue so
 * Dirac can be restored to the preset it had before. StartMonitoring runs a 300 ms polling loop
 * that compares the device's active value with _lastKnownActiveValue and raises a change
 * notification. The IDiracProfileCapability members wrap the preset methods.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.Notifications;
using Microsoft.Extensions.Logging;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.Telemetry;

namespace ValsaNia.DiracPlugin.Features.Dirac;

/// <summary>
/// Concrete implementation of <see cref="IDiracPresetSelectionCapability"/> for Dirac Live
/// room correction presets via the device's ALSA settings endpoint.
/// </summary>
/// <param name="audioComponent">The audio component providing network details.</param>
/// <param name="notificationService">Service for raising notifications.</param>
/// <param name="loggerFactory">Logger factory for diagnostics.</param>
/// <param name="usageTelemetry">Aggregate telemetry for profile-selection activity.</param>
internal class DiracPresetSelectionCapability(
    INetworkedAudioComponent audioComponent,
    INotificationService notificationService,
    ILoggerFactory loggerFactory,
    IUsageTelemetry usageTelemetry)
    : IDiracPresetSelectionCapability, IDiracProfileCapability
{
    #region ICapability

    /// <inheritdoc />
    public string AudioComponentId => _audioComponent.Id;

    /// <inheritdoc />
    public AudioComponentType ComponentType => AudioComponentType.Pipeline;

    #endregion // ICapability

    #region IDiracPresetSelectionCapability

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<DiracPreset>> GetPresets()
    {
        // The list never contains the "0" (off) entry because FetchDiracSettings drops it, and it
        // is empty when the device has no eq-dirac setting; HTTP and XML errors propagate to the
        // caller.
        var (presets, _, _) = await FetchDiracSettings(false);
        return presets;
    }

    /// <inheritdoc />
    public async Task<DiracPreset?> GetActivePreset()
    {
        var (presets, _, _) = await FetchDiracSettings(false);
        // Returns null when Dirac is off, because the off entry is not in the list, or when the
        // active value matches no listed preset.
        return presets.FirstOrDefault(p => p.IsActive);
    }

    /// <inheritdoc />
    public async Task SelectPreset(string presetValue)
    {
        var hostname = _audioComponent.Hostname;
        // The value is escaped into the query string, and "0" switches Dirac off.
        var url = $"http://{hostname}:11000/alsa_setting?eq-dirac={Uri.EscapeDataString(presetValue)}";

        try
        {
            var response = await HttpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            // Telemetry records only whether Dirac was turned off or a profile was chosen, never
            // the preset value itself.
            _usageTelemetry.Track(
                "dirac",
                "profile-selected",
                presetValue == "0" ? "off" : "profile");
        }
        catch
        {
            // Any failure, including the 10-second client timeout, is tracked and then rethrown
            // unchanged.
            _usageTelemetry.Track(
                "dirac",
                "profile-selected",
                presetValue == "0" ? "off" : "profile",
                result: "failed");
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsDiracEnabled()
    {
        var (_, activeValue, _) = await FetchDiracSettings(false);
        // A missing setting or a missing value attribute gives null, which counts as disabled.
        return activeValue != null && activeValue != "0";
    }

    /// <inheritdoc />
    public async Task<bool> IsDiracAccessible()
    {
        try
        {
            // This is the only caller that turns on trace logging of the URL and the raw response.
            // An absent eq-dirac setting yields false; network, status or XML errors are logged at
            // debug level and also yield false.
            var (_, _, isAccessible) = await FetchDiracSettings(true);
            return isAccessible;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Dirac settings could not be read");
            return false;
        }
    }

    /// <inheritdoc />
    public async Task EnableDirac()
    {
        var (presets, activeValue, _) = await FetchDiracSettings(false);

        // If Dirac is already on, nothing is sent and no notification is raised.
        if (activeValue != null && activeValue != "0")
            return;

        // Prefer the last non-off preset; fall back to first non-off in the device list
        var previousPreset = _lastNonOffPresetValue
            ?? presets.FirstOrDefault(p => p.Value != "0")?.Value;

        // With no remembered preset and no non-off preset listed, there is nothing to switch to.
        if (previousPreset == null)
            return;

        await SelectPreset(previousPreset);

        // The device is read again instead of assuming the request took effect. For example, when
        // off with "3" remembered, "3" is selected, the re-read reports "3", and both fields
        // become "3", so the poller sees no change and does not notify a second time.
        var newActive = (await FetchDiracSettings(false)).Presets.FirstOrDefault(p => p.IsActive);
        if (newActive != null)
        {
            _lastNonOffPresetValue = newActive.Value;
            _lastKnownActiveValue = newActive.Value;
            await _notificationService.Notify(new DiracActivePresetChangedNotification(AudioComponentId, newActive));
        }
    }

    /// <inheritdoc />
    public async Task DisableDirac()
    {
        var (_, activeValue, _) = await FetchDiracSettings(false);

        if (activeValue == null || activeValue == "0")
            return;

        // Remembered before switching off, so a later EnableDirac can restore this preset.
        _lastNonOffPresetValue = activeValue;
        await SelectPreset("0");

        // Because the off entry is filtered out, the re-read list normally has no active item, so
        // a synthesized Off preset is used.
        var offPreset = (await FetchDiracSettings(false)).Presets.FirstOrDefault(p => p.IsActive)
            ?? new DiracPreset("Off", "0", true);

        // Setting this to "0" keeps the poller from reporting the same change again.
        _lastKnownActiveValue = "0";
        await _notificationService.Notify(new DiracActivePresetChangedNotification(AudioComponentId, offPreset));
    }

    #endregion // IDiracPresetSelectionCapability

    #region Monitoring

    /// <inheritdoc />
    public void StartMonitoring()
    {
        // Any earlier loop is cancelled first, so each instance runs at most one loop; the
        // returned task is discarded because the loop handles its own errors.
        StopMonitoring();
        _pollCts = new CancellationTokenSource();
        _ = PollActivePresetAsync(_pollCts.Token);
    }

    /// <inheritdoc />
    public void StopMonitoring()
    {
        if (_pollCts != null)
        {
            _pollCts.Cancel();
            _pollCts.Dispose();
            _pollCts = null;
        }

        // Clearing this makes the first poll after a restart report the current state.
        _lastKnownActiveValue = null;
    }

    #endregion // Monitoring

    #region Private Methods

    private async Task PollActivePresetAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(300, cancellationToken);

                var (presets, activeValue, _) = await FetchDiracSettings(false);

                // A result fetched after a stop request is discarded; the fetch itself does not
                // take the token.
                if (cancellationToken.IsCancellationRequested)
                    break;

                // A null active value, such as when the setting is missing, is ignored and the
                // last known value is kept.
                if (activeValue != null && activeValue != _lastKnownActiveValue)
                {
                    _lastKnownActiveValue = activeValue;

                    // Track the last non-off preset for smart disable/restore
                    if (activeValue != "0")
                        _lastNonOffPresetValue = activeValue;

                    // If the active value is neither "0" nor a listed preset, no notification is
                    // sent, yet the value is stored, so it is not reported on later polls.
                    var activePreset = presets.FirstOrDefault(p => p.IsActive)
                        ?? (activeValue == "0" ? new DiracPreset("Off", "0", true) : null);

                    if (activePreset != null)
                        await _notificationService.Notify(new DiracActivePresetChangedNotification(AudioComponentId, activePreset));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, normally from Task.Delay, ends the loop; other errors only skip
                // this round and the loop waits and retries.
                break;
            }
            catch
            {
                // Silently ignore errors during polling
            }
        }
    }

    #endregion // Private Methods

    #region IDiracProfileCapability (domain contract)

    /// <inheritdoc />
    async Task<IReadOnlyList<DiracProfile>> IDiracProfileCapability.GetProfiles()
    {
        var presets = await GetPresets().ConfigureAwait(false);
        // Maps each preset to a profile with the same name, value and active flag.
        return presets.Select(p => new DiracProfile(p.Name, p.Value, p.IsActive)).ToList();
    }

    /// <inheritdoc />
    async Task<ValsaNia.Contracts.Features.OperationResult> IDiracProfileCapability.SelectProfile(string profileValue)
    {
        try
        {
            await SelectPreset(profileValue).ConfigureAwait(false);
            return ValsaNia.Contracts.Features.OperationResult.Success();
        }
        catch (Exception ex)
        {
            // Failures become a result carrying the exception message instead of being thrown;
            // SelectPreset has already tracked the failure.
            return ValsaNia.Contracts.Features.OperationResult.Failure(ex.Message);
        }
    }
    #endregion // IDiracProfileCapability

    #region Private Methods

    private async Task<(List<DiracPreset> Presets, string? ActiveValue, bool IsAccessible)> FetchDiracSettings(bool extendedLogging)
    {
        var hostname = _audioComponent.Hostname;
        var url = $"http://{hostname}:11000/Settings?expand=1";
        if(extendedLogging)
        {
            _logger.LogTrace("Fetching Dirac settings from {Url}", url);
        }
        // GetStringAsync throws on a non-success status.
        var response = await HttpClient.GetStringAsync(url);

        var doc = XDocument.Parse(response);
        if(extendedLogging)
        { 
            _logger.LogTrace("Fetched Dirac settings from {Url}:\r\n {response}", url, response);
        }

        var presets = new List<DiracPreset>();
        string? activeValue = null;

        // Takes the first "setting" element anywhere in the document whose id is "eq-dirac".
        var diracSetting = doc.Descendants("setting")
            .FirstOrDefault(s => (string?)s.Attribute("id") == "eq-dirac");

        if (diracSetting == null)
            return (presets, activeValue, false);

        activeValue = (string?)diracSetting.Attribute("value");

        foreach (var valueElement in diracSetting.Elements("value"))
        {
            var displayName = (string?)valueElement.Attribute("displayName");
            var name = (string?)valueElement.Attribute("name");

            // Entries lacking either attribute are skipped.
            if (displayName == null || name == null)
                continue;

            // The device uses "0" as the off name
            if (name == "0")
                continue;

            // For example, value="2" on the setting marks the entry with name="2" as active.
            var isActive = name == activeValue;
            presets.Add(new DiracPreset(displayName, name, isActive));
        }

        return (presets, activeValue, true);
    }

    #endregion // Private Methods

    #region Private Members

    /// <summary>
    /// One static client is shared by all instances, and its 10-second timeout applies to every
    /// request.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly INetworkedAudioComponent _audioComponent = audioComponent;
    private readonly INotificationService _notificationService = notificationService;
    private readonly ILogger _logger = loggerFactory.CreateLogger<DiracPresetSelectionCapability>();
    private readonly IUsageTelemetry _usageTelemetry = usageTelemetry;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Last active value seen by the poller or set by Enable/Disable; null means the next poll
    /// reports whatever is active.
    /// </summary>
    private string? _lastKnownActiveValue;
    /// <summary>
    /// Most recent non-off preset, set by the poller, EnableDirac and DisableDirac, and read by
    /// EnableDirac to restore it.
    /// </summary>
    private string? _lastNonOffPresetValue;

    #endregion // Private Members
}
