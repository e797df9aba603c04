/*
 * Maps numeric HEOS source ids to service display names, and derives the audio transport from
 * whether a name is known.
 */
namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

using ValsaNia.Contracts.Features.AudioComponents;

internal static class HeosSourceMetadata
{
    public static string? GetDisplayName(long? sourceId)
    {
        return sourceId switch
        {
            1 => "Pandora",
            2 => "Rhapsody",
            3 => "TuneIn",
            4 => "Deezer",
            5 => "SiriusXM",
            6 => "Napster",
            7 => "iHeartRadio",
            11 => "TIDAL",
            13 => "Amazon Music",
            1024 => "Spotify",
            _ => null
        };
    }

    /// <summary>
    /// Depends on GetDisplayName, so an id added there also becomes Network; for example, 1024
    /// gives Network, while 12 or null gives Unknown.
    /// </summary>
    public static AudioSourceTransport GetTransport(long? sourceId)
    {
        return GetDisplayName(sourceId) is null
            ? AudioSourceTransport.Unknown
            : AudioSourceTransport.Network;
    }
}
