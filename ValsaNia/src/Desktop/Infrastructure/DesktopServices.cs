/*
 * Builds the desktop dependency-injection container and runs the startup steps that must finish
 * before the provider is handed back. CreateAsync first prepares directories, settings, secrets,
 * identity and logging outside the container. It then registers core, platform, licensing, device,
 * hotkey, preset, update, theming and plugin services and builds the provider with validation.
 * After the build it restores the license, rebuilds entitlements, links setting changes to
 * notifications, loads plugins, onboards built-in features and checks that each required plugin
 * feature is registered. If any step throws, the partly built provider and the logger factory are
 * disposed and the exception is rethrown.
 */
using System.Net.Http;
using System.Reflection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Settings.Notifications;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Contracts.Features.Presets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Infrastructure.Network;
using ValsaNia.Contracts.Infrastructure.Network.Discovery;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Contracts.Utilities;
using ValsaNia.Core;
using ValsaNia.Desktop.Devices;
using ValsaNia.Features.AudioComponents;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using ValsaNia.Desktop.Settings;
using Avalonia.Controls;
using Avalonia.Media;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Features.ErrorHandling.Services;
using ValsaNia.Features.Hotkeys.Services;
using ValsaNia.Features.LicenseManagement.Infrastructure;
using ValsaNia.Features.FavoriteDevices.Services;
using ValsaNia.Features.UserFeedback.Services;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.Presets.StandardPresetActions;
using ValsaNia.Features.ProductInformationCatalog.Services;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Features.FeatureManagement.Services;
using ValsaNia.Features.ApplicationFeatures.Services;
using ValsaNia.Infrastructure.Network.Discovery;

namespace ValsaNia.Desktop.Infrastructure;

/// <summary>
/// Holds the feature lists and the factory methods used at desktop startup.
/// </summary>
internal static class DesktopServices
{
    /// <summary>
    /// Each type is registered as an IFeature singleton and onboarded after plugin loading unless
    /// it is already active by then.
    /// </summary>
    internal static readonly Type[] SupportedFeatureTypes =
    [
        typeof(ValsaNia.Features.ConnectionManagement.ConnectionManagementFeature),
        typeof(ValsaNia.Features.Commands.CommandsFeature),

        typeof(MultiComponentInputSelectionPanelControlsFeature),
        typeof(MultiComponentPlaybackPanelControlsFeature),
        typeof(MultiComponentPowerPanelControlsFeature),
        typeof(MultiComponentPresetPanelControlsFeature),
        typeof(MultiComponentVolumePanelControlsFeature),
    ];

    // Protocol- and optional-feature plugins. They are resolved from reflection-loaded
    // assemblies, so startup checks their registrations explicitly to fail early instead of
    // waiting until the first protocol operation.
    internal static readonly string[] RequiredPluginFeatures =
    [
        "ValsaNia.BluOSPlugin.Features.BluOSSupport.BluOSSupport, ValsaNia.BluOSPlugin",
        "ValsaNia.HeosPlugin.Features.HeosSupport.HeosSupport, ValsaNia.HeosPlugin",
        "ValsaNia.MusicCastPlugin.Features.MusicCastSupport.MusicCastSupport, ValsaNia.MusicCastPlugin",
        "ValsaNia.Features.MediaBrowser.MediaBrowserFeature, ValsaNia.MediaBrowser.Shared",
        "ValsaNia.SystemOverviewPlugin.SystemOverviewFeature, ValsaNia.SystemOverview.Shared",
    ];

    /// <summary>
    /// The predicate accepts any minimum operating system when running on Windows; on other systems
    /// it defers to SupportsMacOS for the catalog entry's minimum.
    /// </summary>
    internal static PlatformUpdateCatalog CreateUpdateCatalog(HttpClient http) =>
        new PlatformUpdateCatalog(http, minimumOperatingSystem =>
            OperatingSystem.IsWindows() || PlatformUpdateCatalog.SupportsMacOS(minimumOperatingSystem));

