/*
 * Presents a BluOS player's streaming services and physical inputs as amplifier input sources. It
 * reports which source is active, switches between sources, and sends change notifications.
 * GetInputSources merges music-browser entries with the device's input list.
 * GetActiveInputSourceId tries three things in turn: the current media's service name, the raw
 * input id, then a lookup through the input list. SetActiveInputSourceById tries a direct input
 * switch first, then falls back to playing a browser entry's URL. Change events start only after
 * Connect subscribes to the input and media streams; their handlers share _currentInputSourceId
 * and _currentServiceName to work out old and new ids, and Disconnect disposes both subscriptions.
 */
using Blu4Net;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Reactive.Linq;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

public class BluOSInputSelectionCapability(
	BluOSAudioComponent bluOSAudioComponent,
	IServiceProvider serviceProvider,
	INotificationService notificationService) :
	IInputSelectionCapability, IBluOSAudioComponentCapability
{
	private BluOSAudioComponent bluOSAudioComponent = bluOSAudioComponent;
	/// <summary>
	/// Each of these is resolved from the service provider on first use, not at construction.
	/// </summary>
	private readonly Lazy<ILogger<BluOSInputSelectionCapability>> _logger =
		new(() => serviceProvider.GetRequiredService<ILogger<BluOSInputSelectionCapability>>());
	private readonly Lazy<IGeneralUserSettings> _generalUserSettings =
		new(() => serviceProvider.GetRequiredService<IGeneralUserSettings>());
	/// <summary>
	/// The event handlers and SetActiveInputSourceById notify through this lazily resolved service,
	/// while NotifyCurrentInputSourceAsync uses the injected field below.
	/// </summary>
	private readonly Lazy<INotificationService> _notificationService =
		new(() => serviceProvider.GetRequiredService<INotificationService>());
	private readonly INotificationService notificationService = notificationService;

	private IDisposable? _inputSourceChangesSubscription;
	private IDisposable? _mediaChangesSubscription;
	/// <summary>
	/// Holds the last id that was notified and stays empty until the first one; the handlers read
	/// it as the "old" value before they overwrite it.
	/// </summary>
	private string _currentInputSourceId = string.Empty;
	private string _currentServiceName = string.Empty;

	public string AudioComponentId => bluOSAudioComponent.Id;
	public AudioComponentType ComponentType => AudioComponentType.Amplifier;

	public async Task<AmpSource[]> GetInputSources()
	{
		if (!bluOSAudioComponent.TryGetBluPlayer(out var player))
		{
			// When the player is not connected, the result is an empty list rather than a failure.
			return Array.Empty<AmpSource>();
		}

		var entries = player.MusicBrowser.Entries;

		// Streaming services: items in "Add music services" with a non-null PlayURL, making the PlayURL the AmpSource.Id
		var streamingSources = entries
			.Where(e => !string.IsNullOrWhiteSpace(e.PlayURL))
			.Select(AmpSourceHelper.From)
			.Where(i => !string.IsNullOrWhiteSpace(i.Id))
			.ToArray();

		// Inputs like CD/AUX/optical/Bluetooth/ARC/HDMI: items from SyncStatus, making PlayUrl the AmpSource.Id
		var inputSources = (await player.GetInputSources().WithErrorHandlingSafe(bluOSAudioComponent, Array.Empty<InputSourceItem>()) ?? Array.Empty<InputSourceItem>())
			.Select(AmpSourceHelper.From)
			.Where(i => !string.IsNullOrWhiteSpace(i.Id))
			.ToArray();

		// Duplicates are removed case-insensitively by id. Streaming entries come first in the
		// concatenation, so if an input and a service share an id, the service entry is kept.
		return
			[
				.. streamingSources.Concat(inputSources)
					.GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
					.Select(g => g.First())
			];
	}

	public async Task<string> GetActiveInputSourceId()
	{
		if (!bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
		{
			return string.Empty;
		}

		var entries = bluPlayer.MusicBrowser?.Entries ?? [];

		// Check the active player's current media for a matching service name first.
		// This corrects the case where a new item is selected but its playback has not yet started,
		// causing GetInputSourceId to return the stale previous source.
		var media = await bluPlayer.GetMedia().WithErrorHandling(bluOSAudioComponent);
		// A null or empty service name skips straight to the device's input id.
		if (media is not null && !string.IsNullOrEmpty(media.ServiceName))
		{
			var mediaEntry = entries.FirstOrDefault(e =>
				string.Equals(e.Name, media.ServiceName, StringComparison.OrdinalIgnoreCase));

			if (mediaEntry is not null)
			{
				return AmpSourceHelper.CleanPlayUrl(mediaEntry.PlayURL) ?? string.Empty;
			}
		}

		// Second attempt: the device reports the raw active input id.
		var rawInputId = await bluPlayer.GetInputSourceId().WithErrorHandling(bluOSAudioComponent);
		if (string.IsNullOrEmpty(rawInputId))
		{
			return string.Empty;
		}

		// If CleanPlayUrl yields null, the raw id is used unchanged for matching.
		var cleanInputId = AmpSourceHelper.CleanPlayUrl(rawInputId) ?? rawInputId;

		var entry = entries.FirstOrDefault(e =>
			string.Equals(AmpSourceHelper.CleanPlayUrl(e.PlayURL), cleanInputId, StringComparison.OrdinalIgnoreCase));

		if (entry is not null)
		{
			return AmpSourceHelper.CleanPlayUrl(entry.PlayURL) ?? string.Empty;
		}

		// Third attempt covers the case where the raw id is an input's Id rather than a URL. The
		// code finds the input with that Id, then maps its PlayUrl onto a browser entry.
		var inputSources = await bluPlayer.GetInputSources().WithErrorHandling(bluOSAudioComponent);
		if (inputSources is not null)
		{
			var matchingSource = inputSources.FirstOrDefault(s =>
				string.Equals(s.Id, rawInputId, StringComparison.OrdinalIgnoreCase));

			if (matchingSource is not null)
			{
				var matchingEntry = entries.FirstOrDefault(e => PlayUrlsMatch(e.PlayURL, matchingSource.PlayUrl));

				if (matchingEntry is not null)
				{
					return AmpSourceHelper.CleanPlayUrl(matchingEntry.PlayURL) ?? string.Empty;
				}
			}
		}

		// When nothing matches, the cleaned device id is still returned, so callers get a
		// non-empty value whenever the device reported one.
		return cleanInputId;
	}

	public async Task<OperationResult> SetActiveInputSourceById(string inputId)
	{
		if (!bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
		{
			return OperationResult.Failure("Not connected to the device.");
		}

		var cleanInputId = AmpSourceHelper.CleanPlayUrl(inputId) ?? string.Empty;
		// The old id is read before switching so the notification carries the prior source; this
		// costs a full resolution pass against the device.
		var oldInputId = await GetActiveInputSourceId();

		// A direct input switch comes first; on success the code notifies and returns without
		// scanning browser entries.
		if (await TrySetActiveInputSourceByInputId(bluPlayer, inputId))
		{
			await _notificationService.Value.Notify(new InputSelectionChangedNotification(
				AudioComponentId, oldInputId, cleanInputId));
			return OperationResult.Success();
		}

		var entries = bluPlayer.MusicBrowser.Entries;

		// This is potentially slow, but only occurs when switching to a different input source, which should be infrequent.
		var entry = entries.FirstOrDefault(e => PlayUrlsMatch(e.PlayURL, inputId));

		// The full dump of entries is built only when extended logging is on, because it walks and
		// concatenates every entry.
		if (_generalUserSettings.Value.ExtendedLoggingEnabled)
		{
			_logger.Value.LogTrace(
				$"Set active input source to \r\ninputId='{inputId}'\r\ncleanInputId={cleanInputId}\r\noldInputId='{oldInputId}'\r\nentry='{entry?.Name ?? "null"}'\r\n" +
				$"Entries:{entries.Select(e => $"\r\n {e.Type} '{e.Name}' ({e.PlayURL} / {e.ActionURL} / {e.AutoplayURL} / {e.BrowseKey})").Aggregate(string.Empty, (a, b) => a + b)}");
		}

		if (entry is null)
		{
			return OperationResult.Failure("No matching input source or streaming service was found.");
		}

		try
		{
			// A failure here becomes a Failure result carrying the exception message, and no
			// notification is sent.
			await bluPlayer.MusicBrowser.PlayURL(entry.PlayURL);
		}
		catch (Exception ex)
		{
			_logger.Value.LogTrace($"Failed to set active input source to '{inputId}': {ex.GetType().Name} '{ex.Message}'\r\n{ex.StackTrace}");
			return OperationResult.Failure(ex.Message);
		}

		await _notificationService.Value.Notify(new InputSelectionChangedNotification(
			AudioComponentId, oldInputId, cleanInputId));

		return OperationResult.Success();
	}

	/// <summary>
	/// Returns false instead of throwing when the input list is unavailable, when no input matches,
	/// or when the device call throws. This lets the caller fall back to the music browser.
	/// </summary>
	private async Task<bool> TrySetActiveInputSourceByInputId(BluPlayer bluPlayer, string inputId)
	{
		var inputSources = await bluPlayer.GetInputSources().WithErrorHandling(bluOSAudioComponent);
		var matchingSource = inputSources?.FirstOrDefault(s => PlayUrlsMatch(inputId, s.PlayUrl));

		if (matchingSource is null)
		{
			return false;
		}

		try
		{
			return await bluPlayer.SetInputSourceById(matchingSource.Id);
		}
		catch (Exception ex)
		{
			_logger.Value.LogTrace($"Failed to set active input source via SetInputSourceById to '{inputId}': {ex.GetType().Name} '{ex.Message}'\r\n{ex.StackTrace}");
			return false;
		}
	}

	public void Connect()
	{
		if (!bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
		{
			return;
		}

		// Stream errors on either subscription are handed to the component's connection-error
		// handling.
		_inputSourceChangesSubscription = bluPlayer.InputSourceChanges.Subscribe(HandleInputSourceChanged, ex => bluOSAudioComponent.HandleConnectionError(ex));
		_mediaChangesSubscription = bluPlayer.MediaChanges.Subscribe(HandleMediaChanged, ex =>	bluOSAudioComponent.HandleConnectionError(ex));
		// The task is not awaited, so Connect returns at once and the initial notification arrives
		// later.
		NotifyCurrentInputSourceAsync();
	}

	private async Task NotifyCurrentInputSourceAsync()
	{
		var currentInputSourceId = await GetActiveInputSourceId().ConfigureAwait(false);
		// Skips the notification when nothing resolved or the id is unchanged, so reconnecting to
		// the same source does not notify again.
		if (string.IsNullOrEmpty(currentInputSourceId) || currentInputSourceId == _currentInputSourceId)
		{
			return;
		}

		var oldInputSourceId = _currentInputSourceId;
		_currentInputSourceId = currentInputSourceId;

		await notificationService.Notify(new InputSelectionChangedNotification(
			AudioComponentId, oldInputSourceId, currentInputSourceId)).ConfigureAwait(false);
	}

	public void Disconnect()
	{
		_inputSourceChangesSubscription?.Dispose();
		_inputSourceChangesSubscription = null;
		_mediaChangesSubscription?.Dispose();
		_mediaChangesSubscription = null;
	}

	/// <summary>
	/// Notifies on every event, even when the cleaned id equals the previous one. The Notify task
	/// is not awaited.
	/// </summary>
	private void HandleInputSourceChanged(string newInputSourceId)
	{
		// GetInputSourceId appends a numeric stack-level suffix (e.g. "http://...#input?play=1");
		// CleanPlayUrl strips it so it matches the PlayURL stored in the Entries item.
		var cleanInputSourceId = AmpSourceHelper.CleanPlayUrl(newInputSourceId) ?? string.Empty;
		var oldInputSourceId = _currentInputSourceId;
		_currentInputSourceId = cleanInputSourceId;

		_notificationService.Value.Notify(new InputSelectionChangedNotification(
			AudioComponentId, oldInputSourceId, cleanInputSourceId));
	}

	private void HandleMediaChanged(PlayerMedia media)
	{
		var serviceName = media.ServiceName ?? string.Empty;
		// Only a change of service name triggers a notification, compared case-insensitively. A
		// null ServiceName counts as empty, so moving to media with no service notifies with an
		// empty new id.
		if (string.Equals(_currentServiceName, serviceName, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		var oldInputSourceId = _currentInputSourceId;
		var newInputSourceId = AmpSourceHelper.CleanPlayUrl(ResolveInputSourceId(serviceName)) ?? string.Empty;

		_currentServiceName = serviceName;
		_currentInputSourceId = newInputSourceId;

		_notificationService.Value.Notify(new InputSelectionChangedNotification(
			AudioComponentId, oldInputSourceId, newInputSourceId));
	}

	/// <summary>
	/// Maps a service name to the PlayURL of the browser entry with the same name. Returns empty
	/// when the name is empty, the player is disconnected, or no entry matches.
	/// </summary>
	private string ResolveInputSourceId(string serviceName)
	{
		if (string.IsNullOrEmpty(serviceName))
		{
			return string.Empty;
		}

		if (!bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
		{
			return string.Empty;
		}

		var entry = bluPlayer.MusicBrowser.Entries
			.FirstOrDefault(e => string.Equals(e.Name, serviceName, StringComparison.OrdinalIgnoreCase));

		return entry?.PlayURL ?? string.Empty;
	}

	/// <summary>
	/// A null on either side never matches. Both sides are cleaned so that a stack-level suffix on
	/// one URL does not prevent a match.
	/// </summary>
	private static bool PlayUrlsMatch(string entryPlayUrl, string inputSourcePlayUrl)
	{
		if (entryPlayUrl is null || inputSourcePlayUrl is null)
		{
			return false;
		}

		var cleanEntry = AmpSourceHelper.CleanPlayUrl(entryPlayUrl);
		var cleanInput = AmpSourceHelper.CleanPlayUrl(inputSourcePlayUrl);

		return string.Equals(cleanEntry, cleanInput, StringComparison.OrdinalIgnoreCase);
	}
}
