/*
 * Base Tidal feature that the host activates and deactivates, and that turns registrations into
 * Tidal audio components and reports their capabilities. Activation registers the settings through
 * the dispatcher, tries to restore a session, and then lets the registrar decide whether the
 * player is registered. Deactivation removes the settings and the component.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.Services;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.TidalPlugin.Features.Tidal;

internal abstract class TidalFeature(
    IServiceProvider services,
    ITidalPlayerRegistrar registrar,
    ITidalApiService api,
    ITidalPresentation presentation,
    IDispatcherService dispatcher) :
    IProvideAudioComponents, IFeature, IProvideAudioComponentCapabilities, IEntitlementGatedFeature
{
    public const string AudioComponentId = "ValsaNia.TidalPlugin.Features.Tidal";
    public const string SettingTabId = "tidal";

    public string DisplayName => "Tidal integration";
    public string ProviderId => nameof(TidalFeature);

    public async Task ActivateAsync()
    {
        await dispatcher.InvokeAsync(presentation.RegisterSettings);
        await api.TryRestoreSessionAsync();
        // Runs after the restore attempt, so the registrar reads the status that attempt left
        // behind rather than the one from before it.
        registrar.UpdateRegistration();
    }

    public async Task DeactivateAsync()
    {
        await dispatcher.InvokeAsync(presentation.UnregisterSettings);
        // Removes by the fixed AudioComponentId, whatever the API status or entitlement is.
        services.GetRequiredService<IAudioComponentRegistry>().Unregister(AudioComponentId);
    }

    /// <summary>
    /// Same rule as the registrar: the entitlement must exist and its Value must be true.
    /// </summary>
    public bool IsEntitled(IEntitlementService entitlements) =>
        entitlements.HasEntitlement<TidalEntitlement>() &&
        entitlements.GetEntitlement<TidalEntitlement>().Value;

    // Tidal uses account-based streaming, not network devices
    public AudioComponentRegistration CreateDeviceRegistration(FavoriteDevice favorite) =>
        throw new NotSupportedException("Tidal uses a linked account, not a saved network device.");

    /// <summary>
    /// The registration is not read; each call resolves a component from the container, which
    /// TidalPluginBase registers as transient, so every call yields a new instance.
    /// </summary>
    public IAudioComponent CreateFrom(AudioComponentRegistration registration) =>
        services.GetRequiredService<TidalAudioComponent>();

    public ICapability[] GetCapabilitiesFor(IAudioComponent component) =>
        component is TidalAudioComponent tidal ? tidal.Capabilities : [];
}