    /// <summary>
    /// The optional overrides replace the default secret store, the HttpClient given to
    /// LemonSqueezy and SSDP discovery. Remote telemetry stays off unless requested. When failures
    /// is null a new tracker is created, and that same tracker is registered in the container, so
    /// startup reports and later reports land in one place.
    /// </summary>
    public static async Task<ServiceProvider> CreateAsync(DesktopPaths paths, IDispatcherService dispatcher,
        ISecretService? secretOverride = null, HttpClient? licenseHttpOverride = null,
        ISsdpDiscoveryService? ssdpOverride = null, bool enableRemoteTelemetry = false,
        IOperationFailureTracker? failures = null)
    {
        failures ??= new OperationFailureTracker();
        // Directories must exist before the settings file, the secrets directory and the logging
        // setup are touched.
        paths.EnsureDirectories();
        var settings = new JsonUserSettings(paths.SettingsFile);
        // Settings recovery is reported before the container exists, so it still reaches the
        // tracker if a later step fails.
        if (settings.RecoveryMessage is { } recoveryMessage)
            failures.ReportFailure(recoveryMessage);
        ISecretService secrets = secretOverride ?? new LocalEncryptedSecretService(paths.SecretsDirectory);
        var identity = new DesktopIdentity(secrets);
        // Extended logging is on only when the stored string is exactly "True"; a missing value or
        // "true" leaves it off.
        var loggerFactory = DesktopTelemetryLogging.Create(paths, settings.GetValue("ExtendedLogging") == "True", identity, enableRemoteTelemetry);
        // Declared outside the try so the catch can dispose it; it stays null if the failure
        // happens before the build.
        ServiceProvider? provider = null;

        try
        {
        // Core owns every consumer-neutral service; the platform layer is registered here.
        var services = new ServiceCollection();
        CoreServices.AddCoreServices(services);
        services.AddSingleton(paths);
        services.AddSingletonWithPluginForwarding<INetworkService, MacNetworkService>();
        // A supplied SSDP service is registered as that instance rather than by implementation
        // type.
        if (ssdpOverride is null)
            services.AddSingletonWithPluginForwarding<ISsdpDiscoveryService, SsdpDiscoveryService>();
        else
            services.AddSingletonWithPluginForwarding(ssdpOverride);

        // The same settings instance is registered as its concrete type and as IUserSettings, so
        // both resolve to one object.
        services.AddSingleton(settings);
        services.AddSingletonWithPluginForwarding<IUserSettings>(settings);
        services.AddSingletonWithPluginForwarding(secrets);
        services.AddSingletonWithPluginForwarding(dispatcher);
        services.AddSingletonWithPluginForwarding<ValsaNia.Contracts.Features.ErrorHandling.IUserIdentityService>(identity);
        services.AddSingletonWithPluginForwarding<IGeneralUserSettings, DesktopGeneralSettings>();
        services.AddSingletonWithPluginForwarding(loggerFactory);
        services.AddSingletonWithPluginForwarding(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Logger<>));
        services.AddSingletonWithPluginForwarding<IUsageTelemetry, UsageTelemetry>();
        // Built by a factory because it takes a logger named "Telemetry" from the factory rather
        // than a typed logger.
        services.AddSingleton(sp => new ApplicationSessionTelemetry(
            sp.GetRequiredService<ISecretService>(), sp.GetRequiredService<IGeneralUserSettings>(),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger("Telemetry")));
        services.AddSingleton<DesktopErrorHandler>();
        // The interface forwards to the DesktopErrorHandler singleton, so both registrations share
        // one instance.
        services.AddSingletonWithPluginForwarding<IGlobalExceptionHandler>(sp => sp.GetRequiredService<DesktopErrorHandler>());
        services.AddSingletonWithPluginForwarding(failures);
        // Avalonia uses typed footer registries. The registry interface is
        // decorated for plugins while the control parameter is closed here.
        services.AddSingletonWithPluginForwarding<IFooterComponentRegistry<Control>, FooterComponentRegistry<Control>>();
        services.AddSingleton<FeedbackPromptService>();
        // Resolved lazily, so the TimeProvider registered further down is available when this
        // factory runs; the platform tag passed is "mac".
        services.AddSingleton(sp => new AppFeedbackClient(sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<TimeProvider>(), "mac"));
        services.AddSingletonWithPluginForwarding<IFavoriteDevicesService, FavoriteDevicesService>();

        if (licenseHttpOverride is not null)
        {
            // With an override present, LemonSqueezy is registered with the supplied HttpClient
            // and gets its license types from the container.
            services.AddSingleton(sp => new LemonSqueezy(
                sp.GetRequiredService<ISecretService>(),
                sp.GetServices<ValsaNia.Features.LicenseManagement.LicensesTypes.LicenseType>(),
                licenseHttpOverride));
        }

        services.AddLicenseManagement(
            _ =>
            {
                // First throws if the App assembly carries no informational version attribute, and
                // that aborts startup through the catch below.
                var informationalVersion = typeof(App).Assembly
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false)
                    .Cast<AssemblyInformationalVersionAttribute>()
                    .First()
                    .InformationalVersion;
                return new LicenseManagementOptions(informationalVersion);
            },
            _ => new SettingsTrialShadow(settings, "Trial"),
            // Beta evaluations use a separate shadow.
            _ => new SettingsTrialShadow(settings, "BetaEvaluation"));
        services.AddSingleton<DesktopLicenseProvider>();
        services.AddSingletonWithPluginForwarding<IProductInformationCatalog, ProductInformationCatalog>();
        services.AddSingletonWithPluginForwarding<IExternalUrlService, DesktopExternalUrlService>();
        services.AddSingletonWithPluginForwarding<IFavoriteDeviceAddInterceptorRegistry, DesktopFavoriteInterceptors>();
        services.AddSingleton<DeviceConfiguration>();
        // The artwork service gets its own new HttpClient instead of one resolved from the
        // container.
        services.AddSingleton(serviceProvider => new DeviceArtworkService(
            serviceProvider.GetRequiredService<IProductInformationCatalog>(), new HttpClient()));
        services.AddSingleton<DesktopEcosystems>();
        services.AddSingleton<DesktopDeviceService>();
        services.AddAudioComponentControls();
        // The core hotkey commands reach the command registry through CommandsFeature; each runs through
        // the ICommandHandler<T> of its type.
        var features = typeof(ValsaNia.Features.AudioComponents.Commands.MuteAmpCommand).Assembly;
        services.AddTransientTypesAssignableTo<IHotkeyCommand, ICommand>(features);
        // Scans non-abstract types in the features assembly. Each closed ICommandHandler<T>
        // interface whose T is assignable to IHotkeyCommand is registered to that type as a
        // transient. A class handling two hotkey commands gets two registrations, and a handler
        // for a non-hotkey command is skipped.
        foreach (var type in features.GetTypes().Where(type => !type.IsAbstract))
            foreach (var handler in type.GetInterfaces().Where(item => item.IsGenericType && item.GetGenericTypeDefinition() == typeof(ICommandHandler<>)
                && item.GenericTypeArguments[0].IsAssignableTo(typeof(IHotkeyCommand))))
                services.AddTransient(handler, type);

