/*
 * Settings for one scene action: id, type, an ordering value and a string parameter map whose
 * contents stay mutable.
 */
using System.Collections.Generic;

namespace ValsaNia.Contracts.Features.Scenes;

public sealed class SceneActionSettings
{
    public string Id { get; set; }
    public string Type { get; set; }
    public int Order { get; set; }

    public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();
}
