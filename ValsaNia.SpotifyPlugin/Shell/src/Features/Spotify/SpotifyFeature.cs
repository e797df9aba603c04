/*
 * Connects Spotify to the host as a feature that supplies audio components, their utilities and
 * their capabilities. Activation registers a settings tab backed by a view model from dependency
 * injection, refreshes the player registration and then tries to restore a saved session.
 * Deactivation removes the player registration and the tab. Components are resolved from the
 * service provider. Utilities and capabilities are offered only for SpotifyAudioComponent
 * instances.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.SpotifyPlugin.Features.Spotify.AudioComponent;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Features.Spotify.Services;
using System.Windows.Media.Imaging;
using ISpotifyPlayerRegistrar = ValsaNia.Features.Spotify.Services.ISpotifyPlayerRegistrar;

namespace ValsaNia.SpotifyPlugin.Features.Spotify
{
    internal class SpotifyFeature : IProvideAudioComponents, IFeature, IProvideAudioComponentUtilities, IProvideAudioComponentCapabilities
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISpotifyPlayerRegistrar _spotifyPlayerRegistrar;
        private readonly ISpotifyService _spotifyService;
        private readonly ISettingsTabRegistry _settingsTabRegistry;

        public SpotifyFeature(IServiceProvider serviceProvider, ISpotifyPlayerRegistrar spotifyPlayerRegistrar,
            ISpotifyService spotifyService, ISettingsTabRegistry settingsTabRegistry)
        {
            _serviceProvider = serviceProvider;
            _spotifyPlayerRegistrar = spotifyPlayerRegistrar;
            _spotifyService = spotifyService;
            _settingsTabRegistry = settingsTabRegistry;
        }

        public string DisplayName { get; } = "Spotify integration";

        /// <summary>
        /// SpotifyAudioComponentRegistration passes this identifier to its base; SettingTabId must
        /// be the same value in RegisterTab during activation and in UnregisterTab during
        /// deactivation.
        /// </summary>
        public const string AudioComponentId = "ValsaNia.SpotifyPlugin.Features.Spotify";
        public const string SettingTabId = "spotify";

        public async Task ActivateAsync()
        {
            var card = new SpotifySettingsCard(_serviceProvider
                .GetRequiredService<SpotifySettingsCardViewModel>(), null);
            _settingsTabRegistry.RegisterTab(
                new BitmapImage(new Uri("pack://application:,,,/ValsaNia.SpotifyPlugin;component/Features/Spotify/Resources/icons8-spotify-96.png")),
                "Spotify",
                SettingTabId,
                100,
                card,
                IconColorType.Draw);
            _spotifyPlayerRegistrar.UpdateRegistration();

            // The session restore runs last, after the tab and the player registration are in
            // place, and its result is not checked here.
            await _spotifyService.TryRestoreSessionAsync();
        }

        public Task DeactivateAsync()
        {
            _spotifyPlayerRegistrar.Unregister();
            _settingsTabRegistry.UnregisterTab(SettingTabId);
            return Task.CompletedTask;
        }

        public string ProviderId => nameof(SpotifyFeature);

        public AudioComponentRegistration CreateDeviceRegistration(FavoriteDevice favorite)
        {
            // Favorite devices are not supported, so every call throws instead of returning a
            // registration.
            throw new NotImplementedException("Spotify does not support favorite device registrations.");
        }

        public IAudioComponent CreateFrom(AudioComponentRegistration registration)
        {
            // The registration argument is ignored; SpotifyAudioComponent is registered as
            // transient, so each call returns a new instance.
            return _serviceProvider.GetRequiredService<SpotifyAudioComponent>();
        }

        public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent)
        {
            // Any other component type gets an empty sequence; for Spotify, two utilities are
            // produced lazily: one launches the client and one opens the web player host.
            if (audioComponent is SpotifyAudioComponent)
            {
                yield return new OpenSpotifyProgramUtility();
                yield return new OpenDeviceWebPageUtility("open.spotify.com");
            }
        }

        public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
        {
            // A component that is not Spotify gets an empty array, not null.
            return audioComponent is SpotifyAudioComponent spotify ? spotify.Capabilities : [];
        }
    }
}
