/*
 * Exposes a MusicCast amplifier's inputs as selectable audio sources and tracks which one is
 * active. Input lists and zone status come from the component's client, and each input id gets a
 * display name and a transport category worked out from the id text alone. A cached current input
 * id is shared by explicit selection and by event-driven refreshes. Both paths take the same
 * one-slot semaphore before comparing the old and new ids and publishing an
 * InputSelectionChangedNotification. Connect only subscribes to device status events when a client
 * exists, and Disconnect stops them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastClient.Events;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

public class MusicCastInputSelectionCapability(MusicCastAudioComponent musicCastAudioComponent, INotificationService notificationService)
    : IInputSelectionCapability, IMusicCastAudioComponentCapability
{
    /// <summary>
    /// Last known active input. It starts empty, so the first change notification reports an empty
    /// old id.
    /// </summary>
    private string _currentInputSourceId = string.Empty;
    /// <summary>
    /// Replaced as a whole on each successful fetch, and left untouched when a fetch fails.
    /// </summary>
    private AmpSource[] _cachedSources = [];
    /// <summary>
    /// Serialises the read, compare and notify steps of SetActiveInputSourceById and event
    /// refreshes, so two paths cannot both report a transition from the same stale old id.
    /// </summary>
    private readonly SemaphoreSlim _statusRefreshLock = new(1, 1);
    private IDisposable? _statusChangedSubscription;

    public string AudioComponentId => musicCastAudioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.Amplifier;

    public async Task<AmpSource[]> GetInputSources()
    {
        if (musicCastAudioComponent.MusicCastClient == null)
        {
            return [];
        }

        try
        {
            var features = await musicCastAudioComponent.MusicCastClient.GetFeaturesAsync()
                .WithErrorHandling(musicCastAudioComponent, null!).ConfigureAwait(false);
            // A null result or missing input list falls through to the empty array.
            if (features?.System?.InputList != null)
            {
                // Blank ids are dropped. For example, "hdmi_1" becomes id "hdmi_1", name "HDMI 1",
                // transport Hdmi.
                _cachedSources = [.. features.System.InputList.Where(input => !string.IsNullOrWhiteSpace(input.Id)).Select(input => new AmpSource(
                    input.Id,
                    FormatInputName(input.Id),
                    null,
                    GetSourceTransport(input.Id)))];

                return _cachedSources;
            }
        }
        catch { }

        // Failures return an empty array, not the previously cached list.
        return [];
    }

    public async Task<string> GetActiveInputSourceId()
    {
        if (musicCastAudioComponent.MusicCastClient == null)
        {
            return string.Empty;
        }

        try
        {
            var status = await musicCastAudioComponent.MusicCastClient.GetZoneStatusAsync()
                .WithErrorHandling(musicCastAudioComponent, null!).ConfigureAwait(false);
            // A null status keeps the cached id, so callers still get the last known value.
            if (status != null)
            {
                _currentInputSourceId = status.Input;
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
        if (musicCastAudioComponent.MusicCastClient == null)
        {
            return OperationResult.Failure("Not connected to the device.");
        }

        try
        {
            var success = await musicCastAudioComponent.MusicCastClient.SetInputAsync(inputId)
                .WithErrorHandling(musicCastAudioComponent).ConfigureAwait(false);
            if (!success)
            {
                return OperationResult.Failure("The device rejected the requested input source.");
            }

            // The lock is taken only after the device accepts the input, so a rejected request
            // never changes the cached id or sends a notification.
            await _statusRefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var oldInputSourceId = _currentInputSourceId;
                _currentInputSourceId = inputId;
                // Selecting the input that is already active updates nothing visible and sends no
                // notification.
                if (!string.Equals(oldInputSourceId, inputId, StringComparison.Ordinal))
                {
                    await notificationService.Notify(new InputSelectionChangedNotification(
                        AudioComponentId,
                        oldInputSourceId,
                        inputId)).ConfigureAwait(false);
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
            // This also covers exceptions thrown by the notification service. The finally block
            // has already released the lock by this point.
            return OperationResult.Failure(ex.Message);
        }
    }

    internal static AudioSourceTransport GetSourceTransport(string inputId)
    {
        if (string.IsNullOrWhiteSpace(inputId))
        {
            return AudioSourceTransport.Unknown;
        }

        // Lowercasing makes "HDMI1" and "hdmi1" classify alike. Checks run in order and the first
        // match wins, so "line_cd" is Analog by its prefix, and only exactly "cd" hits the last
        // test.
        var normalizedInputId = inputId.ToLowerInvariant();
        if (normalizedInputId is "spotify" or "airplay" or "pandora" or "napster" or "net_radio"
            or "server" or "deezer" or "tidal" or "qobuz" or "amazon_music" or "rhapsody" or "siriusxm")
        {
            return AudioSourceTransport.Network;
        }

        if (normalizedInputId.StartsWith("hdmi", StringComparison.Ordinal)
            || normalizedInputId is "arc" or "earc")
        {
            return AudioSourceTransport.Hdmi;
        }

        if (normalizedInputId.StartsWith("optical", StringComparison.Ordinal)
            || normalizedInputId.StartsWith("coax", StringComparison.Ordinal))
        {
            return AudioSourceTransport.Optical;
        }

        if (normalizedInputId.StartsWith("usb", StringComparison.Ordinal))
        {
            return AudioSourceTransport.Usb;
        }

        if (normalizedInputId.StartsWith("aux", StringComparison.Ordinal)
            || normalizedInputId.StartsWith("line", StringComparison.Ordinal)
            || normalizedInputId.StartsWith("phono", StringComparison.Ordinal)
            || normalizedInputId == "cd")
        {
            return AudioSourceTransport.Analog;
        }

        return AudioSourceTransport.Unknown;
    }

    private static string FormatInputName(string inputId)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(inputId)) return inputId;

        string result = inputId.Replace('_', ' ');

        string[] acronyms = ["hdmi", "usb", "cd", "tv", "aux", "bt"];
        foreach (var acronym in acronyms)
        {
            // Matching is case-insensitive on substrings. For example, "tv_out" becomes "TV out"
            // before the words are capitalised.
            result = result.Replace(acronym, acronym.ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
        }

        var words = result.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i].Length > 0)
            {
                // Check if the word is already an acronym we want to ensure stays uppercase
                if (!words[i].All(char.IsUpper))
                {
                    // Words that are already all uppercase are kept, and others get their first
                    // letter capitalised: "TV out" becomes "TV Out". A digit-only word like "1"
                    // passes through unchanged.
                    words[i] = char.ToUpper(words[i][0]) + words[i].Substring(1);
                }
            }
        }
        return string.Join(' ', words);
    }

    public void Connect()
    {
        if (musicCastAudioComponent.MusicCastClient == null) return;

        // Disposing the earlier subscription stops repeated Connect calls from stacking handlers.
        _statusChangedSubscription?.Dispose();

        // Only events flagged MainStatusUpdated start a refresh. The returned task is discarded,
        // and overlapping refreshes queue on the lock.
        _statusChangedSubscription = musicCastAudioComponent.MusicCastClient.Events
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
            // Captured before the next call, because GetActiveInputSourceId overwrites the cached
            // id itself.
            var oldInputSourceId = _currentInputSourceId;
            var newInputSourceId = await GetActiveInputSourceId().ConfigureAwait(false);
            // An empty id is not reported, which covers a missing client or a failed status query
            // with an empty cache. An unchanged id is not reported either.
            if (string.IsNullOrEmpty(newInputSourceId) || string.Equals(oldInputSourceId, newInputSourceId, StringComparison.Ordinal))
            {
                return;
            }

            await notificationService.Notify(new InputSelectionChangedNotification(
                AudioComponentId,
                oldInputSourceId,
                newInputSourceId)).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that a failing notification cannot block later selections and
            // refreshes.
            _statusRefreshLock.Release();
        }
    }
}
