/*
 * A named scene holding an editable list of action settings.
 */
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Scenes;

public sealed class Scene
{
    public Scene(string id, string name, SceneActionSettings[] actions)
    {
        Id = id;
        Name = name;
        // Copies the given array, so later edits to that array don't reach Actions; a null array
        // throws ArgumentNullException.
        Actions = new List<SceneActionSettings>(actions);
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public List<SceneActionSettings> Actions { get; }
}
