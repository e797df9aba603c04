/*
 * Builds the application's dependency injection container in a fixed order: logging, the WPF
 * dispatcher, general services, windows, user controls, features found in this assembly, and
 * finally registrations from every IServiceRegistration type in the loaded assemblies. Windows and
 * features are found by reflection, so adding a new one needs no line here. Some services go
 * through AddSingletonWithPluginForwarding and others through plain AddSingleton or AddTransient.
 * Order matters because the Microsoft container resolves the last registration of a type when a
 * single service is requested.
 */
using ValsaNia.Features.QueueManagement.Services;

namespace ValsaNia.Infrastructure;

using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Contracts.Features;
using Contracts.Features.AudioComponents;
using Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using Contracts.Features.ApplicationFeatures;
using Contracts.Features.Commands;
using Contracts.Features.ErrorHandling;
using Contracts.Features.Secrets;
using Contracts.Features.Telemetry;
using Contracts.Infrastructure.Network;
using Contracts.Infrastructure.Network.Discovery;
using Contracts.Infrastructure.Notifications;
using Features.AudioComponents.Controls;
using Features.ConnectionManagement.Services;
using Controls.AudioComponents.ControlCard.MusicPlayerControls;
using Features.ErrorHandling.Services;
using Features.FavoriteDevices.Controls.Settings;
using Features.ApplicationFeatures;
using Features.ApplicationFeatures.Modes;
using Features.ApplicationFeatures.Services;
using Features.AudioComponents.Services;
using Features.Ecosystems;
using Features.Hotkeys.Controls;
using Features.Hotkeys.Services;
using Features.MediaBrowser.Services;
using Features.QueueManagement;
using Infrastructure.Network;
using Network.Discovery;
using Notifications;
using Features.Plugins.Services;
using Features.Secrets;
using Features.Settings.Controls;
using Features.Settings.Services;
using Features.SystemTray;
using Features.Telemetry;
using Windows;
using Desktop.Platform;
using Core;
using Features.LicenseManagement.Infrastructure;
using Contracts.Infrastructure.Plugins;

/// <summary>
/// Configures the dependency injection container for the application.
/// </summary>
internal static class ServicesConfigurator
{
    /// <summary>
    /// Builds and returns the configured service provider.
    /// </summary>
    /// <returns>The configured <see cref="IServiceProvider"/> instance.</returns>
    public static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();

        AddLogging(services);
        AddDispatcher(services);
        AddGeneralServices(services);
        AddWindows(services);
        AddUserControls(services);
        AddInternalFeatures(services);

        // Runs last, so a registration added here for a type already registered above is the one
        // GetService or GetRequiredService returns. IEnumerable resolution still yields every
        // registration.
        AddFromServiceRegistrations(services);

        // No options are passed, so scope and on-build validation stay off. A missing dependency
        // or a failing factory shows up only when that service is first resolved.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Registers logging services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddLogging(ServiceCollection services)
    {
        // Built by hand because the logger factory needs the user id before the container exists.
        // These instances are separate from the SecretService and DesktopIdentity singletons
        // registered in AddGeneralServices.
        var userIdentity = new DesktopIdentity(new SecretService());
        var loggerFactory = LoggingBootstrapper.CreateLoggerFactory(userIdentity.GeneratedUserId);

        // The factory is registered as an existing instance, and the Microsoft container does not
        // dispose instances it did not create.
        services.AddSingletonWithPluginForwarding(loggerFactory);
        // Open generic registration: a request for ILogger<T> with any T yields a Logger<T>, which
        // is built from the registered logger factory.
        services.AddSingletonWithPluginForwarding(typeof(ILogger<>), typeof(Logger<>));
    }

    /// <summary>
    /// Registers the WPF <see cref="System.Windows.Threading.Dispatcher"/>.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddDispatcher(ServiceCollection services)
    {
        // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread.
        // ConfigureServices must therefore run on the UI thread, or a new dispatcher for a
        // background thread would be stored.
        services.AddSingleton(System.Windows.Threading.Dispatcher.CurrentDispatcher);
        services.AddSingletonWithPluginForwarding<IDispatcherService, DispatcherService>();
    }

