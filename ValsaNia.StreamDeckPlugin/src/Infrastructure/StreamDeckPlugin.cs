using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.StreamDeckPlugin.Services;
using ValsaNia.StreamDeckPlugin.Services.Api;

namespace ValsaNia.StreamDeckPlugin.Infrastructure;

public class StreamDeckPlugin : IPlugin
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<IStreamDeckCommunicationMonitor, StreamDeckCommunicationMonitor>();
        services.AddSingleton<IStreamDeckStateService, StreamDeckStateService>();
        services.AddSingleton<IStreamDeckProtocolOperations, StreamDeckProtocolOperations>();
        services.AddSingleton<IStreamDeckApiVersion, StreamDeckApiV1>();
        services.AddSingleton<IStreamDeckMessageHandler, StreamDeckMessageHandler>();
        services.AddSingleton<IStreamDeckPortOwnerDiagnostics, StreamDeckPortOwnerDiagnostics>();
        services.AddSingleton<IStreamDeckWebSocketServer, StreamDeckWebSocketServer>();
        services.AddSingleton<StreamDeckFeature>();
#if WINDOWS
        services.AddSingleton<StreamDeckUpdateNotification>();
#endif
    }

    public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
    {
    }

    public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
    {
        await featureManager.Onboard(pluginServiceProvider.GetRequiredService<StreamDeckFeature>());
    }

    public Task InitializeAsync(IServiceProvider pluginServiceProvider)
    {
        return Task.CompletedTask;
    }
}
