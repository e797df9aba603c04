/*
 * Kinds of audio component, an amplifier or a music player, with fixed numeric values.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public enum AudioComponentType
{
    Amplifier = 0,
    MusicPlayer = 1,
}
