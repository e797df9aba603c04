namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

/// <summary>
/// Marker interface for capabilities that need to participate in the standard
/// HEOS component lifecycle without being discovered as serializable UI capabilities.
/// </summary>
public interface IHeosAudioComponentCapability
{
    /// <summary>
    /// Gets called when the HEOS component is connecting.
    /// </summary>
    void Connect();

    /// <summary>
    /// Gets called when the HEOS component is disconnecting.
    /// </summary>
    void Disconnect();
}
