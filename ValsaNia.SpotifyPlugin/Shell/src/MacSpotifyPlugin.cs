using Avalonia.Media;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SpotifyPlugin.Avalonia;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValsaNia.SpotifyPlugin;

/// <summary>
/// The Mac (Avalonia) edition of the Spotify plug-in.
/// </summary>
public sealed class MacSpotifyPlugin : SpotifyPluginBase
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Mac;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        // The host forwards no clock to plug-ins; the settings model and the service take this one.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IMainWindowStub, AvaloniaMainWindowStub>();
        services.AddSingleton<SpotifyPresentation>();
        services.AddSingleton<ISpotifyPresentation>(provider => provider.GetRequiredService<SpotifyPresentation>());
        services.AddSingleton<ISpotifyPresentation<IImage>>(provider => provider.GetRequiredService<SpotifyPresentation>());
        services.AddSingleton<SpotifyFeature, SpotifyFeature<IImage>>();
    }
}
