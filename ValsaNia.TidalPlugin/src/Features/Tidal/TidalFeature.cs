/*
 * Connects Tidal to the host as an entitlement-gated feature that supplies the Tidal audio
 * component, its utilities and its capabilities. Activation starts restoring the stored session
 * without waiting for it, refreshes the player registration and adds a settings tab. Deactivation
 * removes that tab and refreshes the registration again. The registration is also refreshed when
 * the main window finishes loading. Utilities and capabilities are returned only for
 * TidalAudioComponent instances; any other component gets an empty result.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.FavoriteDevices;
using System.Collections.Generic;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Entitlement;
using ValsaNia.TidalPlugin.Features.Tidal.Services;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Features.Settings.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ValsaNia.TidalPlugin.Features.Tidal;

public class TidalFeature : IEntitlementGatedFeature, 
    IProvideAudioComponents, IProvideAudioComponentUtilities, IProvideAudioComponentCapabilities
{
    private readonly IMainWindowStub _mainWindowStub;
    private readonly IServiceProvider _serviceProvider;
    private readonly ITidalPlayerRegistrar _tidalPlayerRegistrar;
    private readonly ITidalApiService _tidalApiService;
    private readonly ISettingsTabRegistry _settingsTabRegistry;
    public string ProviderId => nameof(TidalFeature);
    public string DisplayName => "Tidal";
    public const string AudioComponentId = "ValsaNia.TidalPlugin.Features.Tidal";
    /// <summary>
    /// Builds a new BitmapImage on every access from a resource embedded in the
    /// ValsaNia.TidalPlugin assembly.
    /// </summary>
    public BitmapImage Icon => new BitmapImage(new Uri("pack://application:,,,/ValsaNia.TidalPlugin;component/Resources/tidal-logo-white.png"));
    public const string SettingTabId = "tidal";


    public TidalFeature(IMainWindowStub mainWindowStub, IServiceProvider serviceProvider, ITidalPlayerRegistrar tidalPlayerRegistrar, ISettingsTabRegistry settingsTabRegistry)
    {
        _mainWindowStub = mainWindowStub;
        _serviceProvider = serviceProvider;
        _tidalPlayerRegistrar = tidalPlayerRegistrar;
        _settingsTabRegistry = settingsTabRegistry;
        _tidalApiService = serviceProvider.GetRequiredService<ITidalApiService>();

        // Once the main window is loaded, the registration is evaluated again.
        _mainWindowStub.Loaded += MainWindowLoaded;
    }

    private void MainWindowLoaded(Window mainWindow)
    {
        _tidalPlayerRegistrar.UpdateRegistration();
    }

    public Task ActivateAsync()
    {
        // The returned task is discarded, so activation does not wait for the restore, and the
        // UpdateRegistration call below sees the status from before the restore completes.
        _ = _tidalApiService.TryRestoreSessionAsync();

        _tidalPlayerRegistrar.UpdateRegistration();
        var tab = new TidalSettingsCard
        {
            DataContext = _serviceProvider.GetRequiredService<TidalSettingsCardViewModel>()
        };
        // The tab is registered under SettingTabId so that DeactivateAsync can remove it using the
        // same id.
        _settingsTabRegistry.RegisterTab(Icon, "Tidal", SettingTabId, 100, tab);
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        _settingsTabRegistry.UnregisterTab(SettingTabId);
        // The registrar decides only from link status and entitlement, so the outcome here depends
        // on those two values and not on deactivation itself.
        _tidalPlayerRegistrar.UpdateRegistration();
        return Task.CompletedTask;
    }

    public bool IsEntitled(IEntitlementService entitlementService)
    {
        // Returns false when no TidalEntitlement is present, and otherwise returns that
        // entitlement's Value.
        return entitlementService.HasEntitlement<TidalEntitlement>() && entitlementService.GetEntitlement<TidalEntitlement>().Value;
    }

    public AudioComponentRegistration CreateDeviceRegistration(FavoriteDevice favorite)
    {
        // Throws for every favorite device.
        throw new NotImplementedException("Tidal does not support favorite device registrations.");
    }

    public Contracts.Features.AudioComponents.IAudioComponent CreateFrom(AudioComponentRegistration registration)
    {
        // The registration argument is not used; TidalAudioComponent is registered as transient,
        // so each call returns a new instance.
        return _serviceProvider.GetRequiredService<TidalAudioComponent>();
    }

    public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(Contracts.Features.AudioComponents.IAudioComponent audioComponent)
    {
        // This is an iterator, so this body runs only when the caller enumerates the result.
        var tidalFeature = _serviceProvider.GetRequiredService<TidalFeature>();
        if (audioComponent is TidalAudioComponent)
        {
            yield return new OpenTidalProgramUtility(
                tidalFeature,
                _serviceProvider.GetRequiredService<ITidalDesktopApplicationService>());
            yield return new OpenDeviceWebPageUtility("listen.tidal.com");
        }
    }

    public ICapability[] GetCapabilitiesFor(Contracts.Features.AudioComponents.IAudioComponent audioComponent)
    {
        var tidalAudioComponent = audioComponent as TidalAudioComponent;
        // A null or non-Tidal component yields an empty array.
        return tidalAudioComponent?.Capabilities ?? [];
    }
}
