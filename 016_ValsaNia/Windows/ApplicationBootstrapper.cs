using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Plugins.Services;

namespace ValsaNia.Infrastructure;

/// <summary>
/// Starts the Windows program's parts in phases (announced to the splash window): loads the plug-ins for the
/// Windows platform from &lt;program folder&gt;/Plugins, then onboards every feature.
/// </summary>
internal static class ApplicationBootstrapper
{
    public static event Action<string>? OnBootstrapPhaseStarted;

    public static async Task BootstrapAsync(IServiceProvider services)
    {
        OnBootstrapPhaseStarted?.Invoke("Loading plug-ins");
        var options = new PluginLoadOptions(Path.Combine(AppContext.BaseDirectory, "Plugins")) { Platform = ApplicationPlatform.Windows };
        var pluginManager = new PluginManager(services, options, new DefaultPluginAssemblyLoader());
        await pluginManager.LoadPlugins(phase =>
        {
            OnBootstrapPhaseStarted?.Invoke(phase);
            return Task.CompletedTask;
        });

        OnBootstrapPhaseStarted?.Invoke("Starting features");
        var mainWindowStub = services.GetRequiredService<IMainWindowStub>();
        foreach (var secondaryMode in services.GetServices<ISecondaryApplicationMode>())
            mainWindowStub.AddSecondaryMode(secondaryMode);

        var featureManager = services.GetRequiredService<IFeatureManager>();
        foreach (var feature in services.GetServices<IFeature>())
            await featureManager.Onboard(feature);
    }
}
