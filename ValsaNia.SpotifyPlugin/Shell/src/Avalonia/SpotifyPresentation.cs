/*
 * Connects the Spotify plugin to an Avalonia host. It registers a settings page whose view is
 * built on demand and bound to a view model from the service provider, and it removes that page by
 * the same id. It also supplies two utility actions that pass a URI to the operating system shell.
 * Each utility loads its icon from the plugin's embedded assets when it is created.
 */
using ValsaNia.SpotifyPlugin.Features.Spotify;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using System.Diagnostics;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Settings;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ValsaNia.Features.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SpotifyPlugin.Avalonia;

internal sealed class SpotifyPresentation : ISpotifyPresentation<IImage>
{
    private IServiceProvider provider;
    private IPluginSettingsRegistry<Control> settings;

    public SpotifyPresentation(
        IServiceProvider services,
        IPluginSettingsRegistry<Control> settings)
    {
        provider = services;
        this.settings = settings;
    }

    public void RegisterSettings()
    {
        // The view model is resolved once, at registration, so every view that CreateView builds
        // shares this one instance.
        SpotifySettingsCardViewModel model =
            provider.GetRequiredService<SpotifySettingsCardViewModel>();

        settings.Register(
            new PluginSettingsPage<Control>(
                Id: "spotify",
                Title: "Spotify",
                IconUri: "avares://ValsaNia.SpotifyPlugin/Features/Spotify/Resources/icons8-spotify-96.png",
                Order: 100,
                CreateView: () =>
                {
                        var view = new SpotifySettingsView();
                        view.DataContext = model;
                        return view;
                    },
                 IconColorType.Color));
    }

    public void UnregisterSettings()
    {
        // This id must match the Id given in RegisterSettings, or the page stays registered.
        settings.Unregister("spotify");
    }

    public IEnumerable<IAudioComponentUtility<IImage>> GetUtilities()
    {
        // As an iterator, this creates the utilities and loads their icons only as the caller
        // enumerates, and it does so again on each enumeration.
        yield return new Utility(
            "Open Spotify",
            "Features/Spotify/Resources/icons8-spotify-96.png",
            () =>
            {
                Open("spotify:");
            },
            IconColorType.Color);

        yield return new Utility(
            "Open website",
            "Features/Spotify/Resources/internet.png",
            () =>
            {
                Open("https://open.spotify.com");
            },
            IconColorType.White);
    }

    private static void Open(string url)
    {
        // UseShellExecute = true lets the shell resolve a URL or a scheme such as "spotify:"
        // instead of treating it as an executable path.
        Process.Start(
            new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
    }

    private sealed class Utility
        (
            string title,
            string resource,
            Action invoke,
            IconColorType color)
        : IAudioComponentUtility<IImage>
    {
        public string Title => title;

        /// <summary>
        /// The initializer runs when the utility is constructed, so a bad resource path fails at
        /// creation rather than when Icon is read.
        /// </summary>
        public IImage? Icon { get; } =
            LoadIcon(resource);

        public Action Invoke => invoke;

        public IconColorType IconColorType => color;

        private static IImage? LoadIcon(string path)
        {
            using Stream stream =
                AssetLoader.Open(
                    new Uri(
                        $"avares://ValsaNia.SpotifyPlugin/{path}"));

            return new Bitmap(stream);
        }
    }
}
