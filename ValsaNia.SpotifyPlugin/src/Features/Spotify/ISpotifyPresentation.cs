/*
 * Defines presentation contracts for registering and unregistering settings, plus a generic
 * variant that also yields audio component utilities.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.SpotifyPlugin.Features.Spotify;

internal interface ISpotifyPresentation
{
    void RegisterSettings();
    void UnregisterSettings();
}

/// <summary>
/// TImage must be a reference type.
/// </summary>
internal interface ISpotifyPresentation<TImage> : ISpotifyPresentation where TImage : class
{
    IEnumerable<IAudioComponentUtility<TImage>> GetUtilities();
}
