/*
 * Describes the router node type that NetworkSwitchDetector gives to the default-gateway entry,
 * with fixed text, an icon path, a WAN network port on top and a LAN network port below.
 */
using System.Collections.Generic;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;

public sealed class RouterNodeType : NodeType
{
    public override string DisplayName => "Router";

    public override string Description => "Network gateway or internet router";

    public override string IconPathData =>
        "M8,1 A7,7 0 1 1 7.999,1 Z M8,1 L8,15 M1,8 L15,8 M2.5,3.5 Q8,6 13.5,3.5 M2.5,12.5 Q8,10 13.5,12.5";

    public override IReadOnlyList<PortDefinition> Ports { get; } =
    [
        new PortDefinition("wan", "WAN", PortSide.Top,    false, ConnectionType.Network, 0),
        new PortDefinition("lan", "LAN", PortSide.Bottom, true,  ConnectionType.Network, 0),
    ];
}
