using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using ValsaNia.SystemOverviewPlugin.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SystemOverviewPlugin;

/// <summary>
/// The Mac (Avalonia) edition of System Overview.
/// </summary>
public sealed class MacSystemOverviewPlugin : SystemOverviewPluginBase
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Mac;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        services.AddSingleton<ISystemOverviewPresentation, AvaloniaOverviewPresentation>();
        services.AddSingleton<ITopologyStateService, TopologyStateService>();
        services.AddSingleton<IOverviewEnvironment, MacOverviewEnvironment>();
    }
}
