/*
 * Defines a per-scene command that can be bound to a hotkey, plus the handler that runs the
 * matching scene. The command carries only the scene id and name. The handler looks up the id in
 * the scenes service's current list when it executes, runs that scene, and shows an error dialog
 * on the UI dispatcher if the run reports errors.
 */
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Features.Scenes;
using ValsaNia.Features.Scenes.Controls;
using ValsaNia.Features.Hotkeys.Services;

namespace ValsaNia.Features.Scenes.Commands;

/// <summary>
/// Dynamic command that activates a specific scene by ID
/// </summary>
internal class ActivateSceneCommand : IHotkeyCommand, IDynamicCommand
{
    public ActivateSceneCommand(string sceneId, string sceneName)
    {
        SceneId = sceneId;
        // Both identifiers come from the scene id, so each scene gets distinct keys: scene "42"
        // gives Id "ActivateScene:42" and Key "ActivateSceneHotKey:42".
        Id = $"ActivateScene:{sceneId}";
        Key = $"ActivateSceneHotKey:{sceneId}";
        DisplayName = sceneName;
    }

    public string SceneId { get; }
    public string Id { get; }
    public string Key { get; }
    public string DisplayName { get; set; }
    public Hotkey? DefaultHotkey => null;
    public string CategoryDisplayName => "Scenes";
}

internal class ActivateSceneCommandHandler : ICommandHandler<ActivateSceneCommand>
{
    private readonly IScenesService _scenesService;

    public ActivateSceneCommandHandler(IScenesService scenesService)
    {
        _scenesService = scenesService;
    }

    public async Task<IOperationResult> Handle(ActivateSceneCommand command)
    {
        var scenes = _scenesService.GetScenes();
        // An id with no matching scene falls through without running anything.
        var scene = System.Array.Find(scenes, s => s.Id == command.SceneId);

        if (scene != null)
        {
            var result = await _scenesService.ExecuteScene(scene);

            // Show error dialog if there were errors (from hotkey trigger)
            if (result.HasErrors)
            {
                // Dispatcher.Invoke marshals the dialog onto the application's UI thread, because
                // the code after the await may run on another thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    SceneExecutionErrorDialog.ShowIfErrors(result, scene.Name);
                });
            }
        }

        // Success is returned on every path, including unknown ids and runs that reported errors.
        return OperationResult.Success();
    }
}
