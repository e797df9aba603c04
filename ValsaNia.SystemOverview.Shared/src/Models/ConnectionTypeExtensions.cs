/*
 * Maps each connection type to a user-facing label. Any value not matched in the switch, including
 * an undefined cast number, falls back to its enum name.
 */
namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

public static class ConnectionTypeExtensions
{
    public static string GetDisplayName(this ConnectionType type) => type switch
    {
        ConnectionType.Network => "Network",
        ConnectionType.Optical => "Optical",
        ConnectionType.RCA => "RCA (analogue)",
        ConnectionType.HDMI => "HDMI",
        ConnectionType.Wireless => "Wireless",
        ConnectionType.Speaker => "Speaker cable",
        ConnectionType.USB => "USB",
        _ => type.ToString()
    };
}

