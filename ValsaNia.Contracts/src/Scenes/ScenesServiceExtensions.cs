/*
 * Finds a scene by exact id; First throws InvalidOperationException when no scene matches.
 */
using System.Linq;

namespace ValsaNia.Contracts.Features.Scenes;

public static class ScenesServiceExtensions
{
    public static Scene GetSceneById(this IScenesService service, string id)
        => service.GetScenes().First(s => s.Id == id);
}
