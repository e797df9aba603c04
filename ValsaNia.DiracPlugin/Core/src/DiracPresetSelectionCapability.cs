/*
 * Reads and changes the eq-dirac preset on a networked amplifier through its HTTP interface. Every
 * query goes through FetchDiracSettings, which downloads the device's settings XML and extracts
 * the listed presets and the current value. SelectPreset writes a new value with a GET request.
 * EnableDirac and DisableDirac switch between the off value "0" and a remembered preset. An
 * optional background poll, started by StartMonitoring, sends a change notification whenever the
 * device's current value differs from the last one seen, and the toggles update that value so
 * their own changes are not announced twice.
 */
using System.Net.Http;
using System.Xml.Linq;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac.Notifications;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin.Features.Dirac;

internal class DiracPresetSelectionCapability : IDiracPresetSelectionCapability, IDiracProfileCapability, ICapability
{
	/// <summary>
	/// One client is shared by all instances, and its 10-second timeout bounds every settings read
	/// and preset write, including each poll cycle.
	/// </summary>
	private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

	private readonly INetworkedAudioComponent _audioComponent;
	private readonly INotificationService _notificationService;
	private readonly ILogger<DiracPresetSelectionCapability> _logger;
	private readonly IUsageTelemetry _usageTelemetry;
	private CancellationTokenSource? _pollCts;
	/// <summary>
	/// This is the preset EnableDirac restores; enable, disable and the poll update it but never
	/// set it to "0".
	/// </summary>
	private string? _lastNonOffPresetValue;
	/// <summary>
	/// This is the value the poll last saw or announced; null means the next poll announces
	/// whatever the device reports.
	/// </summary>
	private string? _lastKnownActiveValue;

	public DiracPresetSelectionCapability(
		INetworkedAudioComponent audioComponent,
		INotificationService notificationService,
		ILoggerFactory loggerFactory,
		IUsageTelemetry usageTelemetry
	)
	{
		_audioComponent = audioComponent;
		_notificationService = notificationService;
		_logger = loggerFactory.CreateLogger<DiracPresetSelectionCapability>();
		_usageTelemetry = usageTelemetry;
	}

	public string AudioComponentId => _audioComponent.Id;

	public AudioComponentType ComponentType => AudioComponentType.Amplifier;

	public async Task<IReadOnlyCollection<DiracPreset>> GetPresets()
	{
		var (presets, _, _) = await FetchDiracSettings();
		return presets;
	}

	public async Task<DiracPreset?> GetActivePreset()
	{
		var (presets, _, _) = await FetchDiracSettings();
		return presets.FirstOrDefault(p => p.IsActive);
	}

	public async Task SelectPreset(string presetValue)
	{
		var hostname = _audioComponent.Hostname;
		var url = $"http://{HostAndPort(hostname)}/alsa_setting?eq-dirac={Uri.EscapeDataString(presetValue)}";
		try
		{
			var response = await HttpClient.GetAsync(url);
			response.EnsureSuccessStatusCode();
			// A value of "0" is recorded as turning Dirac off and any other value as a profile
			// choice; failures are tracked and then rethrown.
			_usageTelemetry.Track("dirac", "profile-selected", presetValue == "0" ? "off" : "profile", result: "succeeded");
		}
		catch
		{
			_usageTelemetry.Track("dirac", "profile-selected", presetValue == "0" ? "off" : "profile", result: "failed");
			throw;
		}
	}

	public async Task<bool> IsDiracEnabled()
	{
		var (_, activeValue, _) = await FetchDiracSettings();
		return activeValue is not null && activeValue != "0";
	}

	public async Task<bool> IsDiracAccessible()
	{
		try
		{
			// Network or XML failures count as inaccessible instead of propagating, and a
			// reachable device without an eq-dirac setting also yields false.
			var (_, _, accessible) = await FetchDiracSettings(extendedLogging: true);
			return accessible;
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Dirac settings could not be read");
			return false;
		}
	}

	public async Task EnableDirac()
	{
		var (presets, activeValue, _) = await FetchDiracSettings();
		if (activeValue is not null && activeValue != "0") return; // already enabled
		// With nothing remembered and presets "1" and "2" listed, "1" is chosen; after a disable
		// from "2", "2" is restored. If no presets are listed, nothing is sent.
		var valueToActivate = _lastNonOffPresetValue
			?? presets.FirstOrDefault(p => p.Value != "0")?.Value;
		if (valueToActivate is null) return;

		await SelectPreset(valueToActivate);

		// The device is read again instead of trusting the requested value, and the last-known
		// value is set so the poll does not announce this change again.
		var (updatedPresets, _, _) = await FetchDiracSettings();
		var active = updatedPresets.FirstOrDefault(p => p.IsActive);
		if (active is not null)
		{
			_lastNonOffPresetValue = active.Value;
			_lastKnownActiveValue = active.Value;
			await _notificationService.Notify(new DiracActivePresetChangedNotification(AudioComponentId, active));
		}
	}

