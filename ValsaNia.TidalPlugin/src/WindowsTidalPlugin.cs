/*
 * Registers the Windows edition's services for the Tidal plug-in and supplies its WPF
 * presentation. ConfigurePresentation makes WpfTidalPresentation one singleton that is reached
 * through both presentation interfaces, and TidalFeature is backed by TidalFeature<ImageSource>.
 * The presentation registers the settings tab and yields the component's utilities. It also keeps
 * at most one connection-state control on the music player's card: ShowConnectionState first
 * removes both keyed controls through HideConnectionState, then adds the not-running or the
 * linking card as the running and connected flags decide.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Features.Settings;
using ValsaNia.Features.Settings.Services;
using ValsaNia.TidalPlugin.Features.Tidal;
using ValsaNia.TidalPlugin.Features.Tidal.AudioComponent;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.ControlCards;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using ValsaNia.TidalPlugin.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.TidalPlugin;

/// <summary>
/// The Windows (WPF) edition of the Tidal plug-in: the shared core with ValsaNia.TidalPlugin's WPF settings card, control cards,
/// utilities and the Windows media-session desktop service.
/// </summary>
public sealed class WindowsTidalPlugin : TidalPluginBase
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Windows;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        services.AddSingleton<WpfTidalPresentation>();
        // Both interfaces forward to the WpfTidalPresentation singleton, so the untyped and the
        // ImageSource-typed presentation share one instance.
        services.AddSingleton<ITidalPresentation>(provider => provider.GetRequiredService<WpfTidalPresentation>());
        services.AddSingleton<ITidalPresentation<ImageSource>>(provider => provider.GetRequiredService<WpfTidalPresentation>());
        services.AddSingleton<TidalFeature, TidalFeature<ImageSource>>();
        services.AddSingleton<ITidalDesktopApplicationService, TidalDesktopApplicationService>();
        services.AddSingleton<ITidalCallbackCertificate, MacTidalCallbackCertificate>();
        // Transient, so each time the card's factory resolves the not-running view model it gets a
        // fresh instance.
        services.AddTransient<TidalIsNotRunningCardViewModel>();
    }
}

/// <summary>
/// The Tidal settings tab, the component's utilities and, on the music player's control card, the "not running" card
/// (TIDAL stopped) or the linking card (TIDAL running, its session not yet available).
/// </summary>
internal sealed class WpfTidalPresentation(IServiceProvider services, ISettingsTabRegistry settingsTabRegistry,
    IAudioComponentControlCardService cardService) : ITidalPresentation<ImageSource>
{
    /// <summary>
    /// These keys name the two card controls, so HideConnectionState can remove them by component
    /// id alone, without keeping the entries it added.
    /// </summary>
    private const string NotRunningCardKey = "TidalIsNotRunning";
    private const string LinkingCardKey = "TidalLinking";

    /// <summary>
    /// The settings card and its view model are created once, at the moment the tab is registered,
    /// not each time the tab is shown.
    /// </summary>
    public void RegisterSettings() =>
        settingsTabRegistry.RegisterTab(
            new BitmapImage(new Uri("pack://application:,,,/ValsaNia.TidalPlugin;component/Resources/tidal-logo-white.png")),
            "Tidal",
            TidalFeature.SettingTabId,
            100,
            new TidalSettingsCard { DataContext = services.GetRequiredService<TidalSettingsCardViewModel>() });

    public void UnregisterSettings() => settingsTabRegistry.UnregisterTab(TidalFeature.SettingTabId);

    public IEnumerable<IAudioComponentUtility<ImageSource>> GetUtilities()
    {
        // This is an iterator, so the desktop-application service is resolved again on each
        // enumeration of the utilities.
        yield return new OpenTidalProgramUtility(services.GetRequiredService<ITidalDesktopApplicationService>());
        yield return new OpenDeviceWebPageUtility("listen.tidal.com");
    }

    public void ShowConnectionState(IAudioComponent component, bool running, bool connected)
    {
        services.GetRequiredService<TidalSettingsCardViewModel>().UpdateDesktopStatus(running, connected);
        // Removing both keyed controls first keeps repeated calls from stacking cards. When
        // running and connected are both true, nothing is added back, so the card shows no
        // connection state.
        HideConnectionState(component.Id);
        // When running is false, the not-running card is shown whatever connected says. When
        // running is true and connected is false, the linking card is shown.
        if (!running)
            cardService.AddControlToCard(new AudioComponentCardControlEntry(component, NotRunningCardKey, AudioComponentType.MusicPlayer,
                () => services.GetRequiredService<TidalIsNotRunningCardViewModel>(), () => new TidalIsNotRunningCard(), 0));
        else if (!connected)
            cardService.AddControlToCard(new AudioComponentCardControlEntry(component, LinkingCardKey, AudioComponentType.MusicPlayer,
                () => new NoStateCardViewModel(), () => new TidalLinkingCard(), 0));
    }

    public void HideConnectionState(string componentId)
    {
        cardService.RemoveControlFromCard(componentId, NotRunningCardKey);
        cardService.RemoveControlFromCard(componentId, LinkingCardKey);
    }

    /// <summary>The linking card's model: the card shows an animation only.</summary>
    private sealed class NoStateCardViewModel : IControlCardControlViewModel
    {
        /// <summary>
        /// Attach and Detach complete at once because the linking card has no state to bind to the
        /// component.
        /// </summary>
        public Task Attach(IAudioComponent audioComponent) => Task.CompletedTask;

        public Task Detach() => Task.CompletedTask;
    }
}
