/*
 * Kind of a playback device; the zero default is Computer, not Unknown.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;

public enum PlaybackDeviceType
{
    Computer,
    Smartphone,
    Speaker,
    TV,
    AVR,
    Unknown
}
