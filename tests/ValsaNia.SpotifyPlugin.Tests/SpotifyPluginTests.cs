using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LikeCurrentSong;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackPositionControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Queue;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Features.Spotify.Services;
using ValsaNia.SpotifyPlugin.Avalonia;
using ValsaNia.SpotifyPlugin.Features.Spotify.Controls.Settings;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;

namespace ValsaNia.SpotifyPlugin.Tests;

public class SpotifyPluginTests
{
    [Fact]
    public void Settings_page_links_the_account_with_a_client_id_through_the_local_callback()
    {
        using var host = new SpotifyHost();
        Assert.Equal("spotify", host.SettingsPage.Id);
        Headless.Run(async () =>
        {
            var view = (SpotifySettingsView)host.SettingsPage.CreateView();
            var model = (SpotifySettingsCardViewModel)view.DataContext!;
            model.Activate();
            Assert.False(model.CanConnect);
            model.ClientId = SpotifyHost.ClientId;
            await model.ConnectAsync();
            Assert.Equal((true, "Connected to Spotify"), (model.IsConnected, model.StatusTitle));
        });
        Assert.Contains(host.Api.Requests, r => r.StartsWith("POST /api/token"));
        Assert.Equal(SpotifyHost.ClientId, ((SpotifyTokens)host.Secrets["SpotifyTokens"]!).ClientId);
        Assert.IsType<SpotifyAudioComponentRegistration>(Fake.Of(host.Registry).Args("Register").Single()[0]);
        Assert.Equal([AudioComponentType.MusicPlayer, "ValsaNia.SpotifyPlugin.Features.Spotify"], Fake.Of(host.Selection).Args("SelectAsync").Single());
    }
}
