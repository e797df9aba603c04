/*
 * Supplies the message and guidance shown on an audio component card that has nothing to show,
 * with one fixed pair for amplifiers and one for music players, picked by component role.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Presentation.ControlCards;

public sealed record AudioComponentCardText(string Message, string Guidance)
{
    public static AudioComponentCardText Amplifier { get; } = new(
        "No amplifiers have been added yet.",
        "Add an amplifier in the Favorite Devices settings.");

    /// <summary>
    /// The guidance contains a line break, so it shows as two lines wherever newlines are kept.
    /// </summary>
    public static AudioComponentCardText Player { get; } = new(
        "No music players have been added yet.",
        "Add a music player in the Favorite Devices settings.\nSpotify and other music services can also be configured in the settings.");

    /// <summary>
    /// Amplifier gets the amplifier text; every other role gets the player text.
    /// </summary>
    public static AudioComponentCardText For(AudioComponentType role) =>
        role == AudioComponentType.Amplifier ? Amplifier : Player;
}
