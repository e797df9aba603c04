/*
 * Immutable volume reading in decibels with a mute flag and a native string that is empty by
 * default.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;

public class Volume(double decibel, bool isMuted, string nativeVolume = "")
{
    public double Decibel { get; } = decibel;
    public bool IsMuted { get; } = isMuted;

    public string NativeVolume { get; } = nativeVolume;
}
