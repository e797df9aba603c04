/*
 * Maps a speaker-layout name to the ordered list of amplifier output channels it drives, and turns
 * each channel into a speaker port definition. GetChannels looks the name up in the Layouts table,
 * which is built from the static channel arrays below. CreatePort and GetPortId both go through
 * GetPortIdentity, so a port's id and the id later used to find it come from the same switch. All
 * state is static and is only read after type initialization.
 */
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;

public static class AmplifierOutputChannels
{
    /// <summary>
    /// Returns null both for a null name and for a name not in Layouts, so callers cannot tell
    /// those two cases apart. A known name with no outputs, such as "active-speaker", returns an
    /// empty array rather than null. Several names share one array, so "9.2" and "9.4" return the
    /// same instance.
    /// </summary>
    public static SpeakerChannel[]? GetChannels(string? speakerLayout)
    {
        // Dictionary lookups throw on a null key, so this check has to come before TryGetValue.
        if (speakerLayout is null)
            return null;

        // The table's comparer ignores case, so "Stereo" and "STEREO" both find the two-channel
        // layout.
        return Layouts.TryGetValue(speakerLayout, out var channels) ? channels : null;
    }

    /// <summary>
    /// Builds a bottom-side speaker port whose id and label come from the channel, passing
    /// portIndex through unchanged. For example, Center with index 2 yields id "out-c" and label
    /// "C".
    /// </summary>
    internal static PortDefinition CreatePort(SpeakerChannel channel, int portIndex)
    {
        var (id, label) = GetPortIdentity(channel);
        return new PortDefinition(id, label, PortSide.Bottom, true, ConnectionType.Speaker, portIndex);
    }

    /// <summary>
    /// Returns exactly the id CreatePort would assign for this channel, so a port can be located by
    /// channel without building a PortDefinition.
    /// </summary>
    internal static string GetPortId(SpeakerChannel channel) => GetPortIdentity(channel).Id;

    /// <summary>
    /// Each listed channel gets its own id and label. Unspecified, and any value not listed, falls
    /// through to the shared ("out-speaker", "SPK") pair, so two such channels get the same id.
    /// Subwoofer and Subwoofer2 are numbered "out-sub-1" and "out-sub-2".
    /// </summary>
    private static (string Id, string Label) GetPortIdentity(SpeakerChannel channel) => channel switch
    {
        SpeakerChannel.Left => ("out-l", "L"),
        SpeakerChannel.Right => ("out-r", "R"),
        SpeakerChannel.Center => ("out-c", "C"),
        SpeakerChannel.SurroundLeft => ("out-sl", "SL"),
        SpeakerChannel.SurroundRight => ("out-sr", "SR"),
        SpeakerChannel.SurroundBackLeft => ("out-sbl", "SBL"),
        SpeakerChannel.SurroundBackRight => ("out-sbr", "SBR"),
        SpeakerChannel.HeightFrontLeft => ("out-hfl", "HFL"),
        SpeakerChannel.HeightFrontRight => ("out-hfr", "HFR"),
        SpeakerChannel.HeightRearLeft => ("out-hrl", "HRL"),
        SpeakerChannel.HeightRearRight => ("out-hrr", "HRR"),
        SpeakerChannel.TopFrontLeft => ("out-tfl", "TFL"),
        SpeakerChannel.TopFrontRight => ("out-tfr", "TFR"),
        SpeakerChannel.TopRearLeft => ("out-trl", "TRL"),
        SpeakerChannel.TopRearRight => ("out-trr", "TRR"),
        SpeakerChannel.Subwoofer => ("out-sub-1", "SUB 1"),
        SpeakerChannel.Subwoofer2 => ("out-sub-2", "SUB 2"),
        SpeakerChannel.ZoneALeft => ("out-zone-a-l", "A L"),
        SpeakerChannel.ZoneARight => ("out-zone-a-r", "A R"),
        SpeakerChannel.ZoneBLeft => ("out-zone-b-l", "B L"),
        SpeakerChannel.ZoneBRight => ("out-zone-b-r", "B R"),
        SpeakerChannel.ZoneCLeft => ("out-zone-c-l", "C L"),
        SpeakerChannel.ZoneCRight => ("out-zone-c-r", "C R"),
        SpeakerChannel.ZoneDLeft => ("out-zone-d-l", "D L"),
        SpeakerChannel.ZoneDRight => ("out-zone-d-r", "D R"),
        _ => ("out-speaker", "SPK")
    };

