/*
 * Scene action tied to one audio component, whose id it reads from the action's settings.
 */
namespace ValsaNia.Contracts.Features.Scenes;

public interface IAudioComponentSpecificSceneAction : ISceneAction
{
    string GetAudioComponentId(SceneActionSettings actionSettings);
}
