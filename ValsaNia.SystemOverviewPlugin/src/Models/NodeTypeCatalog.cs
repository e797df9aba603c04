/*
 * Keeps a fixed list of automatic-topology node types, which holds one amplifier type, and picks
 * from it the types that apply to a given component registration.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

internal static class NodeTypeCatalog
{
    private static readonly IReadOnlyList<NodeType> AutomaticTopologyTypes =
    [
        new Components.Amplifiers.AmplifierNodeType()
    ];

    internal static IEnumerable<NodeType> GetAutomaticTopologyTypes(AudioComponentRegistration registration)
    {
        return AutomaticTopologyTypes.Where(nodeType => nodeType.AppliesTo(registration));
    }

    internal static IReadOnlyList<PortDefinition>? GetPortsForRegistration(NodeTypeTopologyContext context)
    {
        // Applicable types are asked in list order; the first non-null port list wins, and null
        // comes back when no type supplies one.
        return GetAutomaticTopologyTypes(context.Registration)
            .Select(nodeType => nodeType.GetPortsForRegistration(context))
            .FirstOrDefault(ports => ports is not null);
    }
}
