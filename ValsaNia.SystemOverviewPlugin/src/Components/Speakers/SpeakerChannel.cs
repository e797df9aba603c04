/*
 * Every output channel an amplifier layout can name, covering surround, height, top, subwoofer and
 * zone positions.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;

public enum SpeakerChannel
{
    Left, Right, Center, SurroundLeft, SurroundRight,
    SurroundBackLeft, SurroundBackRight,
    HeightFrontLeft, HeightFrontRight,
    HeightRearLeft, HeightRearRight,
    TopFrontLeft, TopFrontRight, TopRearLeft, TopRearRight,
    Subwoofer, Subwoofer2,
    ZoneALeft, ZoneARight,
    ZoneBLeft, ZoneBRight,
    ZoneCLeft, ZoneCRight,
    ZoneDLeft, ZoneDRight,
    /// <summary>
    /// Has no case in GetPortIdentity, so it maps to the generic "out-speaker" port.
    /// </summary>
    Unspecified
}
