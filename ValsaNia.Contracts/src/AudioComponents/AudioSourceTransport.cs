namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// The physical transport of an amplifier input source.
/// </summary>
public enum AudioSourceTransport
{
    /// <summary>
    /// Used when the transport of an input cannot be determined.
    /// </summary>
    Unknown,
    Network,
    Optical,
    Hdmi,
    Analog,
    Usb,
}
