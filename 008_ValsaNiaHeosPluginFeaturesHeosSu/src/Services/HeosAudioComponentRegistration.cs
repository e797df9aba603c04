using ValsaNia.Contracts.Features.AudioComponents;
using System.Windows.Media.Imaging;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.Services
{
    /// <summary>
    /// Every HEOS device is registered as both Amplifier and Streamer under the "HEOS" label.
    /// </summary>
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
            BitmapImage? icon)
            : base(
                id,
                provider,
                brandName,
                modelName,
                displayName,
                icon,
                new[] { AudioComponentType.Amplifier, AudioComponentType.Streamer },
                "HEOS")
        {
            // CreateFrom reads HostName from this registration to build the component, so it must
            // be set here.
            HostName = hostname;
            MacAddress = macAddress;
        }
    }
}
