/*
 * Refreshes HEOS player registrations and finds a registration by its favorite identifier.
 */
namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services;

internal interface IHeosPlayerRegistrar
{
    void UpdateRegistrations();

    HeosAudioComponentRegistration GetRegistrationByFavoriteId(string favoriteId);
}
