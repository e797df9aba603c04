/*
 * Describes the switch node type for the overview: a fixed display name and description, a vector
 * icon path, and two network ports. One port enters on the top edge and one leaves on the bottom,
 * the same layout the router node type uses.
 */
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;

public sealed class NetworkSwitchNodeType : NodeType
{
    public override string DisplayName => "Network Switch";
    public override string Description => "Managed or unmanaged Ethernet switch";

    // Ethernet switch icon.
    public override string IconPathData =>
        "M9.25 6C8.83579 6 8.5 6.33579 8.5 6.75C8.5 7.16421 8.83579 7.5 9.25 7.5H14.75C15.1642 7.5 15.5 7.16421 15.5 6.75C15.5 6.33579 15.1642 6 14.75 6H9.25ZM8.5 17.75C8.5 17.3358 8.83579 17 9.25 17H14.75C15.1642 17 15.5 17.3358 15.5 17.75C15.5 18.1642 15.1642 18.5 14.75 18.5H9.25C8.83579 18.5 8.5 18.1642 8.5 17.75ZM9.25 14C8.83579 14 8.5 14.3358 8.5 14.75C8.5 15.1642 8.83579 15.5 9.25 15.5H14.75C15.1642 15.5 15.5 15.1642 15.5 14.75C15.5 14.3358 15.1642 14 14.75 14H9.25ZM6 5C6 3.34315 7.34315 2 9 2H15C16.6569 2 18 3.34315 18 5V19C18 20.6569 16.6569 22 15 22H9C7.34315 22 6 20.6569 6 19V5ZM9 3.5C8.17157 3.5 7.5 4.17157 7.5 5V19C7.5 19.8284 8.17157 20.5 9 20.5H15C15.8284 20.5 16.5 19.8284 16.5 19V5C16.5 4.17157 15.8284 3.5 15 3.5H9Z";

    /// <summary>
    /// The initializer builds this array once per instance. The two ports differ in id, label and
    /// side, and in the fourth argument, which is false for the top input and true for the bottom
    /// output.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports { get; } = new[]
    {
        new PortDefinition("net-in",  "IN",  PortSide.Top,    false, ConnectionType.Network),
        new PortDefinition("net-out", "OUT", PortSide.Bottom, true,  ConnectionType.Network),
    };
}
