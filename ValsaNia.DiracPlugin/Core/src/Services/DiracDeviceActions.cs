/*
 * Writes Dirac preset changes to an amplifier, plus a seek on a music player, through the shared
 * action executor. Select, SetEnabled and Toggle all go through Execute. Execute checks the Dirac
 * licence and, when asked, that the id is still the controlled amplifier: once on call and again
 * inside the executor callback. SetEnabled treats the value "0" as Dirac off and remembers each
 * device's last non-"0" preset in _lastProfiles so that re-enabling can return to it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.DiracPlugin.Features.Dirac.Entitlements;

namespace ValsaNia.DiracPlugin.Features.Dirac.Services;

public sealed class DiracDeviceActions(
	IAudioComponentActionExecutor executor,
	IControlledAudioComponentResolver current,
	IEntitlementService entitlements)
{
	/// <summary>
	/// Keyed by component id. The dictionary is concurrent because it is updated from executor
	/// callbacks.
	/// </summary>
	private readonly ConcurrentDictionary<string, string> _lastProfiles = new();

	public Task Select(string id, string value, bool requireCurrent = true, CancellationToken token = default) =>
		Execute(id, capability => capability.SelectPreset(value), requireCurrent, token);

	/// <summary>
	/// Example: the active preset is "3" and enabled is false, so "3" is remembered and "0" is
	/// selected. Later, with enabled true and active "0", the remembered "3" is selected if the
	/// device still lists it, otherwise the first non-"0" preset. If the device is already on a
	/// non-"0" preset, nothing is selected.
	/// </summary>
	public async Task SetEnabled(string id, bool enabled, bool requireCurrent = true, CancellationToken token = default)
	{
		string? target = null;

		await Execute(id, async capability =>
		{
			var activeProfile = await capability.GetActivePreset();
			if (activeProfile?.Value is not null and not "0")
				_lastProfiles[id] = activeProfile.Value;

			if (!enabled)
			{
				target = "0";
				return;
			}

			if (activeProfile?.Value is not null and not "0")
				return;

			var profiles = await capability.GetPresets();
			var remembered = _lastProfiles.GetValueOrDefault(id);
			target = profiles.FirstOrDefault(profile => profile.Value == remembered && profile.Value != "0")?.Value
				?? profiles.FirstOrDefault(profile => profile.Value != "0")?.Value;
		}, requireCurrent, token);

		// The selection runs as a separate Execute after the read finishes, so both checks are
		// repeated before the write.
		if (target is not null)
			await Select(id, target, requireCurrent, token);
	}

	public Task Toggle(string id, CancellationToken token = default) =>
		Execute(id, async capability =>
		{
			var enabled = await capability.IsDiracEnabled();
			// SetEnabled is awaited inside Toggle's own executor callback with requireCurrent left
			// true.
			await SetEnabled(id, !enabled, token: token);
		}, true, token);

	private Task Execute(string id, Func<IDiracPresetSelectionCapability, Task> write, bool requireCurrent, CancellationToken token)
	{
		ValidateCurrent(id, requireCurrent);
		return executor.ExecuteAsync<IDiracPresetSelectionCapability>(
			id,
			(capability, _) =>
			{
				// The check is repeated when the executor actually runs the write, so a licence or
				// amplifier change between the call and execution still stops it.
				ValidateCurrent(id, requireCurrent);
				return write(capability);
			},
			token);
	}

	public Task Seek(string playerId, int seconds, CancellationToken token) =>
		executor.ExecuteAsync<IPlaybackPositionControlCapability>(playerId, (capability, _) =>
		{
			// Only the controlled music player is checked here; no licence check applies to
			// seeking.
			if (current.FindControlledAudioComponent(AudioComponentType.MusicPlayer)?.Id != playerId)
				throw new InvalidOperationException("The selected music player changed.");
			return capability.SeekTo(seconds);
		}, token);

	private void ValidateCurrent(string id, bool requireCurrent)
	{
		if (!entitlements.HasEntitlement<DiracEntitlement>() || !entitlements.GetEntitlement<DiracEntitlement>().Value)
			throw new InvalidOperationException("Dirac control is not available with this licence.");

		if (requireCurrent && current.FindControlledAudioComponent(AudioComponentType.Amplifier)?.Id != id)
			throw new InvalidOperationException("The selected amplifier changed. Choose the sound again.");
	}
}
