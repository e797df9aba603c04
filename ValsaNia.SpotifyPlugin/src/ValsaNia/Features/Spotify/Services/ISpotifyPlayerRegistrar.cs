/*
 * Declares one parameterless operation for updating a registration.
 */
namespace ValsaNia.Features.Spotify.Services;

public interface ISpotifyPlayerRegistrar
{
    void UpdateRegistration();
}
