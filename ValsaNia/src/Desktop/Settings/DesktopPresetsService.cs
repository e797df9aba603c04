/*
 * Exposes saved presets while checking the current licence before saves and runs, and again inside
 * each preset action as it runs. It wraps a SharedPresetsService: the constructor hands it a
 * delegate that builds guarded copies of every entry in Actions, where those standard actions are
 * merged with plugin actions and deduplicated by id. Reads and the change event pass straight
 * through to the engine. Adds and updates call RequireAccess and then Write, which routes the
 * change through an atomic update when the settings are file-backed. Runs go through Execute,
 * where a one-slot semaphore rejects a second run while one is still in progress.
 */
using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Desktop.Platform;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Presentation.Presets;

namespace ValsaNia.Desktop.Settings;

/// <summary>Desktop preset storage facade that applies settings access rules at execution time.</summary>
internal sealed class DesktopPresetsService : IPresetsService
{
	/// <summary>
	/// The engine gets its actions through a delegate that reads Actions, so plugin actions are
	/// read again each time the engine invokes it.
	/// </summary>
	private readonly SharedPresetsService engine;
	private readonly IPresetAction[] standardActions;
	private readonly IFeatureManager? features;
	private readonly IUserSettings settings;
	private readonly DesktopLicenseProvider license;
	private readonly IEntitlementService entitlements;
	/// <summary>
	/// Single slot used with a zero timeout, so overlapping runs are rejected rather than queued.
	/// </summary>
	private readonly SemaphoreSlim executions = new(1, 1);

	public DesktopPresetsService(
		IUserSettings settings,
		IEnumerable<IPresetAction> actions,
		IAudioComponentManager manager,
		IAudioComponentRegistry registry,
		IEntitlementService entitlements,
		INotificationService notifications,
		IUsageTelemetry telemetry,
		IOperationFailureTracker failures,
		PresetExecutionActivity activity,
		DesktopLicenseProvider license,
		IFavoriteDevicesService favorites,
		IDeviceControlEntitlementService deviceEntitlements,
		IControlledAudioComponentResolver current,
		IFeatureManager? features = null)
	{
		this.settings = settings;
		this.license = license;
		this.entitlements = entitlements;
		standardActions = actions.ToArray();
		this.features = features;
		// CanExecute is passed as a delegate, so each guarded action reads the licence state when
		// it runs, not when the service is built. Sound-control actions get GuardedSoundAction so
		// the wrapper still implements ISoundControlPresetAction.
		engine = new(
			settings,
			() => Actions.Select(action => action is ISoundControlPresetAction
				? new GuardedSoundAction(action, () => CanExecute, favorites, deviceEntitlements, current)
				: new GuardedAction(action, () => CanExecute, favorites, deviceEntitlements, current)).ToArray(),
			manager, registry, entitlements, notifications, telemetry, failures, activity);
	}

	/// <summary>Gets the actions shown by the add-action picker.</summary>
	public IReadOnlyList<IPresetAction> Actions =>
		standardActions.Concat(PluginActions.Select(item => item.Registration.PresetAction)).DistinctBy(action => action.Id).ToArray();

	/// <summary>Gets actions supplied by optional desktop plugins.</summary>
	public IEnumerable<(IProvidePresetActions<Control> Provider, PresetActionRegistration Registration)> PluginActions =>
		(features?.GetAllActiveFeatures().OfType<IProvidePresetActions<Control>>() ?? []).SelectMany(provider =>
			provider.GetPresetActions().Select(registration => (provider, registration)));

	/// <summary>Gets the configured maximum, or zero without platform support.</summary>
	public int Maximum => entitlements.HasEntitlement<MaxNofPresetsEntitlement>()
		? entitlements.GetEntitlement<MaxNofPresetsEntitlement>().Value : 0;

	/// <summary>Gets whether saving and execution can proceed without racing a license change.</summary>
	public bool CanExecute => !license.Busy && license.GetCurrentLicense() is not null && Maximum > 0;
	/// <summary>
	/// Handlers are attached directly to the engine's event, so the engine is the sender.
	/// </summary>
	public event EventHandler? PresetsChanged
	{
		add => engine.PresetsChanged += value; remove => engine.PresetsChanged -= value;
	}

	/// <summary>Gets saved presets.</summary>
	public Preset[] GetPresets() => engine.GetPresets();

	/// <summary>Gets saved presets that contain a sound control.</summary>
	public Preset[] GetPresetsWithSoundControls() => engine.GetPresetsWithSoundControls();

	/// <summary>Adds a validated preset to settings.</summary>
	/// <param name="preset">The preset to add.</param>
	public void AddPreset(Preset preset)
	{
		// The check runs before Write, so a failed check leaves settings untouched.
		RequireAccess();
		Write(() => engine.AddPreset(preset));
	}

