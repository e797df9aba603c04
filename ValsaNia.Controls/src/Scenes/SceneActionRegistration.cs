using ValsaNia.Contracts.Features.Scenes;

namespace ValsaNia.Controls.Scenes;

/// <summary>
/// Describes a scene action and which audio components it can target.
/// </summary>
public class SceneActionRegistration
{
    /// <summary>
    /// Gets the scene action encapsulated by this registration.
    /// </summary>
    public ISceneAction SceneAction { get; }

    /// <summary>
    /// Gets whether the scene action applies generally rather than to a component.
    /// </summary>
    public bool IsGeneral { get; }

    /// <summary>
    /// Gets the ids of the specific audio components the scene action targets, if any.
    /// </summary>
    public string[]? AudioComponentIds { get; }

    /// <summary>
    /// Private so that callers go through the three factories, which keep IsGeneral and
    /// AudioComponentIds consistent.
    /// </summary>
    private SceneActionRegistration(ISceneAction sceneAction, bool isGeneral, string[]? audioComponentIds)
    {
        SceneAction = sceneAction;
        IsGeneral = isGeneral;
        AudioComponentIds = audioComponentIds;
    }

    /// <summary>
    /// Creates a registration for a scene action that applies generally.
    /// </summary>
    public static SceneActionRegistration General(ISceneAction sceneAction)
    {
        // A general registration never carries component ids.
        return new SceneActionRegistration(sceneAction, true, null);
    }

    /// <summary>
    /// Creates a registration for a scene action that targets a component category.
    /// </summary>
    public static SceneActionRegistration ForCategory(ISceneAction sceneAction)
    {
        // A category registration is told apart from a general one only by IsGeneral being false
        // with null ids.
        return new SceneActionRegistration(sceneAction, false, null);
    }

    /// <summary>
    /// Creates a registration for a scene action that targets the specified audio components.
    /// </summary>
    public static SceneActionRegistration ForSpecificComponents(ISceneAction sceneAction, string[] audioComponentIds)
    {
        // The array is stored as given, and a null or empty array is not rejected; with null ids
        // this cannot be told apart from a category registration.
        return new SceneActionRegistration(sceneAction, false, audioComponentIds);
    }
}
