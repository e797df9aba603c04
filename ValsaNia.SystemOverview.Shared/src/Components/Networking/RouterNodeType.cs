using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;

/// <summary>
/// A network gateway / internet router node. Discovered by the <see cref="NetworkSwitchDetector"/>
/// as the current OS default gateway.
///
/// Ports mirror <see cref="NetworkSwitchNodeType"/> (WAN IN, LAN OUT).
/// </summary>
public sealed class RouterNodeType : NodeType
{
    /// <summary>
    /// Created for the default gateway whatever vendor prefix it has, so at most one router comes
    /// from each detection run.
    /// </summary>
    public override string DisplayName => "Router";
    public override string Description => "Network gateway or internet router";

    // Globe icon — visually distinct from the switch.
    public override string IconPathData =>
        "M8,1 A7,7 0 1 1 7.999,1 Z M8,1 L8,15 M1,8 L15,8 M2.5,3.5 Q8,6 13.5,3.5 M2.5,12.5 Q8,10 13.5,12.5";

    /// <summary>
    /// The ids differ from the switch ("wan"/"lan" versus "net-in"/"net-out"), so any code that
    /// matches ports by id must handle both node types.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports { get; } = new[]
    {
        new PortDefinition("wan", "WAN", PortSide.Top,    false, ConnectionType.Network),
        new PortDefinition("lan", "LAN", PortSide.Bottom, true,  ConnectionType.Network),
    };
}
