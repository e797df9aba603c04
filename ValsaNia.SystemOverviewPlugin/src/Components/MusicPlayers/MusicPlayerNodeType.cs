/*
 * Describes a music source node: one network input on top, and RCA and optical outputs at the
 * bottom, the same connection types DacNodeType accepts or produces.
 */
using System.Collections.Generic;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;

public sealed class MusicPlayerNodeType : NodeType
{
    public override string DisplayName => "Music Player";
    public override string Description => "Streamer, CD player or other music source";
    /// <summary>
    /// A fixed vector path string, returned unchanged.
    /// </summary>
    public override string IconPathData => "M19.6977 2.14829C19.8879 2.28981 20 2.51293 20 2.75001V16.25C20 16.2767 19.9986 16.303 19.9959 16.329C19.9986 16.3856 20 16.4427 20 16.5C20 18.433 18.433 20 16.5 20C14.567 20 13 18.433 13 16.5C13 14.567 14.567 13 16.5 13C17.2436 13 17.9331 13.2319 18.5 13.6273V7.75803L10 10.308V18.25C10 18.2766 9.99861 18.303 9.99589 18.3289C9.99862 18.3856 10 18.4426 10 18.5C10 20.433 8.433 22 6.5 22C4.567 22 3 20.433 3 18.5C3 16.567 4.567 15 6.5 15C7.24362 15 7.93308 15.2319 8.5 15.6273V5.75001C8.5 5.4188 8.71725 5.12681 9.03449 5.03164L19.0345 2.03164C19.2616 1.96351 19.5075 2.00677 19.6977 2.14829ZM10 8.74198L18.5 6.19198V3.75803L10 6.30803V8.74198ZM6.5 16.5C5.39543 16.5 4.5 17.3954 4.5 18.5C4.5 19.6046 5.39543 20.5 6.5 20.5C7.60457 20.5 8.5 19.6046 8.5 18.5C8.5 17.3954 7.60457 16.5 6.5 16.5ZM14.5 16.5C14.5 17.6046 15.3954 18.5 16.5 18.5C17.6046 18.5 18.5 17.6046 18.5 16.5C18.5 15.3954 17.6046 14.5 16.5 14.5C15.3954 14.5 14.5 15.3954 14.5 16.5Z";

    /// <summary>
    /// Built once per instance. The outputs use PortIndex 0 and 1, and the single input uses 0.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports { get; } = new List<PortDefinition>
    {
        new PortDefinition(
            "in-0",
            "NET",
            PortSide.Top,
            IsOutput: false,
            ConnectionType.Network,
            PortIndex: 0),
        new PortDefinition(
            "out-0",
            "RCA",
            PortSide.Bottom,
            IsOutput: true,
            ConnectionType.RCA,
            PortIndex: 0),
        new PortDefinition(
            "out-1",
            "OPT",
            PortSide.Bottom,
            IsOutput: true,
            ConnectionType.Optical,
            PortIndex: 1)
    };
}
