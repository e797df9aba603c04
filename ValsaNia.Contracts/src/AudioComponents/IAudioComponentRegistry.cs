/*
 * Registry of component registrations: initialize, add, remove by id, list by params component
 * types, and find by id, which may return null.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface IAudioComponentRegistry
{
    void Initialize();
    void Register(AudioComponentRegistration registration);
    void Unregister(string registrationId);

    AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes);

    AudioComponentRegistration? FindRegistrationById(string registrationId);
}
