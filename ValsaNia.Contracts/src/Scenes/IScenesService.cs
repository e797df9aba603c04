/*
 * Contract for storing, changing and running scenes, with ScenesChanged to notify listeners;
 * running a scene returns a result that collects any action errors.
 */
using System;
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Scenes;

public interface IScenesService
{
    event EventHandler ScenesChanged;
    Scene[] GetScenes();
    void AddScene(Scene scene);
    void UpdateScene(Scene scene);
    void RemoveScene(string id);
    Task<SceneExecutionResult> ExecuteScene(Scene scene);
}