        services.AddSingletonWithPluginForwarding<IAudioComponentConnectionVerifier, DesktopConnectionVerifier>();
        services.AddConnectionManagement();
        services.AddSingleton<DesktopConnectionRecoveryPresentation>();
        // Forwards to the concrete singleton so the interface and the class resolve to one
        // instance.
        services.AddSingleton<IConnectionRecoveryPresentation>(serviceProvider =>
            serviceProvider.GetRequiredService<DesktopConnectionRecoveryPresentation>());
        services.AddSingletonWithPluginForwarding<IAudioComponentControlGuard, DesktopDeviceControlGuard>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<PresetExecutionActivity>();
        // Only concrete IPresetAction types whose namespace equals DelayPresetAction's exactly are
        // taken. The comparison is equality, so types in child namespaces are left out. Each one
        // is transient, so every enumeration of IPresetAction yields fresh instances.
        foreach (var type in typeof(DelayPresetAction).Assembly.GetTypes())
        {
            if (type.Namespace != typeof(DelayPresetAction).Namespace || type.IsAbstract
                || !typeof(IPresetAction).IsAssignableFrom(type))
                continue;
            services.AddTransient(typeof(IPresetAction), type);
        }

        services.AddSingleton<DesktopPresetsService>();
        services.AddSingletonWithPluginForwarding<IPresetsService>(sp => sp.GetRequiredService<DesktopPresetsService>());
        services.AddSingleton<DesktopSecondaryModeActivationService>();
        services.AddSingletonWithPluginForwarding<ISecondaryModeActivationService>(sp => sp.GetRequiredService<DesktopSecondaryModeActivationService>());
        services.AddSingleton<IPresetSystemEvents, DesktopPresetSystemEvents>();
        services.AddSingleton<PresetTriggerMonitorService>();
        services.AddSingleton<IGlobalShortcutBackend, MacGlobalShortcutBackend>();
        services.AddSingleton<GlobalShortcutService>();
        services.AddSingletonWithPluginForwarding<IBindableCommandService, DesktopBindableCommands>();
        services.AddSingletonWithPluginForwarding<IDevelopmentTools, DesktopDevelopmentTools>();
        // Shared HttpClient for the desktop update checker; redirects are not followed automatically.
        var updateHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Fifteen minutes replaces the default HttpClient timeout of 100 seconds, leaving room for
        // slow downloads through this client.
        updateHttp.Timeout = TimeSpan.FromMinutes(15);
        services.AddSingleton(updateHttp);
        // Microsoft DI hands out the last HttpClient registration, which is the client registered
        // just above unless a later registration adds another.
        services.AddSingleton(sp =>
            CreateUpdateCatalog(sp.GetRequiredService<HttpClient>()));
        services.AddSingleton<MacUpdateInstaller>();
        services.AddSingleton<IDesktopUpdateInstaller>(sp => sp.GetRequiredService<MacUpdateInstaller>());
        services.AddSingleton<DesktopControlService>();
        services.AddSingleton<DesktopCardUtilities>();
        services.AddSingletonWithPluginForwarding<IAudioComponentUtilitiesResolver<IImage>>(sp =>
            sp.GetRequiredService<DesktopCardUtilities>());
        services.AddSingletonWithPluginForwarding<IThemeService, DesktopThemeService>();

