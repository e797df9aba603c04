/*
 * Registration type for MusicCast devices. Every instance gets the MusicCast ecosystem label and
 * both the music player and amplifier component types. It also records the host name and MAC
 * address that MusicCastSupport.CreateFrom later reads back to build the component.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;

internal class MusicCastAudioComponentRegistration : AudioComponentRegistration
{
    public MusicCastAudioComponentRegistration(
        string id, 
        MusicCastSupport provider, 
        string brandName, 
        string modelName, 
        string hostname, 
        string macAddress, 
        string displayName, 
        ImageData? icon) 
        : base(
            id: id,
            provider: provider,
            brandName: brandName,
            modelName: modelName,
            displayName: displayName,
            icon: icon,
            componentTypes: [AudioComponentType.MusicPlayer, AudioComponentType.Amplifier],
            ecosystemLabel: "MusicCast")
    {
        HostName = hostname;
        MacAddress = macAddress;
    }
}
