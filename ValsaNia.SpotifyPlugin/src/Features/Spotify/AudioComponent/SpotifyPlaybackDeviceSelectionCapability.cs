/*
 * Exposes Spotify's output devices to the app and lets the user choose one. Connect starts a
 * one-second polling timer; each poll fetches the devices, maps their type strings to
 * PlaybackDeviceType, and publishes PlaybackDevicesChangedNotification only when the list differs
 * from the last one published. Disconnect stops the timer and empties that cache, so a non-empty
 * list is published again after the next Connect. SetActivePlaybackDevice reports a failure twice:
 * as a SpotifyErrorOccured notification and as a failed OperationResult.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Notifications;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using SpotifyAPI.Web;

namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

internal class SpotifyPlaybackDeviceSelectionCapability(
	SpotifyAudioComponent spotifyAudioComponent,
	ISpotifyService spotifyService,
	INotificationService notificationService
) : IPlaybackDeviceSelectionCapability, ISpotifyAudioComponentCapability
{
	public string AudioComponentId => spotifyAudioComponent.Id;

	public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

	private Timer? _pollTimer;
	/// <summary>
	/// Starts empty, so the first poll that finds any device publishes; a poll that finds no
	/// devices matches this empty array and publishes nothing.
	/// </summary>
	private PlaybackDeviceInfo[] _lastKnownDevices = [];

	public void Connect()
	{
		// Poll every 1 second for device changes — Spotify API has no push notification
		_pollTimer = new Timer(
			_ => _ = PollPlaybackDevicesAsync(),
			null,
			TimeSpan.Zero,
			TimeSpan.FromSeconds(1)
		);
	}

	public void Disconnect()
	{
		_pollTimer?.Dispose();
		_pollTimer = null;
		_lastKnownDevices = [];
	}

	public Task<PlaybackDeviceInfo[]> GetAvailablePlaybackDevices()
	{
		// An empty array is handed to the wrapper as the fallback result.
		return FetchPlaybackDevices()
			.WithErrorHandlingOrDefault(spotifyAudioComponent, []);
	}

	public async Task<OperationResult> SetActivePlaybackDevice(string deviceId)
	{
		try
		{
			await spotifyService.SetOutputDevice(deviceId).ConfigureAwait(false);
			return OperationResult.Success();
		}
		catch (Exception ex)
		{
			await notificationService.Notify(new SpotifyErrorOccured(ex)).ConfigureAwait(false);
			// The failed result carries only the exception message.
			return OperationResult.Failure(ex.Message);
		}
	}

	private async Task<PlaybackDeviceInfo[]> FetchPlaybackDevices()
	{
		if (!spotifyService.IsAuthenticated)
			return [];

		var devices = await spotifyService.GetOutputDevices();
		// Type strings are matched exactly and case-sensitively; any string not listed becomes
		// PlaybackDeviceType.Unknown.
		return devices
			.Select(d => new PlaybackDeviceInfo(
				id: d.Id,
				isActive: d.IsActive,
				name: d.Name,
				type: d.Type switch
				{
					"Computer" => PlaybackDeviceType.Computer,
					"Smartphone" => PlaybackDeviceType.Smartphone,
					"Speaker" => PlaybackDeviceType.Speaker,
					"TV" => PlaybackDeviceType.TV,
					"AVR" => PlaybackDeviceType.AVR,
					_ => PlaybackDeviceType.Unknown,
				}
			))
			.ToArray();
	}

	private async Task PollPlaybackDevicesAsync()
	{
		try
		{
			if (!spotifyService.IsAuthenticated)
				return; // No the user has not done the spotify auth dance yet so ignore this poll

			var devices = await FetchPlaybackDevices();

			// The cache is replaced only when a change is found; a fetch that throws leaves it as
			// it was.
			if (HasDevicesChanged(_lastKnownDevices, devices))
			{
				_lastKnownDevices = devices;
				await notificationService.Notify(
					new PlaybackDevicesChangedNotification(AudioComponentId, devices)
				);
			}
		}
		catch (Exception ex)
		{
			await notificationService.Notify(new SpotifyErrorOccured(ex));
		}
	}

	private static bool HasDevicesChanged(
		PlaybackDeviceInfo[] previous,
		PlaybackDeviceInfo[] current
	)
	{
		if (previous.Length != current.Length)
			return true;

		// The comparison is by position, so the same devices in a new order count as a change: [A,
		// B] then [B, A] differ in Id at index 0 and return true.
		for (int i = 0; i < previous.Length; i++)
		{
			if (
				previous[i].Id != current[i].Id
				|| previous[i].Name != current[i].Name
				|| previous[i].IsActive != current[i].IsActive
				|| previous[i].Type != current[i].Type
			)
				return true;
		}

		return false;
	}
}