        services.AddSingletonWithPluginForwarding<IFeatureViewRegistry<Control>,
            FeatureViewRegistry<Control>>();
        services.AddSingletonWithPluginForwarding<IPluginSettingsRegistry<Control>,
            PluginSettingsRegistry<Control>>();
        foreach (var type in SupportedFeatureTypes)
            services.AddSingleton(typeof(IFeature), type);
        // Plugins are published alongside the application.
        services.AddSingleton(new PluginLoadOptions(
            pluginsDirectory: Path.Combine(AppContext.BaseDirectory, "Plugins"))
        { Platform = ApplicationPlatform.Mac });
        services.AddSingleton<IPluginAssemblyLoader, DefaultPluginAssemblyLoader>();
        services.AddSingleton<IPluginManager, PluginManager>();

        // ValidateOnBuild makes a missing dependency of any registered service throw here instead
        // of on first use, and ValidateScopes rejects scoped services resolved from the root
        // provider.
        provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        await provider.GetRequiredService<DesktopLicenseProvider>().RestoreAsync();
        // Entitlements are rebuilt only after the stored license has been restored.
        await provider.GetRequiredService<IInternalEntitlementService>().RebuildEntitlementsListForCurrentUser();
        var notifications = provider.GetRequiredService<INotificationService>();
        // The handler is attached after the build, so setting changes made earlier in startup
        // raise no notification.
        settings.OnUserSettingChanged += (name, value) =>
            notifications.Notify(new UserSettingChangedNotification(name, value));
        // Plugins are loaded with a callback that does nothing.
        await provider.GetRequiredService<IPluginManager>().LoadPlugins(_ => Task.CompletedTask);

        // The cast throws if a different IFeatureManager implementation is registered, and the
        // catch then disposes everything.
        var featureManager = (FeatureManager)provider.GetRequiredService<IFeatureManager>();
        // Features that are already active, for example after plugin loading, are not onboarded a
        // second time.
        foreach (var feature in provider.GetServices<IFeature>())
            if (!featureManager.GetAllActiveFeatures().Contains(feature))
                await featureManager.Onboard(feature);

        foreach (var requiredPlugin in RequiredPluginFeatures)
        {
            // Only the text before the first comma is checked. For
            // "ValsaNia.HeosPlugin.Features.HeosSupport.HeosSupport, ValsaNia.HeosPlugin" that is
            // the full type name, and the assembly name is ignored.
            var featureTypeName = requiredPlugin.Split(',')[0];
            if (!featureManager.HasRegisteredFeature(featureTypeName))
                throw new InvalidOperationException($"The device plugin for {featureTypeName} could not be loaded.");
        }

        loggerFactory.CreateLogger("Startup").LogInformation(
            "Startup complete. OS={OS}; architecture={Architecture}; runtime={Runtime}; version={Version}",
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
            Environment.Version, typeof(App).Assembly.GetName().Version);

        // Monitoring starts only after every check has passed, so a failed startup never leaves it
        // running.
        provider.GetRequiredService<DesktopLicenseProvider>().StartMonitoring();
        return provider;
        }
        catch
        {
            // The provider may still be null here; the logger factory was created outside the
            // container, so it is disposed separately.
            provider?.Dispose();
            loggerFactory.Dispose();
            throw;
        }
    }
}
