/*
 * Keeps an in-memory map of audio component registrations that is filled from favorite devices and
 * kept in step with them. Each registration is built by the active feature implementing
 * IProvideAudioComponents whose ProviderId matches the favorite's Provider. Added and removed
 * favorite notifications add or drop single entries, and the FavoriteDevicesChanged event rebuilds
 * entries that are already present. Each of these changes is announced with an
 * AudioComponentRegistryUpdateNotification. Initialize must run before favorites that exist at
 * startup appear, and every insertion goes through the favorite-count entitlement trim.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.FavoriteDevices.Notifications;
using ValsaNia.Features.Entitlement.Entitlements;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.AudioComponents.Services;

internal class AudioComponentRegistry : IAudioComponentRegistry,
	INotificationListner<FavoriteDeviceAddedNotification>,
	INotificationListner<FavoriteDeviceRemovedNotification>, INotificationListner
{
	private readonly INotificationService _notificationService;
	private readonly IFavoriteDevicesService _favoriteDevices;
	private readonly IServiceProvider _serviceProvider;
	private readonly IEntitlementService _entitlementService;
	/// <summary>
	/// Keyed by registration Id; the favorite handlers look entries up by the favorite's device id.
	/// </summary>
	private readonly Dictionary<string, AudioComponentRegistration> _registrations = [];

	public AudioComponentRegistry(
		INotificationService notificationService,
		IFavoriteDevicesService favoriteDevices,
		IServiceProvider serviceProvider,
		IEntitlementService entitlementService)
	{
		_notificationService = notificationService;
		_favoriteDevices = favoriteDevices;
		_serviceProvider = serviceProvider;
		_entitlementService = entitlementService;

		_notificationService.RegisterListener(this, false);
		// The async lambda lets the event return without waiting for the refresh to finish.
		_favoriteDevices.FavoriteDevicesChanged += async (_, _) => await HandleFavoriteDevicesChangedAsync();
	}

	public void Initialize()
	{
		LoadFromFavorites();
	}
	
	public void Register(AudioComponentRegistration registration)
	{
		// Null registrations or empty ids throw, while a duplicate id is ignored and sends no
		// notification, so the first registration for an id wins.
		if (registration == null || string.IsNullOrEmpty(registration.Id))
			throw new ArgumentException("Invalid registration");
		
		if (_registrations.ContainsKey(registration.Id))
			return;
		
		_registrations[registration.Id] = registration;
		// Runs after insertion, so the new registration itself can be removed if it pushes
		// favorites past the entitlement limit.
		ApplyMaxNofFavoriteDevicesEntitlement();

		InvokePlayerRegistryChangedAsync();
	}
	
	/// <summary>
	/// Same steps as Register, but the update notification is awaited; the notification handlers
	/// use this path.
	/// </summary>
	private async Task RegisterAsync(AudioComponentRegistration registration)
	{
		if (registration == null || string.IsNullOrEmpty(registration.Id))
			throw new ArgumentException("Invalid registration");
		
		if (_registrations.ContainsKey(registration.Id))
			return;
		
		_registrations[registration.Id] = registration;
		ApplyMaxNofFavoriteDevicesEntitlement();

		await InvokePlayerRegistryChangedAsync();
	}

	private void ApplyMaxNofFavoriteDevicesEntitlement()
	{
		// Without the entitlement the limit is 0, so every registration whose id matches a
		// favorite is removed.
		var maxFavoriteDevices = _entitlementService.HasEntitlement<MaxNofFavoriteDevicesEntitlement>()
			? _entitlementService.GetEntitlement<MaxNofFavoriteDevicesEntitlement>().Value
			: 0;

		var favoriteIds = _favoriteDevices.GetFavoriteDevices()
			.Select(f => f.Id)
			.ToArray();
		var favoriteRegistrations = _registrations.Values
			.Where(r => favoriteIds.Contains(r.Id))
			.ToList();
		// Keeps the first maxFavoriteDevices favorite registrations in dictionary enumeration
		// order and removes the rest. For example, a limit of 2 with 3 favorite registrations
		// removes only the third, and non-favorite registrations are left alone.
		for (var i = maxFavoriteDevices; i < favoriteRegistrations.Count; i++)
		{
			_registrations.Remove(favoriteRegistrations[i].Id);
		}
	}
	
	public void Unregister(string registrationId)
	{
		if (string.IsNullOrEmpty(registrationId))
			throw new ArgumentException("Invalid registration ID");
		
		// An unknown id does nothing and sends no notification.
		if (!_registrations.ContainsKey(registrationId))
			return;
		
		_registrations.Remove(registrationId);
		
		InvokePlayerRegistryChangedAsync();
	}
	
	private async Task UnregisterAsync(string registrationId)
	{
		if (string.IsNullOrEmpty(registrationId))
			throw new ArgumentException("Invalid registration ID");
		
		if (!_registrations.ContainsKey(registrationId))
			return;
		
		_registrations.Remove(registrationId);
		
		await InvokePlayerRegistryChangedAsync();
	}
	
	public AudioComponentRegistration[] GetAllRegistrations(params AudioComponentType[] componentTypes)
	{
		// With no types given, every registration is returned; otherwise a registration is kept
		// when ContainsAny matches the requested types against its ComponentTypes.
		return componentTypes.Any()
			? _registrations.Values.Where(r => componentTypes.ContainsAny(r.ComponentTypes)).ToArray()
			: _registrations.Values.ToArray();
	}

	public AudioComponentRegistration? FindRegistrationById(string registrationId)
	{
		// Matches on each registration's Id property, not on the dictionary key.
		return GetAllRegistrations().SingleOrDefault(x => x.Id == registrationId);
	}

	
	private void LoadFromFavorites()
	{
		var devices = _favoriteDevices.GetFavoriteDevices();
		foreach (var device in devices) LoadFromFavorite(device);
	}

	private void LoadFromFavorite(FavoriteDevice favoriteDevice)
	{
		// IFeatureManager is resolved at call time; a favorite whose provider is not among the
		// active features is skipped without error.
		var provider = _serviceProvider.GetRequiredService<IFeatureManager>().GetAllActiveFeatures()
			.OfType<IProvideAudioComponents>()
			.FirstOrDefault(f => f.ProviderId == favoriteDevice.Provider);
		if (provider == null) return;
		
		var registration = provider.CreateDeviceRegistration(favoriteDevice);
		Register(registration);
	}
	
	private async Task LoadFromFavoriteAsync(FavoriteDevice favoriteDevice)
	{
		var provider = _serviceProvider.GetRequiredService<IFeatureManager>().GetAllActiveFeatures()
			.OfType<IProvideAudioComponents>()
			.FirstOrDefault(f => f.ProviderId == favoriteDevice.Provider);
		if (provider == null) return;
		
		var registration = provider.CreateDeviceRegistration(favoriteDevice);
		await RegisterAsync(registration);
	}
	
	private async Task InvokePlayerRegistryChangedAsync()
	{
		await _notificationService.Notify(new AudioComponentRegistryUpdateNotification());
	}

	private async Task HandleFavoriteDevicesChangedAsync()
	{
		var favorites = _favoriteDevices.GetFavoriteDevices();
		var anyChanged = false;

		var features = _serviceProvider.GetRequiredService<IFeatureManager>();
		foreach (var favorite in favorites)
		{
			// Only favorites that already have a registration are rebuilt here; new favorites are
			// added through the FavoriteDeviceAddedNotification handler.
			if (!_registrations.ContainsKey(favorite.Id)) continue;

			var provider = features.GetAllActiveFeatures()
				.OfType<IProvideAudioComponents>()
				.FirstOrDefault(f => f.ProviderId == favorite.Provider);
			if (provider == null) continue;

			var newRegistration = provider.CreateDeviceRegistration(favorite);
			// Replaces the entry directly without Register, so no duplicate check or entitlement
			// trim runs, and one notification covers all replacements.
			_registrations[favorite.Id] = newRegistration;
			anyChanged = true;
		}

		if (anyChanged)
			await InvokePlayerRegistryChangedAsync();
	}

	public async Task HandleNotification(FavoriteDeviceAddedNotification notification)
	{
		// The favorite is fetched again by DeviceId so the registration is built from the stored
		// FavoriteDevice.
		var favorite = _favoriteDevices.GetFavoriteDeviceById(notification.DeviceId);
		await LoadFromFavoriteAsync(favorite);
	}

	public async Task HandleNotification(FavoriteDeviceRemovedNotification notification)
	{
		// The device id is used directly as the registration id to remove.
		await UnregisterAsync(notification.DeviceId);
	}
}
