/*
 * Connection state of an audio component, from NotConnected through Connecting to Connected.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public enum AudioComponentStatus
{
    NotConnected,
    Connecting,
    Connected
}
