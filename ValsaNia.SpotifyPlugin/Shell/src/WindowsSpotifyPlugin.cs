using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using ValsaNia.SpotifyPlugin.Features.Spotify;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValsaNia.SpotifyPlugin;

/// <summary>
/// The Windows (WPF) edition of the Spotify plug-in: the shared core with ValsaNia.SpotifyPlugin/Shell's WPF settings card and utilities.
/// </summary>
public sealed class WindowsSpotifyPlugin : SpotifyPluginBase
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Windows;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        // The host forwards no clock to plug-ins; the settings model and the service take this one.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<WpfSpotifyPresentation>();
        services.AddSingleton<ISpotifyPresentation>(provider => provider.GetRequiredService<WpfSpotifyPresentation>());
        services.AddSingleton<ISpotifyPresentation<ImageSource>>(provider => provider.GetRequiredService<WpfSpotifyPresentation>());
        services.AddSingleton<SpotifyFeature, SpotifyFeature<ImageSource>>();
    }
}

/// <summary>The Spotify settings tab (SpotifySettingsCard) and the component's utilities in the Windows program.</summary>
internal sealed class WpfSpotifyPresentation(IServiceProvider services, ISettingsTabRegistry settingsTabRegistry) : ISpotifyPresentation<ImageSource>
{
    public void RegisterSettings() =>
        settingsTabRegistry.RegisterTab(
            new BitmapImage(new Uri("pack://application:,,,/ValsaNia.SpotifyPlugin;component/Features/Spotify/Resources/icons8-spotify-96.png")),
            "Spotify",
            SpotifyFeature.SettingTabId,
            100,
            new SpotifySettingsCard(services.GetRequiredService<SpotifySettingsCardViewModel>(), null),
            IconColorType.Color);

    public void UnregisterSettings() => settingsTabRegistry.UnregisterTab(SpotifyFeature.SettingTabId);

    public IEnumerable<IAudioComponentUtility<ImageSource>> GetUtilities()
    {
        yield return new OpenSpotifyProgramUtility();
        yield return new OpenDeviceWebPageUtility("open.spotify.com");
    }
}
