using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SystemOverviewPlugin.Windows;

/// <summary>
/// The Windows (WPF) edition of System Overview: the overview is a secondary mode of the main window.
/// </summary>
public sealed class WindowsSystemOverviewPlugin : SystemOverviewPluginBase
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Windows;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        services.AddSingleton<ISystemOverviewPresentation, WpfOverviewPresentation>();
        services.AddSingleton<ITopologyStateService, TopologyStateService>();
        services.AddSingleton<IOverviewEnvironment, WindowsOverviewEnvironment>();
    }
}
