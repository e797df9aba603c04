/*
 * Declares a capability contract made of two parameterless calls, Connect and Disconnect.
 */
namespace ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;

public interface ISpotifyAudioComponentCapability
{
    void Connect();
    void Disconnect();
}
