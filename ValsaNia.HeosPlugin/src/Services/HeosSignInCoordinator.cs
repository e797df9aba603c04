using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.HeosClient.Connection;
using HeosClientInstance = ValsaNia.HeosClient.Heos;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

/// <summary>
/// Coordinates signing HEOS devices into the user's HEOS account as well as signing
/// all connected ones out. Sign-in is tried device by device over a short-lived direct
/// connection and stops at the first device that accepts the credentials.
/// </summary>
internal class HeosSignInCoordinator : IHeosSignInCoordinator
{
	private const int DirectSignInTimeoutMs = 15000;

	private IAudioComponentManager _audioComponentManager;
	private IFavoriteDevicesService _favoriteDevicesService;

	public HeosSignInCoordinator(IAudioComponentManager audioComponentManager, IFavoriteDevicesService favoriteDevicesService)
	{
		_audioComponentManager = audioComponentManager;
		_favoriteDevicesService = favoriteDevicesService;
	}

	public async Task<HeosSignInResult> SignInAsync(string username, string password, CancellationToken cancellationToken)
	{
		var hostnames = new List<string>();

		// Hostnames are deduplicated so a player appearing as several components is tried once.
		foreach (var heos in _audioComponentManager.ActiveComponents.OfType<AudioComponent.HeosAudioComponent>())
		{
			if (!string.IsNullOrEmpty(heos.Hostname) && !hostnames.Contains(heos.Hostname))
				hostnames.Add(heos.Hostname);
		}

		// Favorites are consulted only when no HEOS component is active.
		if (hostnames.Count == 0)
		{
			// Fall back to configured devices that have not been discovered this session.
			foreach (var favorite in _favoriteDevicesService.GetFavoriteDevices())
			{
				if (favorite.Provider == "HeosFeature" && !string.IsNullOrEmpty(favorite.HostName) && !hostnames.Contains(favorite.HostName))
					hostnames.Add(favorite.HostName);
			}
		}

		if (hostnames.Count == 0)
			return new HeosSignInResult(AttemptedCount: 0, SucceededCount: 0);

		var attempted = 0;
		// Devices are tried sequentially and the loop stops at the first acceptance, so
		// SucceededCount is never above 1.
		foreach (var hostname in hostnames)
		{
			// Cancellation between devices ends the loop and reports only the attempts already
			// made.
			if (cancellationToken.IsCancellationRequested) break;
			attempted++;
			var ok = await TrySignInDirectAsync(hostname, username, password, cancellationToken)
				.ConfigureAwait(false);
			if (ok)
				return new HeosSignInResult(AttemptedCount: attempted, SucceededCount: 1);
		}
		return new HeosSignInResult(AttemptedCount: attempted, SucceededCount: 0);
	}

	/// <summary>
	/// Signs out through the live components rather than direct connections; the first failure
	/// faults the returned task.
	/// </summary>
	public Task SignOutAllConnectedAsync(CancellationToken cancellationToken)
	{
		var tasks = _audioComponentManager.ActiveComponents
			.OfType<AudioComponent.HeosAudioComponent>()
			.Select(c => c.SignOutAsync(cancellationToken))
			.ToArray();
		return Task.WhenAll(tasks);
	}

	/// <summary>
	/// Connects directly to a HEOS device by hostname over a short-lived connection
	/// and signs in. Returns false when the device cannot be reached or rejects the credentials.
	/// </summary>
	private static async Task<bool> TrySignInDirectAsync(string hostname, string username, string password, CancellationToken cancellationToken)
	{
		HeosClientInstance? client = null;
		try
		{
			client = new HeosClientInstance(
				hostname,
				new HeosConnectionOptions
				{
					CommandTimeoutMs = DirectSignInTimeoutMs,
					HeartbeatIntervalMs = 0
				});

			await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
			return await client.SignInAsync(username, password, cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			return false;
		}
		finally
		{
			if (client is not null)
				await client.DisposeAsync().ConfigureAwait(false);
		}
	}
}
