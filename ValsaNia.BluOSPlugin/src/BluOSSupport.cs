/*
 * Acts as the BluOS feature: it turns saved favorite devices into BluOS registrations, turns those
 * registrations back into live audio components, and exposes one discovery service and
 * per-component capabilities. CreateDeviceRegistration and CreateFrom work as a pair. The first
 * packs hostname and MAC address into a BluOSAudioComponentRegistration, and the second casts back
 * to that type to read the hostname. The injected notification, command, service-provider and
 * component-manager dependencies are passed into every component it creates. Activation and
 * deactivation both make the same registrar call and finish synchronously.
 */
using Blu4Net;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Presentation;
using System;
using System.Threading.Tasks;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport
{
    internal class BluOSSupport : IFeature, IProvideAudioComponents, IProvideDiscoveryServices, IProvideAudioComponentCapabilities
    {
        public const string BluOSProviderId = "BluOSFeature";
        public string DisplayName => "BluOS support";

        private readonly IBluOSPlayerRegistrar _bluOsPlayerRegistrar;
        private readonly INotificationService _notificationService;
        private readonly ICommandService _commandService;
        private readonly BluOSDiscoveryService _discoveryService;
        private readonly IGeneralUserSettings _generalUserSettings;
        private readonly IServiceProvider _serviceProvider;
        private readonly IAudioComponentManager _audioComponentManager;

        public BluOSSupport(IBluOSPlayerRegistrar bluOsPlayerRegistrar, INotificationService notificationService, ICommandService commandService, BluOSDiscoveryService discoveryService, IGeneralUserSettings generalUserSettings, IServiceProvider serviceProvider, IAudioComponentManager audioComponentManager)
        {
            _bluOsPlayerRegistrar = bluOsPlayerRegistrar;
            _notificationService = notificationService;
            _commandService = commandService;
            _discoveryService = discoveryService;
            _generalUserSettings = generalUserSettings;
            _serviceProvider = serviceProvider;
            _audioComponentManager = audioComponentManager;
        }

        /// <summary>
        /// Makes the same registrar call as DeactivateAsync and returns an already completed task.
        /// </summary>
        public Task ActivateAsync()
        {
            _bluOsPlayerRegistrar.UpdateRegistrations();
            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            _bluOsPlayerRegistrar.UpdateRegistrations();
            return Task.CompletedTask;
        }

        public string ProviderId => BluOSProviderId;

        public AudioComponentRegistration CreateDeviceRegistration(FavoriteDevice favorite)
        {
            // A favorite needs both a hostname and a MAC address; if either is null, this throws
            // InvalidOperationException and creates no registration.
            var hostname = favorite.HostName ?? throw new InvalidOperationException("BluOS device has no hostname");
            var macAddress = favorite.MacAddress ?? throw new InvalidOperationException("BluOS device has no MacAddress");
            return new BluOSAudioComponentRegistration(favorite.Id, this, favorite.Brand, favorite.ProductName, hostname, macAddress, $"{favorite.DisplayName} ({favorite.HostName})", string.IsNullOrEmpty(favorite.ProductImageData) ? null : new ImageData(favorite.ProductImageData));
        }

        public IAudioComponent CreateFrom(AudioComponentRegistration registration)
        {
            // The cast throws InvalidCastException for any registration that was not built as a
            // BluOSAudioComponentRegistration, such as one from another provider.
            var registration2 = (BluOSAudioComponentRegistration)registration;
            return new BluOSAudioComponent(registration2.Id, registration2.BrandName, registration2.ModelName, registration2.HostName ?? throw new InvalidOperationException("BluOS registration is missing a hostname"), _notificationService, _commandService, _serviceProvider, _audioComponentManager);
        }

        public IAudioComponentDiscoveryService[] GetAllAudioComponentDiscoveryServices()
        {
            return new IAudioComponentDiscoveryService[] { _discoveryService };
        }

        public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
        {
            // Components from other providers get an empty array, never null.
            if (audioComponent is BluOSAudioComponent bluOsAudioComponent)
                return bluOsAudioComponent.Capabilities;

            return Array.Empty<ICapability>();
        }
    }
}