	public async Task DisableDirac()
	{
		var (_, activeValue, _) = await FetchDiracSettings();
		if (activeValue is null || activeValue == "0") return; // already off
		_lastNonOffPresetValue = activeValue;
		await SelectPreset("0");

		var (updatedPresets, _, _) = await FetchDiracSettings();
		// Because FetchDiracSettings drops the "0" entry, no listed preset is active once the
		// device reports off, so the synthesized Off preset is announced.
		var offPreset = updatedPresets.FirstOrDefault(p => p.IsActive) ?? new DiracPreset("Off", "0", true);
		_lastKnownActiveValue = "0";
		await _notificationService.Notify(new DiracActivePresetChangedNotification(AudioComponentId, offPreset));
	}

	public void StartMonitoring()
	{
		// Cancelling any earlier loop keeps at most one poll running per instance. It also clears
		// the last-known value, so the first poll announces the current state; the new task is not
		// awaited.
		StopMonitoring();
		_pollCts = new CancellationTokenSource();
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
			// Errors other than cancellation are swallowed, so a network failure skips only one
			// cycle before the next 300 ms delay.
			try
			{
				await Task.Delay(300, cancellationToken);
				var (presets, activeValue, _) = await FetchDiracSettings();
				// If a stop is requested during the fetch, its result is discarded instead of
				// being announced after StopMonitoring.
				if (cancellationToken.IsCancellationRequested) break;
				if (activeValue is not null && activeValue != _lastKnownActiveValue)
				{
					_lastKnownActiveValue = activeValue;

					if (activeValue != "0")
					{
						_lastNonOffPresetValue = activeValue;
					}

					var activePreset = presets.FirstOrDefault(p => p.IsActive)
						?? (activeValue == "0" ? new DiracPreset("Off", "0", true) : null);
					if (activePreset is not null)
					{
						await _notificationService.Notify(new DiracActivePresetChangedNotification(AudioComponentId, activePreset));
					}
				}
			}
			catch (OperationCanceledException) { break; }
			catch { }
		}
	}
	async Task<IReadOnlyList<DiracProfile>> IDiracProfileCapability.GetProfiles()
	{
		var presets = await GetPresets().ConfigureAwait(false);
		return presets.Select(p => new DiracProfile(p.Name, p.Value, p.IsActive)).ToList();
	}

	async Task<OperationResult> IDiracProfileCapability.SelectProfile(string profileValue)
	{
		try
		{
			await SelectPreset(profileValue).ConfigureAwait(false);
			return OperationResult.Success();
		}
		catch (Exception ex)
		{
			// Exceptions become a failed result carrying the message, whereas SelectPreset
			// rethrows them.
			return OperationResult.Failure(ex.Message);
		}
	}

	/// <summary>
	/// The player's address as the user gave it ("host[:port]"); port 11000 unless one is given.
	/// </summary>
	private static string HostAndPort(string hostname) => hostname.Contains(':') ? hostname : $"{hostname}:11000";

	private async Task<(List<DiracPreset> presets, string? activeValue, bool accessible)> FetchDiracSettings(bool extendedLogging = false)
	{
		var hostname = _audioComponent.Hostname;
		var url = $"http://{HostAndPort(hostname)}/Settings?expand=1";

		if (extendedLogging) _logger.LogTrace("Fetching Dirac settings from {Url}", url);
		// HTTP errors, timeouts and malformed XML propagate from here; only IsDiracAccessible and
		// the poll catch them.
		var response = await HttpClient.GetStringAsync(url);

		var doc = XDocument.Parse(response);

		if(extendedLogging) _logger.LogTrace("Fetched Dirac settings from {Url}:\r\n {response}", url, response);
		var presets = new List<DiracPreset>();
		string? currentValue = null;

		// Only the first setting with id eq-dirac is used: its value attribute is the current
		// selection and its value children are the choices.
		var setting = doc.Descendants("setting").FirstOrDefault(s => (string?)s.Attribute("id") == "eq-dirac");
		if (setting is null) return (presets, currentValue, false);

		currentValue = (string?)setting.Attribute("value");

		foreach (var value in setting.Elements("value"))
		{
			var displayName = (string?)value.Attribute("displayName");
			var name = (string?)value.Attribute("name");

			if (displayName is null || name is null) continue;

			// The off entry is excluded, so the list holds only real presets, and while Dirac is
			// off none of them is active.
			if (name == "0") continue;

			var isActive = name == currentValue;

			presets.Add(new DiracPreset(displayName, name, isActive));
		}

		return (presets, currentValue, true);
	}
}
