/*
 * Registration built from a favourite device by CreateDeviceRegistration and read back by
 * CreateFrom. Every instance declares the component types amplifier and music player, passes the
 * fixed string HEOS to the base, and stores the hostname and MAC address given to the constructor.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services
{
    internal class HeosAudioComponentRegistration : AudioComponentRegistration
    {
        public HeosAudioComponentRegistration(
            string id,
            HeosSupport provider,
            string? brandName,
            string? modelName,
            string hostname,
            string macAddress,
            string displayName,
            ImageData? icon = null)
            : base(
                id,
                provider,
                brandName,
                modelName,
                displayName,
                icon,
                new[] { AudioComponentType.Amplifier, AudioComponentType.MusicPlayer },
                "HEOS")
        {
            HostName = hostname;
            MacAddress = macAddress;
        }
    }
}
