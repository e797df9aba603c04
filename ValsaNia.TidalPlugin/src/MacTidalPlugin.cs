/*
 * Registers the Mac edition's Avalonia services for the Tidal plug-in, and only when the platform
 * is Mac. ConfigurePresentation makes TidalPresentation one singleton that is reached through both
 * presentation interfaces. TidalFeature is backed by TidalFeature<IImage>, and the Mac desktop
 * service and callback certificate are added alongside.
 */
using Avalonia.Media;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.TidalPlugin.Avalonia;
using ValsaNia.TidalPlugin.Features.Tidal;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using ValsaNia.TidalPlugin.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.TidalPlugin;

/// <summary>
/// The Mac (Avalonia) edition of the Tidal plug-in.
/// </summary>
public sealed class MacTidalPlugin : TidalPluginBase
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Mac;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        services.AddSingleton<TidalPresentation>();
        // Both interface registrations resolve the one concrete singleton, so the untyped and the
        // IImage-typed presentation are the same instance.
        services.AddSingleton<ITidalPresentation>(provider => provider.GetRequiredService<TidalPresentation>());
        services.AddSingleton<ITidalPresentation<IImage>>(provider => provider.GetRequiredService<TidalPresentation>());
        services.AddSingleton<TidalFeature, TidalFeature<IImage>>();
        services.AddSingleton<ITidalDesktopApplicationService, MacTidalDesktopApplicationService>();
        services.AddSingleton<ITidalCallbackCertificate, MacTidalCallbackCertificate>();
    }
}
