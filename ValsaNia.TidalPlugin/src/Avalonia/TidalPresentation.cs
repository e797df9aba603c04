/*
 * Connects the Tidal plugin to the Avalonia host. It adds a settings page to the plugin settings
 * registry and removes it again by the same key. It offers two utility actions, one that opens the
 * desktop app and one that opens the web player, and it passes desktop connection updates to the
 * settings card view model. Dependencies are resolved from the service provider when each member
 * runs, not at construction.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.Settings;
using ValsaNia.Mac.Controls;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.TidalPlugin.Features.Tidal;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;

namespace ValsaNia.TidalPlugin.Avalonia;

internal sealed class TidalPresentation(
    IServiceProvider services,
    IPluginSettingsRegistry<Control> settings) : ITidalPresentation<IImage>
{
    public void RegisterSettings()
    {
        // The model is resolved once per registration and captured, so every view the page factory
        // builds gets this same instance as its DataContext.
        var model = services.GetRequiredService<TidalSettingsCardViewModel>();
        settings.Register(new PluginSettingsPage<Control>(
            "tidal",
            "Tidal",
            "avares://ValsaNia.TidalPlugin/Resources/tidal-logo-white.png",
            100,
            () => new TidalSettingsView { DataContext = model },
            IconColorType.White));
    }

    /// <summary>
    /// The key must match the id passed to Register above, or the page stays registered.
    /// </summary>
    public void UnregisterSettings() => settings.Unregister("tidal");

    /// <summary>
    /// Because this is an iterator, each enumeration creates new Utility objects and loads both
    /// icon bitmaps again.
    /// </summary>
    public IEnumerable<IAudioComponentUtility<IImage>> GetUtilities()
    {
        yield return new Utility(
            "Open Tidal",
            "Resources/tidal-logo-white.png",
            () => services.GetRequiredService<ITidalDesktopApplicationService>().StartTidal(),
            IconColorType.White);
        yield return new Utility(
            "Open website",
            "Features/Tidal/Resources/internet.png",
            () => Open("https://listen.tidal.com"),
            IconColorType.White);
    }

    /// <summary>
    /// Shell execution lets the operating system hand the URL to the default browser instead of
    /// trying to run it as a program.
    /// </summary>
    private static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// The running and connected flags go straight to the settings card model, which is resolved
    /// again on each call.
    /// </summary>
    public void ShowConnectionState(IAudioComponent component, bool running, bool connected) =>
        services.GetRequiredService<TidalSettingsCardViewModel>().UpdateDesktopStatus(running, connected);

    public void HideConnectionState(string componentId)
    {
    }

    private sealed class Utility : IAudioComponentUtility<IImage>
    {
        public Utility(string title, string resource, Action invoke, IconColorType color)
        {
            Title = title;
            Invoke = invoke;
            IconColorType = color;
            // The icon is read here, so a missing resource fails when the utility is constructed
            // rather than later when it is shown.
            Icon = LoadIcon(resource);
        }

        private static IImage LoadIcon(string path)
        {
            // Paths are resolved relative to the plugin assembly's avares root.
            using var stream = AssetLoader.Open(new Uri($"avares://ValsaNia.TidalPlugin/{path}"));
            return new global::Avalonia.Media.Imaging.Bitmap(stream);
        }

        public string Title { get; }

        public IImage Icon { get; }

        public Action Invoke { get; }

        public IconColorType IconColorType { get; }
    }
}