    /// <summary>
    /// Registers general application services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddGeneralServices(ServiceCollection services)
    {
        // The consumer-neutral core (ValsaNia.Features): notifications, components, commands, features, entitlements,
        // licences, connection management and the audio controls, as the desktop registers them.
        services.AddCoreServices();
        // The version string comes from App's assembly. First() throws InvalidOperationException
        // if that assembly has no AssemblyInformationalVersionAttribute. The two
        // SettingsTrialShadow factories differ only by the key passed, "Trial" or
        // "BetaEvaluation".
        services.AddLicenseManagement(
            _ => new Features.LicenseManagement.Services.LicenseManagementOptions(typeof(App).Assembly
                .GetCustomAttributes<AssemblyInformationalVersionAttribute>().First().InformationalVersion),
            p => new SettingsTrialShadow(p.GetRequiredService<Contracts.Features.Settings.IUserSettings>(), "Trial"),
            p => new SettingsTrialShadow(p.GetRequiredService<Contracts.Features.Settings.IUserSettings>(), "BetaEvaluation"));
        services.AddConnectionManagement();
        services.AddSingletonWithPluginForwarding<Contracts.Features.ConnectionManagement.IConnectionRecoveryPresentation, ConnectionRecoveryPresentation>();
        services.AddAudioComponentControls();
        services.AddSingletonWithPluginForwarding<IGlobalExceptionHandler, GlobalExceptionHandler>();
        services.AddSingletonWithPluginForwarding<IApplicationLifetimeService, ApplicationLifetimeService>();
        services.AddSingletonWithPluginForwarding<IOperationFailureTracker, OperationFailureTracker>();
        services.AddSingleton<IWindowsStartupService, WindowsStartupService>();
        // Updates: the version service (both generations of its interface), the installer and the shutdown context it marks.
        services.AddSingleton<Features.ApplicationUpdates.VersionManagementService>();
        // Both interface registrations resolve the concrete singleton, so all three types share
        // one instance. Registering an interface with the concrete type directly would create a
        // second, separate instance.
        services.AddSingleton<Features.ApplicationUpdates.Services.IVersionManagementService>(p => p.GetRequiredService<Features.ApplicationUpdates.VersionManagementService>());
        services.AddSingleton<Features.VersionManagement.IVersionManagementService>(p => p.GetRequiredService<Features.ApplicationUpdates.VersionManagementService>());
        services.AddSingleton<Features.ApplicationUpdates.Services.IUpdateInstallerService, Features.ApplicationUpdates.Services.UpdateInstallerService>();
        services.AddSingleton<ApplicationShutdownContext>();
        // The Windows presets (PresetsFeature, the preset settings, the Stream Deck and scene actions) read this service.
        services.AddSingletonWithPluginForwarding<Contracts.Features.Presets.IPresetsService, Features.Presets.Services.PresetsService>();
        services.AddSingletonWithPluginForwarding<INetworkService, NetworkService>();
        services.AddSingletonWithPluginForwarding<ISsdpDiscoveryService, SsdpDiscoveryService>();
        // Plug-ins are deployed beside the program in Plugins/<name>/ and loaded for the Windows platform.
        services.AddSingleton(new PluginLoadOptions(Path.Combine(AppContext.BaseDirectory, "Plugins")) { Platform = Contracts.Infrastructure.Plugins.ApplicationPlatform.Windows });
        services.AddSingleton<IPluginAssemblyLoader, DefaultPluginAssemblyLoader>();

        // Transient, so every resolution creates a new configuration service.
        services.AddTransient<IHotkeyConfigurationService, HotkeyConfigurationService>();

#pragma warning disable CA1416
        services.AddSingletonWithPluginForwarding<IBindableCommandService, BindableCommandService>();
#pragma warning restore CA1416

        // Resolved on first request from all IFeature registrations, which creates every IFeature
        // singleton. Single() throws if no feature, or more than one, implements
        // ISystemTrayFeature.
        services.AddSingleton<ISystemTrayFeature>(p =>
            p.GetRequiredService<IEnumerable<IFeature>>().OfType<ISystemTrayFeature>().Single());
        services.AddSingletonWithPluginForwarding<ISecretService, SecretService>();
        // This container-made DesktopIdentity is a different object from the one built in
        // AddLogging.
        services.AddSingleton<IUserIdentityService, DesktopIdentity>();
        services.AddSingletonWithPluginForwarding<IExternalUrlService, ExternalUrlService>();

        services.AddSingleton<StartupDialogQueue>();
        // Forwards to the StartupDialogQueue singleton above, so the concrete class and the
        // interface share one queue.
        services.AddSingletonWithPluginForwarding<IStartupDialogQueue>(p =>
            p.GetRequiredService<StartupDialogQueue>());
        // The Stream Deck plug-in's update notification checks the releases feed through the host.
        services.AddSingletonWithPluginForwarding<Contracts.Features.ApplicationUpdates.IStreamDeckPluginUpdateService, Features.ApplicationUpdates.StreamDeckPluginUpdateService>();

        // Operational telemetry
        services.AddSingletonWithPluginForwarding<IUsageTelemetry, UsageTelemetry>();
        // Transient, so each device settings view gets its own view model.
        services.AddTransient<DeviceSettingsViewModel>();
        services.AddSingleton<MusicPlayerNowPlayingControlViewModel>();
        services.AddSingleton<QueueManagementService>();
        // Further ISecondaryApplicationMode registrations would not replace this one for
        // IEnumerable resolution; they would all be returned together.
        services.AddSingleton<ISecondaryApplicationMode, QueueManagementSecondaryMode>();
        services.AddSingleton<CrossDeviceSearchAggregator>();
        services.AddSingleton<CrossDeviceBrowseAggregator>();
        services.AddSingleton<FileBrowserService>();
        services.AddSingleton<BrowseSourceFavoritesService>();
        services.AddSingleton<WindowsShellIconService>();
        services.AddSingleton<LocalFileStreamServer>();
        services.AddSingleton<LocalFilePlaybackService>();
        services.AddSingleton<Features.ApplicationFeatures.Modes.IApplicationModeRegistry, ApplicationModeRegistry>();

        services.AddSingletonWithPluginForwarding<Contracts.Features.ApplicationFeatures.ISecondaryModeActivationService, SecondaryModeActivationService>();

        // Transient, so each resolution of these two view models gives a fresh instance.
        services.AddTransient<AudioControlPaneViewModel>();
        services.AddTransient<Features.ApplicationFeatures.UI.GeneralSettingsUserControlViewModel>();

        services.AddSingleton<MainWindowViewModel>();
    }

