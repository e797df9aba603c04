/*
 * Declares how MusicCast player registrations are refreshed and looked up by favorite id.
 */
using ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;

internal interface IMusicCastPlayerRegistrar
{
    void UpdateRegistrations();
    MusicCastAudioComponentRegistration? GetRegistrationByFavoriteId(string favoriteId);
}
