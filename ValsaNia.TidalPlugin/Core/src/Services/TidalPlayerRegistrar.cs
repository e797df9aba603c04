/*
 * Keeps the Tidal player in the audio component registry in step with the API service's link
 * status and the Tidal entitlement. The constructor subscribes to AuthenticationChanged, and each
 * time that event is raised UpdateRegistration runs again to register the player or remove it.
 * Callers can also invoke UpdateRegistration directly.
 */
using System;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services;

/// <summary>
/// Registers the Tidal player when logged in and entitled, and removes it otherwise.
/// </summary>
internal class TidalPlayerRegistrar : ITidalPlayerRegistrar
{
    /// <summary>
    /// Created on the first UpdateRegistration call and reused after that, so Register and
    /// Unregister always act on the same Id.
    /// </summary>
    private TidalAudioComponentRegistration? _playerRegistration;
    private readonly ITidalApiService _tidalApiService;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IServiceProvider _serviceProvider;
    private readonly IEntitlementService _entitlementService;

    /// <summary>
    /// Initializes the Tidal player registrar.
    /// </summary>
    public TidalPlayerRegistrar(
        ITidalApiService tidalApiService,
        IAudioComponentRegistry audioComponentRegistry,
        IServiceProvider serviceProvider,
        IEntitlementService entitlementService)
    {
        _tidalApiService = tidalApiService;
        _audioComponentRegistry = audioComponentRegistry;
        _serviceProvider = serviceProvider;
        _entitlementService = entitlementService;

        _tidalApiService.AuthenticationChanged += OnAuthenticationChanged;
    }

    /// <summary>
    /// True only when a TidalEntitlement exists and its Value is true; a missing entitlement counts
    /// as not entitled.
    /// </summary>
    private bool IsEntitled =>
        _entitlementService.HasEntitlement<TidalEntitlement>() &&
        _entitlementService.GetEntitlement<TidalEntitlement>().Value;

    public void UpdateRegistration()
    {
        // TidalFeature's constructor takes an ITidalPlayerRegistrar, so the feature is resolved
        // here on first use rather than in this constructor.
        _playerRegistration ??= new TidalAudioComponentRegistration(_serviceProvider.GetRequiredService<Features.Tidal.TidalFeature>());
        // Only the NotLinked status or a missing entitlement removes the player; every other status
        // registers it.
        if (_tidalApiService.Status == TidalServiceStatus.NotLinked || !IsEntitled)
        {
            _audioComponentRegistry.Unregister(_playerRegistration.Id);
            return;
        }

        _audioComponentRegistry.Register(_playerRegistration);
    }

    private void OnAuthenticationChanged(object? sender, bool e)
    {
        // The bool argument is ignored; each run reads Status and the entitlement again.
        UpdateRegistration();
    }
}
