using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

/// <summary>
/// Pure matching of a device node's "playing" / "receiving" state against a connection's
/// wire technology, and a node's active input transport. Free of UI/ViewModel state so the
/// same decisions (pulse the active connection, status text, hit-testing priority) stay in
/// lockstep.
/// </summary>
internal static class ConnectionActivitySourceMatcher
{
    /// <summary>
    /// True when a node that is emitting playback audio does so over the connection's
    /// wire technology. The node's active input's transport wins; when it is unknown
    /// we fall back to the track's origin transport.
    /// </summary>
    public static bool MatchesPlayingSource(
        ConnectionType connectionType,
        AudioSourceTransport activeInputTransport,
        AudioSourceTransport nowPlayingTransport)
    {
        // Unknown active input means the track's origin transport decides.
        AudioSourceTransport source =
            activeInputTransport != AudioSourceTransport.Unknown
                ? activeInputTransport
                : nowPlayingTransport;

        // Sources with no matching case (including Unknown) never match any connection type.
        return source switch
        {
            AudioSourceTransport.Network =>
                connectionType is ConnectionType.Wireless,

            AudioSourceTransport.Optical =>
                connectionType == ConnectionType.Optical,

            AudioSourceTransport.Hdmi =>
                connectionType == ConnectionType.HDMI,

            AudioSourceTransport.Analog =>
                connectionType == ConnectionType.RCA,

            AudioSourceTransport.Usb =>
                connectionType == ConnectionType.USB,

            _ => false,
        };
    }

    /// <summary>
    /// Whether a node on either end of a connection is currently emitting playback audio.
    /// A node reporting its own playback source overrides active-input routing.
    /// </summary>
    public static bool MatchesPlayingSource(ConnectionType connectionType, DeviceNodeViewModel node)
    {
        // A routed playback source ignores the active input entirely, so only the now-playing
        // transport is matched.
        if (node.IsPlaybackSourceRouted)
        {
            return MatchesPlayingSource(
                connectionType,
                AudioSourceTransport.Unknown,
                node.NowPlayingSourceTransport);
        }

        return MatchesPlayingSource(
            connectionType,
            node.ActiveInputSourceTransport,
            node.NowPlayingSourceTransport);
    }

    /// <summary>
    /// Whether a connection should pulse for a device currently receiving audio. Speaker links
    /// always pulse; a passive target has nothing to emit but is still receiving, so passive
    /// endpoints match on any link.
    /// </summary>
    public static bool MatchesReceivingSource(ConnectionType connectionType, DeviceNodeViewModel receivingNode)
    {
        // Checks run cheapest first; speaker links and passive receivers match before any
        // transport lookup.
        return connectionType == ConnectionType.Speaker
            || receivingNode.IsPassive
            || MatchesPlayingSource(connectionType, receivingNode);
    }

    /// <summary>
    /// Display name for a node's audio source: the routed playback source when present,
    /// otherwise the active input, otherwise the now-playing source.
    /// </summary>
    public static string GetSourceDisplayName(DeviceNodeViewModel node)
    {
        // Routed playback name wins only when it is non-blank; a blank one falls through to the
        // active input.
        if (node.IsPlaybackSourceRouted && !string.IsNullOrWhiteSpace(node.NowPlayingSource))
        {
            return node.NowPlayingSource!;
        }

        if (!string.IsNullOrWhiteSpace(node.ActiveInputSourceName))
        {
            return node.ActiveInputSourceName!;
        }

        if (!string.IsNullOrWhiteSpace(node.NowPlayingSource))
        {
            return node.NowPlayingSource!;
        }

        // Fallback phrase is worded to read inside status text.
        return "an unknown source";
    }
}
