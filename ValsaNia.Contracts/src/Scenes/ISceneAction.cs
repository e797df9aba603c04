/*
 * Contract for a scene action: identifying and display metadata, plus asynchronous execution
 * against a scene context and that action's own settings.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.Scenes;

public interface ISceneAction
{
    string Id { get; }
    string DisplayName { get; }
    string Description { get; }
    string Category { get; }

    Task Execute(SceneExecutionContext context, SceneActionSettings actionSettings);
}