    /// <summary>
    /// Each layout array lists the front pair first, then center, surrounds, height and top pairs,
    /// with any subwoofers placed last.
    /// </summary>
    private static readonly SpeakerChannel[] Stereo =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right
    ];

    private static readonly SpeakerChannel[] StereoSub =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Subwoofer
    ];

    private static readonly SpeakerChannel[] StereoSub2 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    private static readonly SpeakerChannel[] Surround51 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.Subwoofer
    ];

    private static readonly SpeakerChannel[] Surround52 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    private static readonly SpeakerChannel[] Surround71 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.SurroundBackLeft,
        SpeakerChannel.SurroundBackRight,
        SpeakerChannel.Subwoofer
    ];

    private static readonly SpeakerChannel[] Surround72 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.SurroundBackLeft,
        SpeakerChannel.SurroundBackRight,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    /// <summary>
    /// Used for both "9.2" and "9.4", so either name gives eleven channels with only two subwoofer
    /// outputs.
    /// </summary>
    private static readonly SpeakerChannel[] Surround92 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.SurroundBackLeft,
        SpeakerChannel.SurroundBackRight,
        SpeakerChannel.HeightFrontLeft,
        SpeakerChannel.HeightFrontRight,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    /// <summary>
    /// Serves "11", "11.2" and "11.4", which all get the same thirteen channels, including two
    /// subwoofers.
    /// </summary>
    private static readonly SpeakerChannel[] Surround112 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.SurroundBackLeft,
        SpeakerChannel.SurroundBackRight,
        SpeakerChannel.HeightFrontLeft,
        SpeakerChannel.HeightFrontRight,
        SpeakerChannel.HeightRearLeft,
        SpeakerChannel.HeightRearRight,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    private static readonly SpeakerChannel[] Surround132 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.SurroundBackLeft,
        SpeakerChannel.SurroundBackRight,
        SpeakerChannel.HeightFrontLeft,
        SpeakerChannel.HeightFrontRight,
        SpeakerChannel.HeightRearLeft,
        SpeakerChannel.HeightRearRight,
        SpeakerChannel.TopFrontLeft,
        SpeakerChannel.TopFrontRight,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    private static readonly SpeakerChannel[] Surround154 =
    [
        SpeakerChannel.Left,
        SpeakerChannel.Right,
        SpeakerChannel.Center,
        SpeakerChannel.SurroundLeft,
        SpeakerChannel.SurroundRight,
        SpeakerChannel.SurroundBackLeft,
        SpeakerChannel.SurroundBackRight,
        SpeakerChannel.HeightFrontLeft,
        SpeakerChannel.HeightFrontRight,
        SpeakerChannel.HeightRearLeft,
        SpeakerChannel.HeightRearRight,
        SpeakerChannel.TopFrontLeft,
        SpeakerChannel.TopFrontRight,
        SpeakerChannel.TopRearLeft,
        SpeakerChannel.TopRearRight,
        SpeakerChannel.Subwoofer,
        SpeakerChannel.Subwoofer2
    ];

    /// <summary>
    /// Eight outputs arranged as left/right pairs for zones A to D, with no center or subwoofer.
    /// </summary>
    private static readonly SpeakerChannel[] MultiZone4 =
    [
        SpeakerChannel.ZoneALeft,
        SpeakerChannel.ZoneARight,
        SpeakerChannel.ZoneBLeft,
        SpeakerChannel.ZoneBRight,
        SpeakerChannel.ZoneCLeft,
        SpeakerChannel.ZoneCRight,
        SpeakerChannel.ZoneDLeft,
        SpeakerChannel.ZoneDRight
    ];

    /// <summary>
    /// Static initializers run in textual order, so this table must stay below the arrays it
    /// references. If it were moved above them, every entry except "active-speaker" would hold
    /// null. Keys are matched with an ordinal, case-insensitive comparison.
    /// </summary>
    private static readonly Dictionary<string, SpeakerChannel[]?> Layouts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["active-speaker"] = [],
        ["stereo"] = Stereo,
        ["stereo-sub"] = StereoSub,
        ["2.2"] = StereoSub2,
        ["5.1"] = Surround51,
        ["5.2"] = Surround52,
        ["7.1"] = Surround71,
        ["7.2"] = Surround72,
        ["9.2"] = Surround92,
        ["9.4"] = Surround92,
        ["11"] = Surround112,
        ["11.2"] = Surround112,
        ["11.4"] = Surround112,
        ["13.2"] = Surround132,
        ["13.4"] = Surround132,
        ["15.2"] = Surround154,
        ["15.4"] = Surround154,
        ["multizone4"] = MultiZone4
    };
}
