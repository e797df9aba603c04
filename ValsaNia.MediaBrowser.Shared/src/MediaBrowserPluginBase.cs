/*
 * Composes the Media Browser services for one platform edition. A derived class says which
 * platforms it supports, registers its own presentation services and builds the platform view, and
 * this base adds the shared feature, aggregators, file and favourites services, stream server,
 * playback service and open command. Configuration has to go through the overload that takes a
 * platform. Once the provider exists, RegisterFeatures onboards the feature singleton and
 * InitializeAsync wires the open command into the command registries. InitializeAsync also keeps
 * the stream server reference that Dispose releases.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.MediaBrowser.Commands;
using ValsaNia.Features.MediaBrowser.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.MediaBrowser;

/// <summary>
/// Provides the shared Media Browser service composition.
/// </summary>
public abstract class MediaBrowserPluginBase<TView> : IPlugin, IDisposable
    where TView : class
{
    private LocalFileStreamServer? _streamServer;

    public abstract bool SupportsPlatform(ApplicationPlatform platform);

    protected abstract void ConfigurePresentation(IServiceCollection services);

    protected abstract TView CreateView(IServiceProvider services);

    /// <summary>
    /// The overload without a platform always throws, so hosts must call the overload below that
    /// takes an ApplicationPlatform.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        throw new InvalidOperationException(
            "The host must supply its application platform when configuring Media Browser.");
    }

    public void ConfigureServices(
        IServiceCollection services,
        ApplicationPlatform platform)
    {
        // The platform is checked before anything is registered, so a rejected platform leaves the
        // service collection unchanged.
        if (!SupportsPlatform(platform))
        {
            throw new PlatformNotSupportedException(
                $"This Media Browser edition does not support {platform}.");
        }

        // The factory below needs an IFeatureViewRegistry<TView> to be resolvable from the
        // provider; otherwise resolving IMediaBrowserPresentation throws.
        ConfigurePresentation(services);

        // A factory is used so the presentation can capture the provider; its view factory calls
        // the derived CreateView with that same provider each time a view is requested.
        services.AddSingleton<IMediaBrowserPresentation>(provider =>
            new MediaBrowserPresentation<TView>(
                provider.GetRequiredService<IFeatureViewRegistry<TView>>(),
                () => CreateView(provider)));

        services.AddSingleton<MediaBrowserFeature>();

        services.AddSingleton<CrossDeviceSearchAggregator>();
        services.AddSingleton<CrossDeviceBrowseAggregator>();
        services.AddSingleton<FileBrowserService>();
        services.AddSingleton<BrowseSourceFavoritesService>();
        services.AddSingleton<LocalFileStreamServer>();
        services.AddSingleton<LocalFilePlaybackService>();
        services.AddSingleton<OpenMediaBrowserCommand>();
        services.AddSingleton<OpenMediaBrowserCommandHandler>();
    }

    public void CompoundEntitlements(LicenseTypes licenseType,
        List<Entitlement> entitlements)
    {
    }

    /// <summary>
    /// Resolving the feature singleton also resolves IMediaBrowserPresentation and
    /// IDispatcherService, which it takes as constructor arguments.
    /// </summary>
    public Task RegisterFeatures(IServiceProvider services, IFeatureManager featureManager)
        => featureManager.Onboard(services.GetRequiredService<MediaBrowserFeature>());

    public Task InitializeAsync(IServiceProvider services)
    {
        // Resolve the singleton stream server so it is instantiated at startup.
        _streamServer = services.GetRequiredService<LocalFileStreamServer>();

        OpenMediaBrowserCommand command =
            services.GetRequiredService<OpenMediaBrowserCommand>();

        OpenMediaBrowserCommandHandler handler =
            services.GetRequiredService<OpenMediaBrowserCommandHandler>();

        services
            .GetRequiredService<ICommandRegistry>()
            .Register(command);

        // The handler ignores the argument it is invoked with and always handles the same command
        // instance that was registered above.
        services
            .GetRequiredService<ICommandHandlerRegistrar>()
            .RegisterHandler(
                command.Id,
                _ => handler.Handle(command));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing until InitializeAsync has run, because the field stays null until then.
    /// </summary>
    public void Dispose() => _streamServer?.Dispose();
}
