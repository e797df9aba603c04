/*
 * Keeps an in-memory set of audio component registrations keyed by id, and sends an
 * AudioComponentRegistryUpdateNotification when that set changes. Entries come from favorite
 * devices. Initialize walks the current favorites, finds the active feature implementing
 * IProvideAudioComponents whose ProviderId matches the favorite's Provider, and registers the
 * registration that feature creates. Favorite added and removed notifications add or drop single
 * entries. The FavoriteDevicesChanged event rebuilds only registrations that already exist. Each
 * add through Register or RegisterAsync then trims favorite-backed registrations to the limit set
 * by the max favorite devices entitlement.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Features.Entitlement.Entitlements;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentRegistry : 
    IAudioComponentRegistry, 
    INotificationListner<FavoriteDeviceAddedNotification>,
    INotificationListner<FavoriteDeviceRemovedNotification>
{
    // Services
    private readonly INotificationService _notificationService;
    private readonly IFavoriteDevicesService _favoriteDevices;
    private readonly IServiceProvider _serviceProvider;
    private readonly IEntitlementService _entitlementService;

    // State
    private readonly Dictionary<string, AudioComponentRegistration> _registrations = new();

    /// <summary>
    /// Constructor for AudioComponentRegistry
    /// </summary>
    public AudioComponentRegistry(INotificationService notificationService, IFavoriteDevicesService favoriteDevices, IServiceProvider serviceProvider, IEntitlementService entitlementService)
    {
        _notificationService = notificationService;
        _favoriteDevices = favoriteDevices;
        _serviceProvider = serviceProvider;
        _entitlementService = entitlementService;
        // Subscribes this instance for the favorite added and removed notifications it implements
        // listeners for.
        _notificationService.RegisterListener(this);
        // An async lambda on an event runs as fire-and-forget, so whoever raises
        // FavoriteDevicesChanged does not wait for the rebuild or its notification.
        _favoriteDevices.FavoriteDevicesChanged += async (_, _) => await HandleFavoriteDevicesChangedAsync();
    }

    /// <summary>
    /// Initialize the Audio Component Registry
    /// </summary>
    public void Initialize()
    {
        LoadFromFavorites();
    }

    /// <summary>
    /// Register an audio component
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public void Register(AudioComponentRegistration registration)
    {
        if (registration == null || string.IsNullOrEmpty(registration.Id))
        {
            throw new ArgumentException("Invalid registration");
        }

        // A duplicate id returns at once, with no trimming and no notification.
        if (_registrations.ContainsKey(registration.Id))
        {
            return;
        }

        _registrations[registration.Id] = registration;
        ApplyMaxNofFavoriteDevicesEntitlement();
        InvokePlayerRegistryChangedAsync();
    }

    /// <summary>
    /// Awaitable twin of Register, used by the added-favorite path so the update notification is
    /// awaited.
    /// </summary>
    async Task RegisterAsync(AudioComponentRegistration registration)
    {
        if (registration == null || string.IsNullOrEmpty(registration.Id))
        {
            throw new ArgumentException("Invalid registration");
        }

        if (_registrations.ContainsKey(registration.Id))
        {
            return;
        }

        _registrations[registration.Id] = registration;
        ApplyMaxNofFavoriteDevicesEntitlement();
        await InvokePlayerRegistryChangedAsync();
    }

    private void ApplyMaxNofFavoriteDevicesEntitlement()
    {
        // Without the entitlement the limit is 0, so every registration whose id matches a
        // favorite is removed, including one that was just added. The update notification is still
        // sent afterwards.
        var maxRegistrations = _entitlementService.HasEntitlement<MaxNofFavoriteDevicesEntitlement>()
            ? _entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value
            : 0;
        var favoriteIds = _favoriteDevices
            .GetFavoriteDevices()
            .Select(f => f.Id)
            .ToArray();
        // Only registrations whose id matches a current favorite count toward the limit. Others
        // are never trimmed here.
        var registrations = _registrations
                .Values
                .Where(r => favoriteIds.Contains(r.Id))
                .ToList();
        // Walks down from the end and removes everything at index maxRegistrations or above.
        // Example: with a limit of 2 and four matching entries, i runs 3 and then 2, and the first
        // two are kept. Which entries survive follows the dictionary's enumeration order. At or
        // below the limit, the loop body never runs.
        for (int i = registrations.Count - 1; i >= maxRegistrations; i--)
        {
            _registrations.Remove(registrations[i].Id);
            registrations.RemoveAt(i);
        }
    }

    /// <summary>
    /// Unregister an audio component
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public void Unregister(string registrationId)
    {
        if (string.IsNullOrEmpty(registrationId))
        {
            throw new ArgumentException("Invalid registration ID");
        }
        // An unknown id returns without sending a notification.
        if (!_registrations.ContainsKey(registrationId))
        {
            // Registration was already removed
            return;
        }
        _registrations.Remove(registrationId);
        InvokePlayerRegistryChangedAsync();
    }

    async Task UnregisterAsync(string registrationId)
    {
        if (string.IsNullOrEmpty(registrationId))
        {
            throw new ArgumentException("Invalid registration ID");
        }
        if (!_registrations.ContainsKey(registrationId))
        {
            // Registration was already removed
            return;
        }
        _registrations.Remove(registrationId);
        await InvokePlayerRegistryChangedAsync();
    }

    /// <summary>
    /// Get all registered audio components
    /// </summary>
    /// <param name="componentTypes">The optional types to filter on</param>
    /// <returns>An array of registered audio components, or an empty array if no registrations exist</returns>
    public AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes)
    {
        // A call with no arguments gets an empty params array, so it falls through and returns
        // every registration.
        if (componentTypes.Any())
        {
            return _registrations.Values
                .Where(r => r.ComponentTypes.ContainsAny(componentTypes))
                .ToArray();
        }
        return _registrations.Values.ToArray();
    }

    /// <summary>
    /// Find a registration by id
    /// </summary>
    public AudioComponentRegistration? FindRegistrationById(string registrationId)
    {
        // Ids are unique dictionary keys, so SingleOrDefault finds at most one match and returns
        // null when the id is absent.
        return GetAllRegistrations().SingleOrDefault(x => x.Id == registrationId);
    }

    void LoadFromFavorites()
    {
        foreach (var favorite in _favoriteDevices.GetFavoriteDevices())
        {
            LoadFromFavorite(favorite);
        }
    }

    void LoadFromFavorite(FavoriteDevice favoriteDevice)
    {
        // The first active feature whose ProviderId equals the favorite's Provider builds the
        // registration. If none matches, the favorite is skipped without error.
        var featureProvider = _serviceProvider.GetRequiredService<IFeatureManager>().GetAllActiveFeatures()
            .OfType<IProvideAudioComponents>()
            .FirstOrDefault(f => f.ProviderId == favoriteDevice.Provider);
        if (featureProvider == null) { return; }
        var registration = featureProvider.CreateDeviceRegistration(favoriteDevice);
        Register(registration);
    }

    async Task LoadFromFavoriteAsync(FavoriteDevice favoriteDevice)
    {
        var featureProvider = _serviceProvider.GetRequiredService<IFeatureManager>().GetAllActiveFeatures()
            .OfType<IProvideAudioComponents>()
            .FirstOrDefault(f => f.ProviderId == favoriteDevice.Provider);
        if (featureProvider == null) { return; }
        var registration = featureProvider.CreateDeviceRegistration(favoriteDevice);
        await RegisterAsync(registration);
    }

    async Task InvokePlayerRegistryChangedAsync()
    {
        await _notificationService
            .Notify(
                new AudioComponentRegistryUpdateNotification());
    }

    async Task HandleFavoriteDevicesChangedAsync()
    {
        var favorites = _favoriteDevices.GetFavoriteDevices();
        bool updated = false;
        
        var featuresManager = _serviceProvider.GetRequiredService<IFeatureManager>();

        foreach (var favorite in favorites)
        {
            // Only favorites that already have a registration are rebuilt. New favorites are not
            // added here, and registrations for favorites no longer listed are left in place.
            if (_registrations.ContainsKey(favorite.Id))
            {
                var featureProvider = featuresManager.GetAllActiveFeatures()
                    .OfType<IProvideAudioComponents>()
                    .FirstOrDefault(f => f.ProviderId == favorite.Provider);
                if (featureProvider != null)
                {
                    var registration = featureProvider.CreateDeviceRegistration(favorite);
                    // Direct assignment replaces the entry, bypassing the duplicate check and the
                    // entitlement trim used by Register.
                    _registrations[favorite.Id] = registration;
                    updated = true;
                }
            }
        }

        // The notification is sent only if at least one registration was replaced.
        if (updated)
        {
            await InvokePlayerRegistryChangedAsync();
        }
    }

    public async Task HandleNotification(FavoriteDeviceAddedNotification notification)
    {
        var favorite = _favoriteDevices.GetFavoriteDeviceById(notification.DeviceId);
        await LoadFromFavoriteAsync(favorite);
    }

    public async Task HandleNotification(FavoriteDeviceRemovedNotification notification)
    {
        // The device id is used as the registration id, matching the favorite.Id keying used when
        // rebuilding.
        await UnregisterAsync(notification.DeviceId);
    }
}
