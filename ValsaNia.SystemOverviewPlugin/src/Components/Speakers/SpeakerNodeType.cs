/*
 * Describes a passive speaker node whose display name and description depend on the channel chosen
 * at construction. Unlike the network node types, each instance stands for one channel, and its
 * port list holds a single speaker input on the top edge.
 */
using System.Collections.Generic;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;

/// <summary>
/// Node type for passive speakers.
/// </summary>
public sealed class SpeakerNodeType : NodeType
{
    /// <summary>
    /// Channel defaults to Unspecified, which gives the plain Speaker name; Ports is a get-only
    /// property with no initializer, so it has to be assigned here.
    /// </summary>
    public SpeakerNodeType(SpeakerChannel channel = SpeakerChannel.Unspecified)
    {
        Channel = channel;
        // One input and no output: the list holds only the top IN port with the false flag.
        Ports =
        [
            new PortDefinition("in-0", "IN", PortSide.Top, false, ConnectionType.Speaker, 0),
        ];
    }

    /// <summary>
    /// Fixed for the life of the instance, so DisplayName and Description never change after
    /// construction.
    /// </summary>
    public SpeakerChannel Channel { get; }

    /// <summary>
    /// Maps each listed channel to a short label, and the discard arm returns Speaker for any value
    /// not listed, such as one cast from an unlisted integer.
    /// </summary>
    public override string DisplayName => Channel switch
    {
        SpeakerChannel.Unspecified        => "Speaker",
        SpeakerChannel.Left               => "Left Speaker",
        SpeakerChannel.Right              => "Right Speaker",
        SpeakerChannel.Center             => "Center",
        SpeakerChannel.SurroundLeft       => "Surround Left",
        SpeakerChannel.SurroundRight      => "Surround Right",
        SpeakerChannel.SurroundBackLeft   => "Surround Back Left",
        SpeakerChannel.SurroundBackRight  => "Surround Back Right",
        SpeakerChannel.HeightFrontLeft    => "Height Front Left",
        SpeakerChannel.HeightFrontRight   => "Height Front Right",
        SpeakerChannel.HeightRearLeft     => "Height Rear Left",
        SpeakerChannel.HeightRearRight    => "Height Rear Right",
        SpeakerChannel.TopFrontLeft       => "Top Front Left",
        SpeakerChannel.TopFrontRight      => "Top Front Right",
        SpeakerChannel.TopRearLeft        => "Top Rear Left",
        SpeakerChannel.TopRearRight       => "Top Rear Right",
        SpeakerChannel.Subwoofer          => "Subwoofer",
        SpeakerChannel.Subwoofer2         => "Subwoofer 2",
        SpeakerChannel.ZoneALeft          => "Zone A Left",
        SpeakerChannel.ZoneARight         => "Zone A Right",
        SpeakerChannel.ZoneBLeft          => "Zone B Left",
        SpeakerChannel.ZoneBRight         => "Zone B Right",
        SpeakerChannel.ZoneCLeft          => "Zone C Left",
        SpeakerChannel.ZoneCRight         => "Zone C Right",
        SpeakerChannel.ZoneDLeft          => "Zone D Left",
        SpeakerChannel.ZoneDRight         => "Zone D Right",
        _                                 => "Speaker",
    };

    /// <summary>
    /// Runs parallel to DisplayName and describes the two subwoofer channels as powered and the
    /// rest as passive transducers. An unlisted value falls back to Passive transducer, which is
    /// not the Passive speaker text used for Unspecified.
    /// </summary>
    public override string Description => Channel switch
    {
        SpeakerChannel.Unspecified       => "Passive speaker",
        SpeakerChannel.Left              => "Passive transducer — left output channel",
        SpeakerChannel.Right             => "Passive transducer — right output channel",
        SpeakerChannel.Center            => "Passive transducer — center channel",
        SpeakerChannel.SurroundLeft      => "Passive transducer — surround left",
        SpeakerChannel.SurroundRight     => "Passive transducer — surround right",
        SpeakerChannel.SurroundBackLeft  => "Passive transducer — surround back left",
        SpeakerChannel.SurroundBackRight => "Passive transducer — surround back right",
        SpeakerChannel.HeightFrontLeft   => "Passive transducer — height front left (Atmos)",
        SpeakerChannel.HeightFrontRight  => "Passive transducer — height front right (Atmos)",
        SpeakerChannel.HeightRearLeft    => "Passive transducer — height rear left (Atmos)",
        SpeakerChannel.HeightRearRight   => "Passive transducer — height rear right (Atmos)",
        SpeakerChannel.TopFrontLeft      => "Passive transducer — top front left",
        SpeakerChannel.TopFrontRight     => "Passive transducer — top front right",
        SpeakerChannel.TopRearLeft       => "Passive transducer — top rear left",
        SpeakerChannel.TopRearRight      => "Passive transducer — top rear right",
        SpeakerChannel.Subwoofer         => "Powered subwoofer — LFE channel",
        SpeakerChannel.Subwoofer2        => "Powered subwoofer — second LFE channel",
        SpeakerChannel.ZoneALeft         => "Passive transducer — zone A left",
        SpeakerChannel.ZoneARight        => "Passive transducer — zone A right",
        SpeakerChannel.ZoneBLeft         => "Passive transducer — zone B left",
        SpeakerChannel.ZoneBRight        => "Passive transducer — zone B right",
        SpeakerChannel.ZoneCLeft         => "Passive transducer — zone C left",
        SpeakerChannel.ZoneCRight        => "Passive transducer — zone C right",
        SpeakerChannel.ZoneDLeft         => "Passive transducer — zone D left",
        SpeakerChannel.ZoneDRight        => "Passive transducer — zone D right",
        _                                => "Passive transducer",
    };

    /// <summary>
    /// Vector path geometry drawn as the node's icon, the same for every channel.
    /// </summary>
    public override string IconPathData =>
        "M4 5.25C4 3.45507 5.45507 2 7.25 2H16.75C18.5449 2 20 3.45507 20 5.25V18.75C20 20.5449 18.5449 22 16.75 22H7.25C5.45507 22 4 20.5449 4 18.75V5.25ZM7.25 3.5C6.2835 3.5 5.5 4.2835 5.5 5.25V18.75C5.5 19.7165 6.2835 20.5 7.25 20.5H16.75C17.7165 20.5 18.5 19.7165 18.5 18.75V5.25C18.5 4.2835 17.7165 3.5 16.75 3.5H7.25ZM12 12.5C10.8954 12.5 10 13.3954 10 14.5C10 15.6046 10.8954 16.5 12 16.5C13.1046 16.5 14 15.6046 14 14.5C14 13.3954 13.1046 12.5 12 12.5ZM8.5 14.5C8.5 12.567 10.067 11 12 11C13.933 11 15.5 12.567 15.5 14.5C15.5 16.433 13.933 18 12 18C10.067 18 8.5 16.433 8.5 14.5ZM12 9C12.8284 9 13.5 8.32843 13.5 7.5C13.5 6.67157 12.8284 6 12 6C11.1716 6 10.5 6.67157 10.5 7.5C10.5 8.32843 11.1716 9 12 9Z";

    /// <summary>
    /// Assigned once in the constructor, so each instance holds its own one-port list.
    /// </summary>
    public override IReadOnlyList<PortDefinition> Ports { get; }
}
