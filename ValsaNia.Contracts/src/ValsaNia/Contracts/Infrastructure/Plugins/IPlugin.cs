namespace ValsaNia.Contracts.Infrastructure.Plugins;

using Features.Entitlement;
using Features.Licensing;
using Microsoft.Extensions.DependencyInjection;

public interface IPlugin
{
    void ConfigureServices(
        IServiceCollection services);

    /// <summary>
    /// A plugin can compound the entitlements it wants for each license type
    /// Entitlements can not be removed, only added
    /// This method is called by the license loader, after a license was loaded
    /// </summary>
    void CompoundEntitlements(
        LicenseTypes licenseType,
        List<Entitlement> entitlements);

    /// <summary>
    /// Runs after services are configured and gets the plugin's own service provider.
    /// </summary>
    Task RegisterFeatures(
        IServiceProvider pluginServiceProvider,
        Contracts.Features.IFeatureManager featureManager);

    Task InitializeAsync(
        IServiceProvider pluginServiceProvider);

    /// <summary>
    /// Optional: Indicates whether this plugin is supported on the specified platform.
    /// Default implementation returns true (supports all platforms).
    /// </summary>
    bool SupportsPlatform(ApplicationPlatform platform)
        => true;

    /// <summary>
    /// configure services with platform information (optional).
    /// Default implementation calls ConfigureServices(services).
    /// Override this if you need to register different services based on platform.
    /// </summary>
    void ConfigureServices(
        IServiceCollection services,
        ApplicationPlatform platform)
        => this.ConfigureServices(services);
}
