/*
 * Acts as the MusicCast provider for the host. It turns favorite devices into registrations, turns
 * registrations back into live components, hands out its discovery service and answers capability
 * queries. Activation asks the registrar to sync registrations with the current favorites.
 * Registrations built here or by the registrar carry this instance as their provider, so
 * CreateFrom later receives them back and builds a MusicCastAudioComponent that shares the
 * injected services.
 */
using System.Runtime.CompilerServices;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.MusicCastPlugin.Features.MusicCastSupport.AudioComponent;
using ValsaNia.MusicCastPlugin.Features.MusicCastSupport.Services;
using ValsaNia.Contracts.Presentation;

namespace ValsaNia.MusicCastPlugin.Features.MusicCastSupport;

using Microsoft.Extensions.Logging;

internal class MusicCastSupport(
    IMusicCastPlayerRegistrar musicCastPlayerRegistrar,
    INotificationService notificationService,
    ICommandService commandService,
    MusicCastDiscoveryService discoveryService,
    ILoggerFactory loggerFactory,
    IAudioComponentManager audioComponentManager,
    IUserSettings userSettings
) : IMusicCastSupport
{
    public string DisplayName => "MusicCast support";

    /// <summary>
    /// Registrations are synced once here; later favorite changes reach the registrar through its
    /// own FavoriteDevicesChanged subscription.
    /// </summary>
    public Task ActivateAsync()
    {
        musicCastPlayerRegistrar.UpdateRegistrations();
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Favorites whose Provider equals this constant are the ones the registrar picks up.
    /// </summary>
    public const string MusicCastProviderId = "MusicCastFeature";
    public string ProviderId => MusicCastProviderId;

    public AudioComponentRegistration CreateDeviceRegistration(FavoriteDevice favorite)
    {
        // Both values are required, so a favorite missing either one fails here instead of
        // yielding a component with no address. The display name appends the host, so a favorite
        // named "Kitchen" on host "receiver" shows as "Kitchen (receiver)".
        var hostName = favorite.HostName ?? throw new InvalidOperationException("Favorite device has no hostname");
        var macAddress = favorite.MacAddress ?? throw new InvalidOperationException("Favorite device has no MacAddress");
        
        return new MusicCastAudioComponentRegistration(
            id: favorite.Id,
            provider: this,
            brandName: favorite.Brand,
            modelName: favorite.ProductName,
            hostname: hostName,
            macAddress: macAddress,
            displayName: favorite.DisplayName + " (" + favorite.HostName + ")",
            icon: string.IsNullOrEmpty(favorite.ProductImageData) ? null : new ImageData(favorite.ProductImageData)
        );
    }

    public IAudioComponent CreateFrom(AudioComponentRegistration registration)
    {
        // The cast throws InvalidCastException for any other registration type, so only
        // registrations created by this provider may be passed in.
        var intoEntity = (MusicCastAudioComponentRegistration)registration;
        if (intoEntity.HostName == null)
        {
            throw new InvalidOperationException("Host name is null");
        }
        return new MusicCastAudioComponent(
            id: intoEntity.Id,
            brand: intoEntity.BrandName,
            model: intoEntity.ModelName,
            hostname: intoEntity.HostName,
            notificationService: notificationService,
            commandService: commandService,
            loggerFactory: loggerFactory,
            audioComponentManager: audioComponentManager,
            userSettings: userSettings);
    }

    public IAudioComponentDiscoveryService[] GetAllAudioComponentDiscoveryServices()
    {
        return [discoveryService];
    }

    public ICapability[] GetCapabilitiesFor(IAudioComponent audioComponent)
    {
        // Components from other providers yield an empty array rather than null.
        var musicCastAudioComponent = audioComponent as MusicCastAudioComponent;
        return musicCastAudioComponent?.Capabilities ?? [];
    }
}
