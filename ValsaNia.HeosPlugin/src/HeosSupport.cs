using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;
using ValsaNia.HeosPlugin.Features.HeosSupport.Services;
#if WINDOWS
using ValsaNia.HeosPlugin.Features.HeosSupport.Models.Utilities;
using ValsaNia.HeosPlugin.Features.HeosSupport.Controls.Settings;
using ValsaNia.Features.Settings.Services;
using System.Windows.Media.Imaging;
using ValsaNia.Features.Settings;
#endif
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Presentation;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Utilities;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;

namespace ValsaNia.HeosPlugin.Features.HeosSupport
{
    /// <summary>
    /// One singleton instance serves as the feature, component provider, utilities provider,
    /// discovery provider and capabilities provider.
    /// </summary>
    internal class HeosSupport
        : IHeosSupport, IFeature, IEntitlementGatedFeature, IProvideAudioComponents,
          IProvideAudioComponentUtilities, IProvideDiscoveryServices, IProvideAudioComponentCapabilities,
          IHeosAccountSettings
    {
        public const string HeosProviderId = "HeosFeature";
        /// <summary>
        /// RegisterTab and UnregisterTab must use the same id, or deactivation leaves the tab in
        /// place.
        /// </summary>
        public const string SettingTabId = "heos";

        public string DisplayName => "HEOS support";

        private readonly IHeosPlayerRegistrar _heosPlayerRegistrar;
        private readonly INotificationService _notificationService;
        private readonly IFavoriteDevicesService _favoriteDevicesService;
        private readonly ICommandService _commandService;
        private readonly HeosDiscoveryService _discoveryService;
        private readonly HeosAccountService _accountService;
#if WINDOWS
        private readonly ISettingsTabRegistry _settingsTabRegistry;
#endif
        private readonly IHeosSignInCoordinator _signInCoordinator;
        private readonly IServiceProvider _serviceProvider;
        private readonly ValsaNia.Contracts.Features.AudioComponents.IAudioComponentManager _audioComponentManager;

        public HeosSupport(
            IHeosPlayerRegistrar heosPlayerRegistrar,
            INotificationService notificationService,
            IFavoriteDevicesService favoriteDevicesService,
            ICommandService commandService,
            HeosDiscoveryService discoveryService,
            HeosAccountService accountService,
#if WINDOWS
            ISettingsTabRegistry settingsTabRegistry,
#endif
            IServiceProvider serviceProvider,
            ValsaNia.Contracts.Features.AudioComponents.IAudioComponentManager audioComponentManager,
            IHeosSignInCoordinator signInCoordinator)
        {
            _heosPlayerRegistrar = heosPlayerRegistrar;
            _notificationService = notificationService;
            _favoriteDevicesService = favoriteDevicesService;
            _commandService = commandService;
            _discoveryService = discoveryService;
            _accountService = accountService;
#if WINDOWS
            _settingsTabRegistry = settingsTabRegistry;
#endif
            _signInCoordinator = signInCoordinator;
            _serviceProvider = serviceProvider;
            _audioComponentManager = audioComponentManager;
        }

        public Task ActivateAsync()
        {
            // Refreshes player registrations before the settings tab is registered.
            _heosPlayerRegistrar.UpdateRegistrations();

#if WINDOWS
            // Register settings tab
            var settingsCard = _serviceProvider.GetRequiredService<HeosSettingsCard>();

            _settingsTabRegistry.RegisterTab(
                new BitmapImage(new Uri("pack://application:,,,/ValsaNia.HeosPlugin;component/Features/HeosSupport/Resources/heos-logo.png")),
                "HEOS",
                SettingTabId,
                110,
                settingsCard);
#endif

            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
#if WINDOWS
            _settingsTabRegistry.UnregisterTab(SettingTabId);
#endif

            return Task.CompletedTask;
        }

        public bool IsEntitled(IEntitlementService entitlementService)
        {
            // HasEntitlement is checked first so GetEntitlement is only called when the
            // entitlement exists. Without it, the result is false.
            return entitlementService.HasEntitlement<HeosEntitlement>()
                && entitlementService.GetEntitlement<HeosEntitlement>().Value;
        }

        public string ProviderId => HeosProviderId;

        public AudioComponentRegistration CreateDeviceRegistration(FavoriteDevice favorite)
        {
            // A favourite without a hostname or MAC address cannot become a HEOS registration and
            // throws instead.
            var hostname = favorite.HostName ??
                throw new InvalidOperationException("Favorite device has no hostname");

            var macAddress = favorite.MacAddress ??
                throw new InvalidOperationException("Favorite device has no MacAddress");

            return new HeosAudioComponentRegistration(
                id: favorite.Id,
                provider: this,
                brandName: favorite.Brand,
                modelName: favorite.ProductName,
                hostname: hostname,
                macAddress: macAddress,
                displayName: favorite.DisplayName + " (" + favorite.HostName + ")",
                icon: new ImageData(favorite.ProductImageData));
        }
        
        public IAudioComponent CreateFrom(AudioComponentRegistration registration)
        {
            // Throws InvalidCastException for any registration not built by
            // CreateDeviceRegistration.
            var heosRegistration = (HeosAudioComponentRegistration)registration;
            // The base property allows null, so this is checked again here even though the
            // constructor always receives a hostname.
            if (heosRegistration.HostName == null)
            {
                throw new InvalidOperationException("Host name is null");
            }

            return new AudioComponent.HeosAudioComponent(
                id: heosRegistration.Id,
                brand: heosRegistration.BrandName,
                model: heosRegistration.ModelName,
                hostname: heosRegistration.HostName,
                _notificationService,
                _commandService,
                _accountService,
                _serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AudioComponent.HeosAudioComponent>>(),
                _audioComponentManager,
                _serviceProvider.GetService<IValsaNiaStreamPlaybackRegistry>());
        }

        public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(
            IAudioComponent audioComponent)
        {
            // Iterator method: nothing runs until the result is enumerated. Non-HEOS components
            // yield no utilities.
#if WINDOWS
            if (audioComponent is AudioComponent.HeosAudioComponent heosAudioComponent)
            {
                yield return new OpenDeviceWebPageUtility(
                    heosAudioComponent.Hostname);
            }
#else
            yield break;
#endif
        }

        public Contracts.Features.AudioComponents.IAudioComponentDiscoveryService[] GetAllAudioComponentDiscoveryServices()
        {
            // Always returns the single discovery instance injected at construction.
            return [_discoveryService];
        }

        public string AccountName => _accountService.GetCredentials()?.Username ?? "";

        /// <summary>
        /// The desktop's HEOS account page (IHeosAccountSettings), with the same outcomes as the
        /// WPF HeosSettingsCard: saved when no device is reachable, saved on acceptance, not saved
        /// when rejected.
        /// </summary>
        public async Task<string> SignInAsync(string username, string password, CancellationToken token)
        {
            var result = await _signInCoordinator.SignInAsync(username, password, token);
            if (!result.NoDevicesAvailable && !result.AnySucceeded)
                throw new InvalidOperationException("Sign-in failed: HEOS rejected the email or password. Credentials were not saved.");
            _accountService.SaveCredentials(username, password);
            return username;
        }

        public async Task SignOutAsync(CancellationToken token)
        {
            try
            {
                await _signInCoordinator.SignOutAllConnectedAsync(token);
            }
            finally
            {
                _accountService.ClearCredentials();
            }
        }

        public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
        {
            // Non-HEOS components get an empty array, never null.
            if (audioComponent is AudioComponent.HeosAudioComponent heosAudioComponent)
            {
                return heosAudioComponent.Capabilities;
            }

            return [];
        }
    }
}
