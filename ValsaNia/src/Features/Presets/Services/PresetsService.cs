/*
 * Stores presets in the user settings as a key tree. Each preset sits at Presets\{id} with a Name
 * value and Actions and Triggers subkeys, and each action or trigger has a Type and a Parameters
 * subkey whose entries hold a Value. GetPresets rebuilds Preset objects from that tree, capped by
 * the licensed preset count. Add and update share SavePreset, which rewrites the action and
 * trigger subkeys and then raises PresetsChanged and a notification. Execution resolves each
 * action type through the injected providers, acquires and connects the audio components the
 * actions name, runs the actions in Order, collects per-action errors, tracks coarse telemetry and
 * releases every acquired component afterwards.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Features.Presets.Notifications;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Entitlement.Entitlements;

namespace ValsaNia.Features.Presets.Services
{
    internal class PresetsService : IPresetsService
    {
        private readonly IUserSettings _userSettings;
        /// <summary>
        /// Materialised once, so each lookup walks the same providers in the same order.
        /// </summary>
        private readonly IProvidePresetActions[] _presetActionProviders;
        private readonly IAudioComponentRegistry _audioComponentRegistry;
        private readonly IAudioComponentManager _audioComponentManager;
        private readonly IEntitlementService _entitlementService;
        private readonly INotificationService _notificationService;
        private readonly IUsageTelemetry _usageTelemetry;
        private readonly IOperationFailureTracker _operationFailureTracker;
        private readonly PresetExecutionActivity _executionActivity;

        public event EventHandler? PresetsChanged;

        /// <summary>
        /// Read on every use, so an entitlement change applies on the next call. With no
        /// MaxNofPresetsEntitlement the limit is 0: GetPresets returns nothing and AddPreset always
        /// throws.
        /// </summary>
        private int MaxPresets
        {
            get
            {
                if (!_entitlementService.HasEntitlement<MaxNofPresetsEntitlement>())
                    return 0;
                return _entitlementService.GetEntitlement<MaxNofPresetsEntitlement>().Value;
            }
        }

        public PresetsService(IUserSettings userSettings,
            IEnumerable<IProvidePresetActions> presetActionProviders,
            IAudioComponentManager audioComponentManager,
            IAudioComponentRegistry audioComponentRegistry,
            IEntitlementService entitlementService,
            INotificationService notificationService,
            IUsageTelemetry usageTelemetry,
            IOperationFailureTracker operationFailureTracker,
            PresetExecutionActivity? executionActivity = null)
        {
            _userSettings = userSettings;
            // ToArray enumerates the injected sequence once, here, rather than on every action
            // lookup.
            _presetActionProviders = presetActionProviders.ToArray();
            _audioComponentManager = audioComponentManager;
            _audioComponentRegistry = audioComponentRegistry;
            _entitlementService = entitlementService;
            _notificationService = notificationService;
            _usageTelemetry = usageTelemetry;
            _operationFailureTracker = operationFailureTracker;
            _executionActivity = executionActivity;
        }

        /// <summary>
        /// Take limits enumeration, so only the first MaxPresets preset keys are actually read. For
        /// example, with a limit of 2 and five stored presets, the settings of the last three are
        /// never loaded and are not validated.
        /// </summary>
        public Preset[] GetPresets()
        {
            return
                _userSettings.GetKeys("Presets")
                    .Select(id =>
                    {
                        const string presetKeyFormat = @"Presets\{0}";
                        var presetKey = string.Format(presetKeyFormat, id);

                        var actionsKeyFormat = @"Presets\{0}\Actions";
                        var actionsKey = string.Format(actionsKeyFormat, id);
                        var actions = _userSettings.GetKeys(actionsKey)
                            .Select(actionId => GetPresetActionSettings(id, actionId)).ToArray();

                        var triggersKeyFormat = @"Presets\{0}\Triggers";
                        var triggersKey = string.Format(triggersKeyFormat, id);
                        var triggers = _userSettings.GetKeys(triggersKey).Select(triggerId => GetPresetTriggerSettings(id, triggerId)).ToArray();

                        // A missing Name becomes an empty string rather than null.
                        return new Preset(id, _userSettings.GetValue(presetKey, "Name") ?? string.Empty, actions, triggers);
                    })
                    .Take(MaxPresets)
                    .ToArray();
        }

        /// <summary>
        /// A preset qualifies if at least one action type resolves to a sound-control action. Types
        /// with no provider resolve to null and simply do not count.
        /// </summary>
        public Preset[] GetPresetsWithSoundControls()
        {
            return GetPresets()
                .Where(preset => preset.Actions.Any(actionSettings => FindActionFor(actionSettings.Type) is ISoundControlPresetAction))
                .ToArray();
        }

        /// <summary>
        /// Throws when Type is missing or empty, which makes the whole GetPresets call fail for
        /// that preset.
        /// </summary>
        private PresetActionSettings GetPresetActionSettings(string presetId, string actionId)
        {
            var actionKeyFormat = @"Presets\{0}\Actions\{1}";
            var actionKey = string.Format(actionKeyFormat, presetId, actionId);
            var type = _userSettings.GetValue(actionKey, "Type");
            var order = _userSettings.GetValue(actionKey, "Order");
            if (string.IsNullOrEmpty(type))
                throw new InvalidOperationException($"Preset action {actionId} in Preset {presetId} is missing a type.");

            // Order falls back to 0 when it is absent or not an integer, so "abc" sorts as 0 at
            // execution time.
            var presetActionSettings = new PresetActionSettings(actionId, type, int.TryParse(order, out var o) ? o : 0);

            var parametersKeyFormat = @"Presets\{0}\Actions\{1}\Parameters";
            var parametersKey = string.Format(parametersKeyFormat, presetId, actionId);
            foreach (var key in _userSettings.GetKeys(parametersKey))
            {
                var parameterKey = $@"{parametersKey}\{key}";
                var value = _userSettings.GetValue(parameterKey, "Value");
                // Parameters whose Value is missing are left out of the dictionary instead of
                // being stored as null.
                if (value != null)
                    presetActionSettings.Parameters[key] = value;
            }

            return presetActionSettings;
        }

        /// <summary>
        /// Mirrors GetPresetActionSettings but has no Order, and it likewise throws on a missing
        /// Type.
        /// </summary>
        private PresetTriggerSettings GetPresetTriggerSettings(string presetId, string triggerId)
        {
            var triggerKeyFormat = @"Presets\{0}\Triggers\{1}";
            var triggerKey = string.Format(triggerKeyFormat, presetId, triggerId);
            var type = _userSettings.GetValue(triggerKey, "Type");
            if (string.IsNullOrEmpty(type))
                throw new InvalidOperationException($"Preset trigger {triggerId} in Preset {presetId} is missing a type.");

            var presetTriggerSettings = new PresetTriggerSettings(triggerId, type);

            var parametersKeyFormat = @"Presets\{0}\Triggers\{1}\Parameters";
            var parametersKey = string.Format(parametersKeyFormat, presetId, triggerId);
            foreach (var key in _userSettings.GetKeys(parametersKey))
            {
                var parameterKey = $@"{parametersKey}\{key}";
                var value = _userSettings.GetValue(parameterKey, "Value");
                if (value != null)
                    presetTriggerSettings.Parameters[key] = value;
            }

            return presetTriggerSettings;
        }

        /// <summary>
        /// Counts only presets within the current limit. With a limit of 3 and three presets
        /// stored, Length 3 &gt;= 3 throws before anything is saved.
        /// </summary>
        public void AddPreset(Preset preset)
        {
            if (GetPresets().Length >= MaxPresets)
                throw new InvalidOperationException($"Cannot add more than {MaxPresets} Preset(s). Please upgrade your license to create unlimited Presets.");

            SavePreset(preset);
            _usageTelemetry.Track("presets",
                "created", PresetShape(preset), null, null);
        }

        /// <summary>
        /// Performs no limit check, so updating an existing preset works even when the limit has
        /// been reached.
        /// </summary>
        public void UpdatePreset(Preset preset)
        {
            SavePreset(preset);
            _usageTelemetry.Track("presets",
                "updated", PresetShape(preset), null, null);
        }

        /// <summary>
        /// Works for both insert and update. A new Id simply creates a new key, and an existing Id
        /// overwrites its Name.
        /// </summary>
        private void SavePreset(Preset preset)
        {
            var presetKeyFormat = @"Presets\{0}";
            var presetKey = string.Format(presetKeyFormat, preset.Id);
            _userSettings.SetValue(presetKey, "Name", preset.Name);

            var actionsKeyFormat = @"Presets\{0}\Actions";
            var actionsKey = string.Format(actionsKeyFormat, preset.Id);
            // Existing action subkeys are deleted before the new ones are written. Without this,
            // actions removed from the preset would still be read back by GetPresets.
            var existingActionKeys = _userSettings.GetKeys(actionsKey);
            foreach (var key in existingActionKeys)
                _userSettings.DeleteKey(actionsKey, key);

            foreach (var presetActionSettings in preset.Actions)
            {
                var actionKeyFormat = @"Presets\{0}\Actions\{1}";
                var actionKey = string.Format(actionKeyFormat, preset.Id, presetActionSettings.Id);
                _userSettings.SetValue(actionKey, "Type", presetActionSettings.Type);

                // Order is stored as text and parsed back with TryParse when read.
                _userSettings.SetValue(actionKey, "Order", presetActionSettings.Order.ToString());

                foreach (var parameter in presetActionSettings.Parameters)
                {
                    var parameterKeyFormat = @"Presets\{0}\Actions\{1}\Parameters\{2}";
                    var parameterKey = string.Format(parameterKeyFormat, preset.Id, presetActionSettings.Id, parameter.Key);
                    _userSettings.SetValue(parameterKey, "Value", parameter.Value);
                }
            }

            var triggersKeyFormat = @"Presets\{0}\Triggers";
            var triggersKey = string.Format(triggersKeyFormat, preset.Id);
            // Triggers are cleared and rewritten the same way as actions.
            var existingTriggerKeys = _userSettings.GetKeys(triggersKey);
            foreach (var key in existingTriggerKeys)
                _userSettings.DeleteKey(triggersKey, key);

            foreach (var presetTriggerSettings in preset.Triggers)
            {
                var triggerKeyFormat = @"Presets\{0}\Triggers\{1}";
                var triggerKey = string.Format(triggerKeyFormat, preset.Id, presetTriggerSettings.Id);
                _userSettings.SetValue(triggerKey, "Type", presetTriggerSettings.Type);

                foreach (var parameter in presetTriggerSettings.Parameters)
                {
                    var parameterKeyFormat = @"Presets\{0}\Triggers\{1}\Parameters\{2}";
                    var parameterKey = string.Format(parameterKeyFormat, preset.Id, presetTriggerSettings.Id, parameter.Key);
                    _userSettings.SetValue(parameterKey, "Value", parameter.Value);
                }
            }

            // Raised only after all writes, so listeners that call GetPresets see the saved state.
            PresetsChanged?.Invoke(this, EventArgs.Empty);
            _notificationService.Notify(new PresetUpsertedNotification(preset));
        }

        /// <summary>
        /// Deletes the whole preset key under Presets. It raises the same change event and sends a
        /// delete notification, and the telemetry carries no shape.
        /// </summary>
        public void RemovePreset(string id)
        {
            _userSettings.DeleteKey("Presets", id);

            PresetsChanged?.Invoke(this, EventArgs.Empty);
            _notificationService.Notify(new PresetDeletedNotification(id));
            _usageTelemetry.Track("presets",
                "deleted", null, null, null);
        }

        /// <summary>
        /// Asks each provider in turn for its actions and returns the first whose Id equals the
        /// stored type name, so an earlier provider wins on duplicate ids. Returns null when
        /// nothing matches.
        /// </summary>
        private IPresetAction? FindActionFor(string typeName)
        {
            foreach (var provider in _presetActionProviders)
            {
                var action = provider.GetPresetActions()
                    .Select(r => r.PresetAction)
                    .FirstOrDefault(a => a.Id == typeName);
                if (action is not null)
                    return action;
            }
            return null;
        }

        /// <summary>
        /// Throwing variant used during execution: an unknown action type aborts the run.
        /// </summary>
        private IPresetAction GetActionFor(string typeName)
        {
            var action = FindActionFor(typeName);
            if (action is null)
                throw new InvalidOperationException($"No provider found for Preset action type '{typeName}'.");
            return action;
        }

        public Task<PresetExecutionResult> ExecutePreset(Preset preset)
        {
            return ExecuteActions(preset, preset.Actions);
        }

        /// <summary>
        /// Runs only the sound-control actions, under a temporary preset with the same Id and Name
        /// and no triggers. Unknown types are filtered out here rather than causing GetActionFor to
        /// throw.
        /// </summary>
        public Task<PresetExecutionResult> ExecuteSoundControls(Preset preset)
        {
            var actions = preset.Actions
                .Where(actionSettings => FindActionFor(actionSettings.Type) is ISoundControlPresetAction)
                .ToArray();
            var oneOff = new Preset(preset.Id, preset.Name, actions, null);
            return ExecuteActions(oneOff, actions);
        }

        private async Task<PresetExecutionResult> ExecuteActions(Preset preset, IReadOnlyCollection<PresetActionSettings> actions)
        {
            // The activity is optional. When it is null, execution is null and nothing is
            // disposed.
            using var execution = _executionActivity?.Begin();

            // Acquire all audio components the preset's actions need before running them and
            // release them afterwards.
            var componentIds = new List<string>();
            // This loop runs before the try block. An unknown type therefore throws here before
            // any component is acquired and without reaching the telemetry in the catch.
            foreach (var actionSettings in actions)
            {
                var action = GetActionFor(actionSettings.Type);
                // A multi-component action contributes only its id list; the continue skips the
                // single-component check for it.
                if (action is IMultiComponentPresetAction multi)
                {
                    foreach (var id in multi.GetAudioComponentIds(actionSettings))
                    {
                        // Ids are de-duplicated, so two actions on the same component lead to a
                        // single acquire and a single release.
                        if (!componentIds.Contains(id))
                            componentIds.Add(id);
                    }
                    continue;
                }
                if (action is IAudioComponentSpecificPresetAction required)
                {
                    var id = required.GetAudioComponentId(actionSettings);
                    if (!componentIds.Contains(id))
                        componentIds.Add(id);
                }
            }

            var audioComponents = new List<IAudioComponent>();
            try
            {
                foreach (var componentId in componentIds)
                {
                    var registration = _audioComponentRegistry.FindRegistrationById(componentId);
                    // Ids that are not registered are skipped silently, and the actions that use
                    // them run without that component in the context.
                    if (registration == null)
                        continue;
                    var audioComponent = await _audioComponentManager.AcquireAsync(registration, nameof(PresetsService));
                    // Added before connecting, so a component whose StartConnecting throws is
                    // still released in the finally block.
                    audioComponents.Add(audioComponent);
                    if (audioComponent.Status != AudioComponentStatus.Connected)
                        await audioComponent.StartConnecting(CancellationToken.None);
                }

                var context = new PresetExecutionContext(preset, audioComponents);

                var errors = new List<PresetActionError>();
                // OrderBy is stable, so actions with equal Order run in their list order. For
                // example, orders 2, 1, 3 run as 1, 2, 3; if the order-1 action fails and has
                // StopPresetOnFailure set, the other two never run.
                foreach (var actionSettings in actions.OrderBy(a => a.Order))
                {
                    var action = GetActionFor(actionSettings.Type);
                    try
                    {
                        await action.Execute(context, actionSettings);
                    }
                    catch (Exception exception)
                    {
                        var error = new PresetActionError(action.DisplayName, action.Description, exception);
                        errors.Add(error);
                        _operationFailureTracker.ReportFailure($"\"{preset.Name}\": {error.ActionDisplayName} failed - {error.Message}");
                        if (action.StopPresetOnFailure)
                            break;
                    }
                }

                // Any recorded error, even when later actions succeeded, makes the outcome a
                // partial failure in telemetry.
                var result = errors.Count == 0
                    ? PresetExecutionResult.Success
                    : new PresetExecutionResult(errors);
                _usageTelemetry.Track("presets",
                    "executed", ActionCountBucket(actions.Count), null,
                    result.HasErrors ? "partial-failure" : "succeeded");
                return result;
            }
            catch
            {
                _usageTelemetry.Track("presets",
                    "executed", ActionCountBucket(actions.Count), null,
                    "failed");
                throw;
            }
            finally
            {
                // Releases under the same owner name that was passed to AcquireAsync, for exactly
                // the components acquired, whether the run succeeded, partly failed or threw.
                foreach (var audioComponent in audioComponents)
                {
                    _audioComponentManager.Release(audioComponent.Id, nameof(PresetsService));
                }
            }
        }

        // Preset shape as coarse count buckets only - never the preset name or action and trigger ids.
        private static string PresetShape(Preset preset) =>
            $"actions:{CountBucket(preset.Actions.Count)};triggers:{CountBucket(preset.Triggers.Count)}";

        /// <summary>
        /// For example, 3 actions give "actions:2-4".
        /// </summary>
        private static string ActionCountBucket(int count) => $"actions:{CountBucket(count)}";

        /// <summary>
        /// Maps a count to a bucket: 0 and 1 stay exact, 2 to 4 give "2-4", and anything larger,
        /// such as 7, gives "5+".
        /// </summary>
        private static string CountBucket(int count) => count switch
        {
            0 => "0",
            1 => "1",
            <= 4 => "2-4",
            _ => "5+"
        };
    }
}
