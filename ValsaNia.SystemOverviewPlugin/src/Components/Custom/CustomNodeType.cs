/*
 * A node type defined by the user. Each override reads the mutable User properties when it is
 * accessed, so edits take effect without rebuilding the object. FromTemplate copies any existing
 * NodeType into an editable form.
 */
using System.Collections.Generic;
using System.Linq;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;

public sealed class CustomNodeType : NodeType
{
    public string UserDisplayName { get; set; } = string.Empty;
    public string UserDescription { get; set; } = string.Empty;
    public string UserIconPathData { get; set; } = string.Empty;
    public List<CustomPort> UserPorts { get; set; } = [];

    public override string DisplayName => UserDisplayName;
    public override string Description => UserDescription;
    /// <summary>
    /// The stored path goes through DeviceIconPaths.UpgradeLegacy on every read.
    /// </summary>
    public override string IconPathData => DeviceIconPaths.UpgradeLegacy(UserIconPathData);
    /// <summary>
    /// A new port list is built from UserPorts on every access.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports => CustomPort.ToPortDefinitions(UserPorts);

    public static CustomNodeType FromTemplate(NodeType template) => new()
    {
        UserDisplayName = template.DisplayName,
        UserDescription = template.Description,
        UserIconPathData = template.IconPathData,
        UserPorts = template.Ports.Select(CustomPort.FromPortDefinition).ToList()
    };
}
