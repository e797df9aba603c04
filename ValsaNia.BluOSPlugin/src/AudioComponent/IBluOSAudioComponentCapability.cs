namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

/// <summary>
/// A capability that follows the player connection: the component calls Connect once the player
/// is set and Disconnect when it is released.
/// </summary>
internal interface IBluOSAudioComponentCapability
{
    void Connect();

    void Disconnect();
}
