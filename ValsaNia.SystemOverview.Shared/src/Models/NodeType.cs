using System.Text.Json.Serialization;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Dacs;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

/// <summary>
/// Base of every node type on the canvas. Manual nodes store their type in system-overview.json,
/// so each concrete type is listed here with the name it is saved under.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(AmplifierNodeType), "amplifier")]
[JsonDerivedType(typeof(ComputerNodeType), "computer")]
[JsonDerivedType(typeof(CustomNodeType), "custom")]
[JsonDerivedType(typeof(DacNodeType), "dac")]
[JsonDerivedType(typeof(MusicPlayerNodeType), "music-player")]
[JsonDerivedType(typeof(NetworkSwitchNodeType), "network-switch")]
[JsonDerivedType(typeof(RouterNodeType), "router")]
[JsonDerivedType(typeof(SpeakerNodeType), "speaker")]
public abstract class NodeType
{
    public abstract string DisplayName { get; }
    public abstract string Description { get; }
    public abstract string IconPathData { get; }
    public abstract IReadOnlyList<PortDefinition> Ports { get; }

    /// <summary>
    /// Whether this type builds the topology of a registered audio component.
    /// </summary>
    internal virtual bool AppliesTo(AudioComponentRegistration registration) => false;

    /// <summary>
    /// Ports for a registered component; null leaves the choice to the next type.
    /// </summary>
    internal virtual IReadOnlyList<PortDefinition>? GetPortsForRegistration(NodeTypeTopologyContext context) => null;

    /// <summary>
    /// Nodes (with their connection) that come with a registered component, such as an amplifier's speakers.
    /// </summary>
    internal virtual IReadOnlyList<RelatedNodeModel> CreateRelatedNodes(NodeTypeTopologyContext context) => [];
}
