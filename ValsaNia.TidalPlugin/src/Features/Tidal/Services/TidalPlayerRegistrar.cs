/*
 * Keeps the Tidal player in the audio component registry only while the Tidal account is linked
 * and the Tidal entitlement is granted. The registration object is built once, on the first
 * UpdateRegistration call, and then reused, so later unregistering uses the same Id that was
 * registered. UpdateRegistration runs again on every AuthenticationChanged event from the API
 * service.
 */
using System;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.TidalPlugin.Features.Tidal.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

namespace ValsaNia.TidalPlugin.Features.Tidal.Services;

internal class TidalPlayerRegistrar : ITidalPlayerRegistrar
{
    /// <summary>
    /// Null until the first UpdateRegistration call creates it.
    /// </summary>
    private TidalAudioComponentRegistration _playerRegistration;
    private readonly ITidalApiService _tidalApiService;
    private readonly IAudioComponentRegistry _audioComponentRegistry;
    private readonly IServiceProvider _serviceProvider;
    private readonly IEntitlementService _entitlementService;

    public TidalPlayerRegistrar(
        ITidalApiService  tidalApiService, 
        IAudioComponentRegistry audioComponentRegistry,
        IServiceProvider serviceProvider, 
        IEntitlementService entitlementService)
    {
        _tidalApiService = tidalApiService;
        _audioComponentRegistry = audioComponentRegistry;
        _serviceProvider = serviceProvider;
        _entitlementService = entitlementService;
        // The subscription is made in the constructor, so authentication changes update the
        // registration for as long as this instance lives.
        _tidalApiService.AuthenticationChanged+=OnAuthenticationChanged;
    }
    
    /// <summary>
    /// A missing TidalEntitlement counts as not entitled; GetEntitlement is called only once
    /// HasEntitlement has confirmed it exists.
    /// </summary>
    private bool IsEntitled => _entitlementService.HasEntitlement<TidalEntitlement>() &&  _entitlementService.GetEntitlement<TidalEntitlement>().Value;

    public void UpdateRegistration()
    {
        if (_playerRegistration == null)
        {
            // TidalFeature is resolved here rather than injected because TidalFeature's
            // constructor takes ITidalPlayerRegistrar, which would make constructor injection
            // circular.
            var tidalFeature = _serviceProvider.GetRequiredService<TidalFeature>();
            _playerRegistration = new TidalAudioComponentRegistration(tidalFeature);
        }
        // Either condition is enough to remove the player; any other status, with entitlement,
        // leads to Register below.
        if (_tidalApiService.Status == TidalServiceStatus.NotLinked || !IsEntitled)
        {
            _audioComponentRegistry.Unregister(_playerRegistration.Id);
            return;
        }
        _audioComponentRegistry.Register(_playerRegistration);
    }
    
    /// <summary>
    /// The bool argument is not read; status and entitlement are read again inside
    /// UpdateRegistration.
    /// </summary>
    private void OnAuthenticationChanged(object? sender, bool e)
    {
        UpdateRegistration();
    }
}