	/// <summary>Updates a validated preset in settings.</summary>
	/// <param name="preset">The preset to update.</param>
	public void UpdatePreset(Preset preset)
	{
		RequireAccess();
		Write(() => engine.UpdatePreset(preset));
	}

	/// <summary>Removes a preset from settings.</summary>
	/// <param name="id">The preset id.</param>
	public void RemovePreset(string id) => Write(() => engine.RemovePreset(id));

	private void Write(Action change)
	{
		// Only JsonUserSettings gets UpdateAtomically; any other settings implementation runs the
		// change directly.
		if (settings is JsonUserSettings file) file.UpdateAtomically(change); else change();
	}

	/// <summary>Executes a preset against connected audio components.</summary>
	/// <param name="preset">The preset to execute.</param>
	/// <returns>The preset execution result.</returns>
	public Task<PresetExecutionResult> ExecutePreset(Preset preset) => Execute(preset, false);

	/// <summary>Executes only sound controls from this preset.</summary>
	public Task<PresetExecutionResult> ExecuteSoundControls(Preset preset) => Execute(preset, true);

	private async Task<PresetExecutionResult> Execute(Preset preset, bool soundOnly)
	{
		// WaitAsync(0) returns false at once when another run holds the slot, and no release
		// happens on that path because the try block is never entered.
		if (!await executions.WaitAsync(0)) throw new InvalidOperationException("Another preset is still running.");
		// RequireAccess is inside the try, so the slot is released even when the access check
		// throws.
		try { RequireAccess(); return soundOnly ? await engine.ExecuteSoundControls(preset) : await engine.ExecutePreset(preset); }
		finally { executions.Release(); }
	}
	private void RequireAccess()
	{
		if (!CanExecute) throw new InvalidOperationException("Activate a licence with presets enabled before saving or running a preset.");
	}

	/// <summary>
	/// Adds only the marker interface to GuardedAction, keeping sound-control actions recognisable
	/// after wrapping.
	/// </summary>
	private sealed class GuardedSoundAction(IPresetAction action, Func<bool> entitled, IFavoriteDevicesService favorites, IDeviceControlEntitlementService deviceEntitlements, IControlledAudioComponentResolver current)
		: GuardedAction(action, entitled, favorites, deviceEntitlements, current), ISoundControlPresetAction;

	private class GuardedAction(IPresetAction action, Func<bool> entitled, IFavoriteDevicesService favorites, IDeviceControlEntitlementService deviceEntitlements, IControlledAudioComponentResolver current) : IMultiComponentPresetAction
	{
		public string Id => action.Id;
		public string DisplayName => action.DisplayName;
		public string Description => action.Description;
		public string Category => action.Category;
		public bool AllowMultipleInstances => action.AllowMultipleInstances;
		/// <summary>
		/// Always true, whatever the wrapped action reports.
		/// </summary>
		public bool StopPresetOnFailure => true;
		/// <summary>
		/// Returns an empty string for actions that do not target one specific component.
		/// </summary>
		public string GetAudioComponentId(PresetActionSettings settings) => action is IAudioComponentSpecificPresetAction specific ? specific.GetAudioComponentId(settings) : "";
		/// <summary>
		/// Resolution order: multi-component ids, then the single specific id, then the component
		/// currently controlled for the action's type, otherwise none. For the current-target case,
		/// no controlled component means an exception instead of an empty id.
		/// </summary>
		public IEnumerable<string> GetAudioComponentIds(PresetActionSettings settings) => action is IMultiComponentPresetAction multi
			? multi.GetAudioComponentIds(settings)
			: action is IAudioComponentSpecificPresetAction specific
				? [specific.GetAudioComponentId(settings)]
				: action is ICurrentAudioComponentPresetAction currentTarget
					? [current.FindControlledAudioComponent(currentTarget.GetAudioComponentType(settings))?.Id ?? throw new InvalidOperationException("Select and connect a device before running this preset.")]
					: [];
		public Task Execute(PresetExecutionContext context, PresetActionSettings settings)
		{
			// Checked again for every action, so a licence change partway through a preset stops
			// the later actions.
			if (!entitled()) throw new InvalidOperationException("Preset control is no longer available with this licence.");
			// Each id must be among the first MaxControllableDevices favourites and pass
			// CanControl. With a limit of 2 and favourites A, B, C, an action on C throws even
			// though C is saved. Actions with no ids skip the loop.
			foreach (var id in GetAudioComponentIds(settings))
				if (!favorites.GetFavoriteDevices().Take(deviceEntitlements.MaxControllableDevices).Any(device => device.Id == id) || !deviceEntitlements.CanControl(id))
					throw new InvalidOperationException("A device in this preset is not available for control. Check your saved devices and licence.");
			return action.Execute(context, settings);
		}
	}
}
