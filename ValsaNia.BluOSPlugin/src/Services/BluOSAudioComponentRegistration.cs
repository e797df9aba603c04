/*
 * Keeps a BluOS device's hostname and MAC address next to the base registration data, so that
 * CreateFrom can rebuild a component from it.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.Services
{
   internal class BluOSAudioComponentRegistration : AudioComponentRegistration
   {
      /// <summary>
      /// Every BluOS registration is typed as both a music player and an amplifier.
      /// </summary>
      public BluOSAudioComponentRegistration(string id, BluOSSupport provider, string brandName, string modelName, string hostname, string macAddress, string displayName, ImageData? icon) : base(id, provider, brandName, modelName, displayName, icon, [AudioComponentType.MusicPlayer, AudioComponentType.Amplifier], "BluOS")
      {
         HostName = hostname;
         MacAddress = macAddress;
      }
   }
}
