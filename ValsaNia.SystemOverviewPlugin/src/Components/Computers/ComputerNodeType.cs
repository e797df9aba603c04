/*
 * Describes the computer node kind. IsLocalMachine picks between the local machine's label and
 * description and those of a network computer. Every instance has one network input on top and USB
 * and optical outputs at the bottom.
 */
using System.Collections.Generic;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;

public sealed class ComputerNodeType : NodeType
{
    /// <summary>
    /// Set only at construction; the detector sets it to true for the local node and false for
    /// every discovered host.
    /// </summary>
    public bool IsLocalMachine { get; init; }

    public override string DisplayName => IsLocalMachine ? "This Computer" : "Computer";
    public override string Description => IsLocalMachine
        ? "The machine ValsaNia is running on"
        : "Computer or workstation on the local network";

    // Simple monitor/desktop icon as path data
    public override string IconPathData =>
        "M1,2 L15,2 L15,11 L1,11 Z M5,11 L5,14 L11,14 M6,14 L10,14";

    /// <summary>
    /// Built once per instance. PortIndex counts inputs and outputs separately, so both the input
    /// and the first output use index 0.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports { get; } = new List<PortDefinition>
    {
        new(
            "in-0",
            "NET",
            PortSide.Top,
            IsOutput: false,
            ConnectionType.Network,
            PortIndex: 0),
        new(
            "out-0",
            "USB",
            PortSide.Bottom,
            IsOutput: true,
            ConnectionType.USB,
            PortIndex: 0),
        new(
            "out-1",
            "OPT",
            PortSide.Bottom,
            IsOutput: true,
            ConnectionType.Optical,
            PortIndex: 1),
    };
}
