/*
 * Describes the amplifier node in the system overview: which registrations it matches, its ports,
 * and the speaker nodes it proposes. Ports are four fixed inputs followed by one output per
 * speaker channel. The channels come from the catalog's speaker layout for the registration's
 * brand and model, or are Left and Right when the catalog gives none. The static Ports list always
 * uses that stereo pair.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;

public sealed class AmplifierNodeType : NodeType
{
    /// <summary>
    /// Order matters: CreatePorts keeps only element 0, the network input, when there are no output
    /// channels.
    /// </summary>
    private static readonly PortDefinition[] InputPorts =
    [
        new("in-net", "NET", PortSide.Top, false, ConnectionType.Network, 0),
        new("in-opt", "OPT", PortSide.Top, false, ConnectionType.Optical, 1),
        new("in-hdmi", "HDMI", PortSide.Top, false, ConnectionType.HDMI, 2),
        new("in-rca", "RCA", PortSide.Top, false, ConnectionType.RCA, 3)
    ];

    public override string DisplayName => "Amplifier";
    public override string Description => "Power amplifier or integrated amplifier";
    public override string IconPathData => "M11.9999 3C12.3796 3 12.6934 3.28215 12.743 3.64823L12.7499 3.75V20.25C12.7499 20.6642 12.4141 21 11.9999 21C11.6202 21 11.3064 20.7178 11.2567 20.3518L11.2499 20.25V3.75C11.2499 3.33579 11.5857 3 11.9999 3ZM8.25481 6C8.63451 6 8.9483 6.28215 8.99796 6.64823L9.00481 6.75V17.25C9.00481 17.6642 8.66902 18 8.25481 18C7.87511 18 7.56132 17.7178 7.51166 17.3518L7.50481 17.25V6.75C7.50481 6.33579 7.8406 6 8.25481 6ZM15.7449 6C16.1246 6 16.4384 6.28215 16.4881 6.64823L16.4949 6.75V17.25C16.4949 17.6642 16.1591 18 15.7449 18C15.3652 18 15.0514 17.7178 15.0018 17.3518L14.9949 17.25V6.75C14.9949 6.33579 15.3307 6 15.7449 6ZM4.75098 9C5.13067 9 5.44447 9.28215 5.49413 9.64823L5.50098 9.75V14.25C5.50098 14.6642 5.16519 15 4.75098 15C4.37128 15 4.05749 14.7178 4.00782 14.3518L4.00098 14.25V9.75C4.00098 9.33579 4.33676 9 4.75098 9ZM19.2521 9C19.6318 9 19.9456 9.28215 19.9952 9.64823L20.0021 9.75V14.2487C20.0021 14.6629 19.6663 14.9987 19.2521 14.9987C18.8724 14.9987 18.5586 14.7165 18.5089 14.3504L18.5021 14.2487V9.75C18.5021 9.33579 18.8378 9 19.2521 9Z";
    /// <summary>
    /// Built once from the stereo pair, giving four inputs plus Left and Right outputs, six ports
    /// in all. Ports for a specific registration come from GetPortsForRegistration instead.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports { get; } = CreatePorts([SpeakerChannel.Left, SpeakerChannel.Right]);

    internal override bool AppliesTo(AudioComponentRegistration registration)
        => registration.ComponentTypes.Contains(AudioComponentType.Amplifier);

    internal override IReadOnlyList<PortDefinition> GetPortsForRegistration(NodeTypeTopologyContext context)
        => CreatePorts(GetSpeakerChannels(context));

    internal override IReadOnlyList<RelatedNodeModel> CreateRelatedNodes(NodeTypeTopologyContext context)
    {
        var amplifierId = context.Registration.Id;
        // A speaker connection in either direction on this amplifier means speakers are already
        // wired, so no new ones are proposed.
        if (context.ExistingConnections.Any(connection =>
            connection.Type == ConnectionType.Speaker &&
            (connection.SourceDeviceId == amplifierId || connection.TargetDeviceId == amplifierId)))
        {
            return [];
        }

        // Otherwise one manual speaker is made per channel; for example, Left and Right give two
        // speaker nodes, each with one connection.
        return GetSpeakerChannels(context)
            .Select(channel =>
            {
                var speakerType = new SpeakerNodeType(channel);
                // New GUIDs are made on every call, so two calls without saving produce different
                // node and connection ids.
                var speakerModel = new ManualNodeModel($"manual-{Guid.NewGuid():N}", speakerType, speakerType.DisplayName);
                // Runs from the amplifier's output port for this channel to the speaker's first
                // port.
                var connection = new ConnectionModel(
                    Guid.NewGuid(),
                    amplifierId,
                    speakerModel.Id,
                    ConnectionType.Speaker,
                    false,
                    AmplifierOutputChannels.GetPortId(channel),
                    speakerType.Ports[0].Id);

                return new RelatedNodeModel(speakerModel, connection);
            })
            .ToList();
    }

    private static IReadOnlyList<PortDefinition> CreatePorts(IReadOnlyList<SpeakerChannel> channels)
    {
        // With an empty channel list, the amplifier gets only the NET input and no outputs.
        if (channels.Count == 0)
            return [InputPorts[0]];

        return InputPorts.Concat(channels.Select(AmplifierOutputChannels.CreatePort)).ToArray();
    }

    /// <summary>
    /// Looks the product up by brand and model. It falls back to stereo when the product is
    /// unknown, has no SpeakerLayout, or GetChannels returns null for that layout.
    /// </summary>
    private static SpeakerChannel[] GetSpeakerChannels(NodeTypeTopologyContext context)
    {
        var registration = context.Registration;
        var product = context.ProductInformationCatalog.FindProductInformation(registration.BrandName, registration.ModelName);

        if (product?.SpeakerLayout != null &&
            AmplifierOutputChannels.GetChannels(product.SpeakerLayout) is { } catalogChannels)
        {
            return catalogChannels;
        }

        return [SpeakerChannel.Left, SpeakerChannel.Right];
    }
}
