/*
 * Exposes the inputs a MusicCast device reports as generic sources, tracks which input is active,
 * switches inputs, and sends a change notification when the active input moves. GetInputSources
 * reads the feature list and rebuilds _cachedSources. GetActiveInputSourceId reads zone status
 * into _currentInputSourceId and falls back to the last known value on failure.
 * SetActiveInputSourceById and the status-event refresh both compare and replace
 * _currentInputSourceId inside _statusRefreshLock, so a manual switch and a device-reported change
 * cannot interleave their old/new pairs. Connect subscribes to main-status events only when a
 * client exists, and Disconnect drops that subscription.
 */
using System.Reactive.Linq;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient.Models;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

/// <summary>
/// MusicCast input-selection capability. Every input the device advertises is exposed generically
/// and classified into an <see cref="AudioSourceTransport"/> from its input ID.
/// </summary>
public class MusicCastInputSelectionCapability(
    MusicCastAudioComponent musicCastAudioComponent,
    INotificationService notificationService
)
    : IInputSelectionCapability, IMusicCastAudioComponentCapability
{
    private MusicCastAudioComponent _musicCastAudioComponent = musicCastAudioComponent;
    private INotificationService _notificationService = notificationService;
    /// <summary>
    /// Last known active input ID. It starts empty, so the first change notification reports an
    /// empty old ID.
    /// </summary>
    private string _currentInputSourceId = string.Empty;
    /// <summary>
    /// Replaced wholesale by each successful GetInputSources call and left untouched when a read
    /// fails.
    /// </summary>
    private AmpSource[] _cachedSources = [];
    private IDisposable? _statusChangedSubscription;
    /// <summary>
    /// One-slot semaphore that serializes the read-compare-notify sequences in
    /// SetActiveInputSourceById and RefreshActiveInputAndNotifyAsync.
    /// </summary>
    private readonly SemaphoreSlim _statusRefreshLock = new(1, 1);

    public string AudioComponentId => _musicCastAudioComponent.Id;

    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public async Task<AmpSource[]> GetInputSources()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return [];
        }

        try
        {
            FeaturesResponse? features = await _musicCastAudioComponent.MusicCastClient.GetFeaturesAsync()
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);

            // A missing response or input list falls through to an empty array rather than the
            // cached list. For example, an entry "hdmi_1" becomes AmpSource("hdmi_1", "HDMI 1",
            // transport Hdmi), and entries with blank IDs are dropped.
            if (features?.System?.InputList != null)
            {
                _cachedSources = [..features.System.InputList
                    .Where(input => !string.IsNullOrWhiteSpace(input.Id))
                    .Select(input => new AmpSource(
                        input.Id,
                        FormatInputName(input.Id),
                        iconUri: null,
                        transport: GetSourceTransport(input.Id)))];
                return _cachedSources;
            }
        }
        catch
        {
        }

        // Reached on missing feature data or on any exception; _cachedSources keeps its previous
        // contents.
        return [];
    }

    public async Task<string> GetActiveInputSourceId()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return string.Empty;
        }

        try
        {
            ZoneStatus? zoneStatus = await _musicCastAudioComponent.MusicCastClient.GetZoneStatusAsync()
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
            // Only a non-null status overwrites the stored ID. Otherwise the previous ID is
            // returned unchanged.
            if (zoneStatus is not null)
            {
                _currentInputSourceId = zoneStatus.Input;
            }

            return _currentInputSourceId;
        }
        catch
        {
            return _currentInputSourceId;
        }
    }

    public async Task<OperationResult> SetActiveInputSourceById(string inputId)
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        try
        {
            bool success = await _musicCastAudioComponent.MusicCastClient.SetInputAsync(inputId)
                .WithErrorHandling(_musicCastAudioComponent)
                .ConfigureAwait(false);
            // A false result and a thrown exception both end as Failure; the exception's message
            // is passed through below.
            if (!success)
            {
                return OperationResult.Failure("The device rejected the requested input source.");
            }

            // The lock is taken only after the device accepts the switch. If a status refresh
            // already stored the new ID, the IDs match and no duplicate notification goes out. If
            // this runs first, the later refresh sees an equal ID and stays quiet.
            await _statusRefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                string oldInputSourceId = _currentInputSourceId;
                _currentInputSourceId = inputId;
                // The comparison is ordinal, so IDs that differ only in case count as a change.
                if (!string.Equals(oldInputSourceId, inputId, StringComparison.Ordinal))
                {
                    await _notificationService.Notify(new InputSelectionChangedNotification(
                            AudioComponentId,
                            oldInputSourceId,
                            inputId))
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                _statusRefreshLock.Release();
            }

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            // This also catches a failing notification, which happens after _currentInputSourceId
            // already holds the new ID, so a Failure here does not always mean the device kept its
            // old input.
            return OperationResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Classifies a MusicCast input ID into a coarse <see cref="AudioSourceTransport"/>.
    /// </summary>
    internal static AudioSourceTransport GetSourceTransport(string inputId)
    {
        if (string.IsNullOrWhiteSpace(inputId))
        {
            return AudioSourceTransport.Unknown;
        }

        // Lowercasing makes every check below case-insensitive. Exact network names are tested
        // first, then prefixes. For example, "HDMI2" gives Hdmi, "optical1" gives Digital, "phono"
        // gives Analog, and "tuner" gives Unknown. "cd" matches only as an exact value.
        string normalized = inputId.ToLowerInvariant();
        if (normalized is "spotify" or "airplay" or "pandora" or "napster" or "net_radio"
                or "server" or "deezer" or "tidal" or "qobuz" or "amazon_music" or "rhapsody"
                or "siriusxm")
        {
            return AudioSourceTransport.Network;
        }

        if (normalized.StartsWith("hdmi", StringComparison.Ordinal) || normalized is "arc" or "earc")
        {
            return AudioSourceTransport.Hdmi;
        }

        if (normalized.StartsWith("optical", StringComparison.Ordinal) ||
            normalized.StartsWith("coax", StringComparison.Ordinal))
        {
            return AudioSourceTransport.Digital;
        }

        if (normalized.StartsWith("usb", StringComparison.Ordinal))
        {
            return AudioSourceTransport.Usb;
        }

        if (normalized.StartsWith("aux", StringComparison.Ordinal) ||
            normalized.StartsWith("line", StringComparison.Ordinal) ||
            normalized.StartsWith("phono", StringComparison.Ordinal) ||
            normalized == "cd")
        {
            return AudioSourceTransport.Analog;
        }

        return AudioSourceTransport.Unknown;
    }

    private static string FormatInputName(string inputId)
    {
        // Null or empty input is returned as-is. Callers in this class have already filtered out
        // blank IDs.
        if (string.IsNullOrEmpty(inputId))
        {
            return inputId;
        }

        string formatted = inputId.Replace('_', ' ');

        foreach (string acronym in new[] { "hdmi", "usb", "cd", "tv", "aux", "bt" })
        {
            // Acronyms match anywhere in the string, not only as whole words. For example,
            // "usb_dac" becomes "USB dac" here and "USB Dac" after the loop below.
            formatted = formatted.Replace(acronym, acronym.ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
        }

        string[] words = formatted.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            // Words that are already all uppercase, such as "HDMI", are left alone. Other words
            // get only their first character uppercased. A word like "1" passes through unchanged
            // because ToUpper leaves digits as they are. Empty words from doubled underscores are
            // skipped, so the double space survives.
            if (words[i].Length > 0 && !words[i].All(char.IsUpper))
            {
                words[i] = $"{char.ToUpper(words[i][0])}{words[i][1..]}";
            }
        }

        return string.Join(' ', words);
    }

    public void Connect()
    {
        if (_musicCastAudioComponent.MusicCastClient is null)
        {
            return;
        }

        // Disposing any earlier subscription first means repeated Connect calls leave exactly one
        // subscription.
        _statusChangedSubscription?.Dispose();
        _statusChangedSubscription = _musicCastAudioComponent.MusicCastClient.Events
            .Where(e => e.MainStatusUpdated)
            .Subscribe(_event => _ = RefreshActiveInputAndNotifyAsync());
    }

    public void Disconnect()
    {
        _statusChangedSubscription?.Dispose();
        _statusChangedSubscription = null;
    }

    private async Task RefreshActiveInputAndNotifyAsync()
    {
        await _statusRefreshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            string oldInputSourceId = _currentInputSourceId;
            string newInputSourceId = await GetActiveInputSourceId().ConfigureAwait(false);
            // An empty ID (no client) or an unchanged one sends nothing. A failed read returns the
            // stored ID, which equals the old one, so failures stay silent.
            if (string.IsNullOrEmpty(newInputSourceId) ||
                string.Equals(oldInputSourceId, newInputSourceId, StringComparison.Ordinal))
            {
                return;
            }

            await _notificationService.Notify(new InputSelectionChangedNotification(
                    AudioComponentId,
                    oldInputSourceId,
                    newInputSourceId))
                .ConfigureAwait(false);
        }
        finally
        {
            _statusRefreshLock.Release();
        }
    }
}
