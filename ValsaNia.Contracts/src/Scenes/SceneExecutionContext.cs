/*
 * State handed to scene actions while a scene runs: the scene itself and the available audio
 * components indexed by id.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features.Scenes;

public class SceneExecutionContext
{
    public Scene Scene { get; }

    public ReadOnlyDictionary<string, IAudioComponent> Components { get; }

    public SceneExecutionContext(Scene scene, IEnumerable<IAudioComponent> audioComponents)
    {
        Scene = scene;
        // Builds the lookup keyed by component Id; a duplicate or null Id makes ToDictionary
        // throw, so no context is created.
        Components = new ReadOnlyDictionary<string, IAudioComponent>(
            audioComponents.ToDictionary(c => c.Id)
        );
    }
}