    /// <summary>
    /// Registers all <see cref="System.Windows.Window"/> subclasses as transient services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddWindows(ServiceCollection services)
    {
        services.AddSingletonWithPluginForwarding<IMainWindowStub, MainWindowStub>();

        // Scans only this executable's assembly. IsSubclassOf excludes Window itself, and the
        // abstract check drops base classes. Each window is registered under its own concrete
        // type.
        var windows = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsSubclassOf(typeof(System.Windows.Window)) && !t.IsAbstract)
            .ToArray();

        foreach (var window in windows)
        {
            // Transient, because a closed WPF window cannot be shown again, so each resolution
            // must create a new one.
            services.AddTransient(window);
        }
    }

    /// <summary>
    /// Registers UserControl services.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddUserControls(ServiceCollection services)
    {
        // Singletons, so every resolution returns the same control instance and its state persists
        // between uses.
        services.AddSingleton<HotKeysSettingsControl>();
        services.AddSingleton<SettingsPane>();
    }

    /// <summary>
    /// Registers internal features.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddInternalFeatures(ServiceCollection services)
    {
        // Interfaces are abstract in reflection, so only concrete classes that implement IFeature
        // are kept.
        var features =
            Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsAssignableTo(typeof(IFeature)) && !t.IsAbstract)
                .ToArray();

        foreach (var internalFeature in features)
        {
            // Each type is registered only under IFeature. IEnumerable<IFeature> yields them in
            // scan order, and none is reachable by its concrete type through these registrations.
            services.AddSingleton(typeof(IFeature), internalFeature);
        }

        // Single() throws on first resolution unless exactly one registered feature implements
        // ISetupWizardFeature.
        services.AddSingleton<Features.SetupWizard.ISetupWizardFeature>(p =>
            p.GetRequiredService<IEnumerable<IFeature>>().OfType<Features.SetupWizard.ISetupWizardFeature>().Single());
    }

    /// <summary>
    /// Registers services discovered via <see cref="IServiceRegistration"/> implementations.
    /// </summary>
    /// <param name="services">The service collection.</param>
    private static void AddFromServiceRegistrations(ServiceCollection services)
    {
        // Scans only the assemblies already loaded at this point, so an assembly loaded later is
        // not searched. Activator.CreateInstance needs a public parameterless constructor and
        // throws without one. GetTypes throws ReflectionTypeLoadException if a type in a scanned
        // assembly cannot be loaded.
        var registrations = AppDomain.CurrentDomain.GetAssemblies().ToList()
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsAssignableTo(typeof(IServiceRegistration)) && !t.IsAbstract)
            .Select(Activator.CreateInstance)
            .OfType<IServiceRegistration>()
            .ToArray();

        foreach (var registration in registrations)
        {
            // Each registration adds its services in discovery order, after everything registered
            // above, so it can override earlier single-service registrations.
            registration.AddServices(services);
        }
    }
}
