/*
 * Plugin base that edition-specific subclasses extend to supply platform support and presentation
 * registrations. The host calls ConfigureServices with its platform, which rejects unsupported
 * platforms and then adds the shared detectors and services. RegisterFeatures then onboards the
 * feature. InitializeAsync hooks the topology state service into notifications, registers the
 * open-overview command and binds its handler. Dispose undoes the notification hookup and disposes
 * the topology service.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SystemOverviewPlugin;

public abstract class SystemOverviewPluginBase : IPlugin, IDisposable
{
    /// <summary>
    /// Both fields stay null until InitializeAsync runs, so Dispose before initialization does
    /// nothing.
    /// </summary>
    private INotificationService? _notifications;
    private ITopologyStateService? _topology;

    /// <summary>
    /// The single-argument overload always throws, so the host has to call the overload that takes
    /// an ApplicationPlatform.
    /// </summary>
    public void ConfigureServices(IServiceCollection services) =>
        throw new InvalidOperationException("The host must supply its application platform when configuring System Overview.");

    public void ConfigureServices(IServiceCollection services, ApplicationPlatform platform)
    {
        // The platform is checked before any registration, so a rejected platform leaves the
        // service collection unchanged.
        if (!SupportsPlatform(platform))
            throw new PlatformNotSupportedException($"This System Overview edition does not support {platform}.");

        // Subclass registrations are added ahead of the shared ones below.
        ConfigurePresentation(services);

        services.AddSingleton<SystemOverviewFeature>();
        // Two implementations share each detector interface, so resolving IEnumerable of that
        // interface returns both, while resolving a single instance returns the one registered
        // last.
        services.AddSingleton<INodeDetector, AmplifierDetector>();
        services.AddSingleton<INodeDetector, MusicPlayerDetector>();
        services.AddSingleton<INetworkNodeDetector, NetworkSwitchDetector>();
        services.AddSingleton<INetworkNodeDetector, ComputerDetector>();
        services.AddSingleton<IAutoDetectService, AutoDetectService>();
        services.AddSingleton<IConnectionInferenceService, ConnectionInferenceService>();
        services.AddSingleton<IOnlineServiceAttributionService, OnlineServiceAttributionService>();
        services.AddSingleton<IDeviceLinkService, DeviceLinkService>();
    }

    public abstract bool SupportsPlatform(ApplicationPlatform platform);
    protected abstract void ConfigurePresentation(IServiceCollection services);

    public void CompoundEntitlements(
        LicenseTypes licenseType,
        List<Entitlement> entitlements)
    { /* no extra entitlements */
    }

    public Task RegisterFeatures(IServiceProvider services, IFeatureManager featureManager)
    {
        SystemOverviewFeature feature = services.GetRequiredService<SystemOverviewFeature>();
        return featureManager.Onboard(feature);
    }

    public Task InitializeAsync(IServiceProvider services)
    {
        ITopologyStateService topology = services.GetRequiredService<ITopologyStateService>();
        _topology = topology;

        _notifications = services.GetRequiredService<INotificationService>();
        // The cast throws InvalidCastException if the resolved topology service does not implement
        // INotificationListner. The topology and notification references are kept so Dispose can
        // unregister the listener.
        _notifications.RegisterListener((INotificationListner)topology, false);

        services.GetRequiredService<ICommandRegistry>().Register(new OpenSystemOverviewSecondaryModeCommand());
        
        ISystemOverviewPresentation presentation = services.GetRequiredService<ISystemOverviewPresentation>();
        IDispatcherService dispatcher = services.GetRequiredService<IDispatcherService>();

        ICommandHandlerRegistrar registrar = services.GetRequiredService<ICommandHandlerRegistrar>();
        // The handler key is nameof of the command class, which equals the command's Id, so
        // invoking the registered command reaches this handler.
        registrar.RegisterHandler(
            nameof(OpenSystemOverviewSecondaryModeCommand),
            async _ =>
            {
                await dispatcher.InvokeAsync(presentation.Show);
                // The handler shows the presentation on the dispatcher and then returns null as
                // its result.
                return null;
            });

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Dispose unregisters the listener and then disposes the topology service if it is
        // disposable. Nulling both fields afterwards makes a second call a no-op.
        if (_topology is INotificationListner listener)
            _notifications?.UnregisterListener(listener);
        (_topology as IDisposable)?.Dispose();
        _topology = null;
        _notifications = null;
    }
}
