/*
 * Stores scenes in user settings under Scenes/<id>, each with a Name and an Actions subtree. Each
 * action holds a Type, an Order and Parameters/<key>/Value. Reads are capped at the licensed
 * maximum, and writes raise ScenesChanged. Executing a scene resolves each action type through the
 * action providers, then acquires the audio components those actions name and starts connecting
 * any that are not connected. It then runs the actions by Order, collecting failures instead of
 * stopping, and finally releases the acquired components.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Controls.Scenes;
using ValsaNia.Features.Entitlement.Entitlements;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Features.Entitlement.Services;

namespace ValsaNia.Features.Scenes.Services;

internal class ScenesService : IScenesService
{
    private readonly IUserSettings _userSettings;
    /// <summary>
    /// Copied to an array once, so every lookup iterates the same fixed set of providers.
    /// </summary>
    private readonly IProvideSceneActions[] _sceneActionProviders;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IEntitlementService _entitlementService;

    public event EventHandler? ScenesChanged;

    /// <summary>
    /// Read on every use, so a licence change takes effect without recreating this singleton. A licence
    /// that grants no MaxNofScenesEntitlement allows no scenes.
    /// </summary>
    private int MaxScenes => _entitlementService.HasEntitlement<MaxNofScenesEntitlement>()
        ? _entitlementService.GetEntitlement<MaxNofScenesEntitlement>().Value : 0;

    public ScenesService(
        IUserSettings userSettings,
        IEnumerable<IProvideSceneActions> sceneActionProviders,
        IAudioComponentManager audioComponentManager,
        IAudioComponentRegistry audioComponentRegistry,
        IEntitlementService entitlementService)
    {
        _userSettings = userSettings;
        _sceneActionProviders = sceneActionProviders.ToArray();
        _audioComponentManager = audioComponentManager;
        _audioComponentRegistry = audioComponentRegistry;
        _entitlementService = entitlementService;
    }

    public Scene[] GetScenes()
    {
        // Each key under Scenes is a scene id, and a missing Name becomes empty. Take(MaxScenes)
        // keeps only the first MaxScenes keys in GetKeys order, so a limit of 0 returns none.
        // Because Select is lazy, scenes beyond the limit are never read, so their actions cannot
        // throw.
        return _userSettings.GetKeys("Scenes")
            .Select(id =>
            {
                var sceneBasePath = Path.Combine("Scenes", id);
                var actionsPath = Path.Combine("Scenes", id, "Actions");
                var actions = _userSettings.GetKeys(actionsPath)
                    .Select(actionId => GetSceneActionSettings(id, actionId))
                    .ToArray();

                return new Scene(id,
                    _userSettings.GetValue(sceneBasePath, "Name") ?? string.Empty,
                    actions);
            })
            .Take(MaxScenes)
            .ToArray();
    }

    private SceneActionSettings GetSceneActionSettings(string sceneId, string actionId)
    {
        var actionPath = Path.Combine("Scenes", sceneId, "Actions", actionId);
        // The ! only silences the nullability warning; the throw below handles a null or empty
        // type.
        var type = _userSettings.GetValue(actionPath, "Type")!;
        var order = _userSettings.GetValue(actionPath, "Order");
        // A missing type makes the whole GetScenes call throw, because actions are read while each
        // scene is built.
        if (string.IsNullOrEmpty(type))
        {
            throw new InvalidOperationException($"Scene action {actionId} in scene {sceneId} is missing a type.");
        }

        var config = new SceneActionSettings
        {
            Id = actionId,
            Type = type,
            // If order is missing/invalid, default to 0 - this ensures deterministic ordering even for missing order, and it won't crash if order is bad.
            Order = int.TryParse(order, out var parsedOrder) ? parsedOrder : 0
        };

        var parametersPath = Path.Combine(actionPath, "Parameters");
        var parameterKeys = _userSettings.GetKeys(parametersPath);
        foreach (var key in parameterKeys)
        {
            var paramPath = Path.Combine(parametersPath, key);
            var value = _userSettings.GetValue(paramPath, "Value");
            // A parameter with no stored Value is left out of the dictionary rather than stored as
            // null.
            if (value != null)
            {
                config.Parameters[key] = value;
            }
        }

        return config;
    }

    public void AddScene(Scene scene)
    {
        // Counts only the scenes visible under the cap; for example, a limit of 3 with 3 stored
        // scenes rejects the add. An id that is already stored gets overwritten by UpdateScene
        // rather than added twice.
        if (GetScenes().Length >= MaxScenes)
        {
            throw new InvalidOperationException(
                $"Cannot add more than {MaxScenes} scene(s). Please upgrade your license to create unlimited scenes.");
        }
        
        UpdateScene(scene);
    }

    public void UpdateScene(Scene scene)
    {
        var scenePath = Path.Combine("Scenes", scene.Id);
        _userSettings.SetValue(scenePath, "Name", scene.Name);
        var actionsPath = Path.Combine("Scenes", scene.Id, "Actions");

        // Remove old actions
        var existingActionsKeys = _userSettings.GetKeys(actionsPath);
        // Deleting every stored action first means actions dropped from the scene do not linger,
        // because the scene is then rewritten in full.
        foreach (var key in existingActionsKeys)
        {
            _userSettings.DeleteKey(actionsPath, key);
        }

        // Add new actions
        foreach (var action in scene.Actions)
        {
            var actionPath = Path.Combine(actionsPath, action.Id);
            _userSettings.SetValue(actionPath, "Type", action.Type);
            // Order is stored as text and read back with int.TryParse.
            _userSettings.SetValue(actionPath, "Order", action.Order.ToString());

            foreach (var param in action.Parameters)
            {
                var paramPath = Path.Combine(actionPath, "Parameters", param.Key);
                _userSettings.SetValue(paramPath, "Value", param.Value);
            }
        }

        // Raised after the write, so handlers that call GetScenes see the new state.
        ScenesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveScene(string id)
    {
        _userSettings.DeleteKey("Scenes", id);
        ScenesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Checks providers in order and returns the first action whose Id equals the stored type name.
    /// An unknown type throws; in ExecuteScene this happens before any component is acquired or any
    /// action runs.
    /// </summary>
    private ISceneAction GetActionFor(string typeName)
    {
        foreach (var provider in _sceneActionProviders)
        {
            var action = provider.GetSceneActions()
                .Select(r => r.SceneAction)
                .FirstOrDefault(a => a.Id == typeName);
            if (action != null) return action;
        }

        throw new InvalidOperationException($"No provider found for scene action type '{typeName}'.");
    }

    public async Task<SceneExecutionResult> ExecuteScene(Scene scene)
    {
        // Discover which audio components are needed
        var audioComponentIds = new List<string>();
        // Collects distinct component ids from component-bound actions, so two actions bound to
        // the same component add its id once.
        foreach (var actionConfig in scene.Actions)
        {
            var action = GetActionFor(actionConfig.Type);

            if (action is IAudioComponentSpecificSceneAction acsa)
            {
                var id = acsa.GetAudioComponentId(actionConfig);
                if (!audioComponentIds.Contains(id))
                {
                    audioComponentIds.Add(id);
                }
            }
        }

        // Acquire all needed audio components
        var audioComponents = new List<IAudioComponent>();
        try
        {
            foreach (var id in audioComponentIds)
            {
                var registration = _audioComponentRegistry.FindRegistrationById(id);
                // Ids with no registration (a removed device) are skipped; their actions run
                // without that component in the context.
                if (registration == null)
                {
                    continue;
                }

                // Each component is added to the list before connecting, so the finally block
                // still releases it if StartConnecting throws.
                var component = await _audioComponentManager.AcquireAsync(registration, "ScenesService");
                audioComponents.Add(component);
                if (component.Status != AudioComponentStatus.Connected)
                {
                    await component.StartConnecting(CancellationToken.None);
                }
            }

            var context = new SceneExecutionContext(scene, audioComponents);
            var errors = new List<SceneActionError>();
            // Runs actions in ascending Order. OrderBy is stable, so actions with equal Order,
            // such as several defaulted to 0, keep their stored sequence.
            foreach (var actionConfig in scene.Actions.OrderBy(a => a.Order))
            {
                var action = GetActionFor(actionConfig.Type);
                try
                {
                    await action.Execute(context, actionConfig);
                }
                catch (Exception ex)
                {
                    // A failing action is recorded, and the next action still runs.
                    errors.Add(new SceneActionError(action.DisplayName, action.Description, ex));
                }
            }

            return errors.Count == 0
                ? SceneExecutionResult.Success
                : new SceneExecutionResult(errors);
        }
        finally
        {
            // Release each acquired component only once
            foreach (var component in audioComponents)
            {
                // Release uses the same owner tag as AcquireAsync. The ids are distinct from the
                // discovery step, so each component is released once.
                _audioComponentManager.Release(component.Id, "ScenesService");
            }
        }
    }
}
