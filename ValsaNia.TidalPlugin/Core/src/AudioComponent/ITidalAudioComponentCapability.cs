/*
 * Declares the Connect and Disconnect hooks that Tidal audio component capabilities implement.
 */
namespace ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;

public interface ITidalAudioComponentCapability
{
    void Connect();

    void Disconnect();
}
