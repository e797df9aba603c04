/*
 * Exercises the Tidal plugin through a TidalHost built with a chosen set of licence types. Most
 * tests link an account with ITidalApiService.StartLoginAsync, then assert on the audio component
 * the host connects and on the capabilities the feature returns for it. The host records API
 * requests in host.Api.Requests and exposes Fake wrappers for the registry, selection and browser,
 * so a test can check both visible results and which calls reached them. Work on Avalonia views
 * runs inside Headless.Run, RunUntil or UntilAsync; the until forms also take a condition to wait
 * for.
 */
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.TidalPlugin.Avalonia;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using ValsaNia.TidalPlugin.Platform;

namespace ValsaNia.TidalPlugin.Tests;

public class TidalPluginTests
{
    /// <summary>No licence the program has reaches Pro, so tests grant the entitlement here.</summary>
    private static readonly LicenseTypes[] Entitled = [LicenseTypes.Free, LicenseTypes.Pro];

    /// <summary>
    /// Awaits the login before Connect, so the component handed back belongs to an account that is
    /// already linked. The tests then ask the feature for that component's capabilities.
    /// </summary>
    private static async Task<IAudioComponent> LinkedPlayer(TidalHost host)
    {
        await host.Services.GetRequiredService<ITidalApiService>().StartLoginAsync();
        return host.Connect();
    }

    [Fact]
    public void Settings_page_links_the_account_against_the_stand_in()
    {
        using var host = new TidalHost(Entitled);
        Assert.Equal("tidal", host.SettingsPage.Id);
        TidalSettingsCardViewModel model = null!;
        // The view is created and the login command is run inside the headless run. IsConnected is
        // the condition the run waits for before the assertions below.
        Headless.RunUntil(() =>
        {
            model = (TidalSettingsCardViewModel)host.SettingsPage.CreateView().DataContext!;
            Assert.Equal("Connect to Tidal", model.LoginButtonText);
            model.LoginCommand.Execute(null);
        }, () => model.IsConnected);
        Assert.Equal(("Disconnect Tidal", null), (model.LoginButtonText, model.ErrorMessage));
        // A token POST in the recorded requests shows the login went as far as exchanging the
        // code.
        Assert.Contains(host.Api.Requests, r => r.StartsWith("POST /v1/oauth2/token"));
        Assert.True(Fake.Of(host.Registry).Called("Register"));
        // Selection must have been called exactly once, with the MusicPlayer type and the
        // feature's namespace string as its arguments.
        Assert.Equal([AudioComponentType.MusicPlayer, "ValsaNia.TidalPlugin.Features.Tidal"], Fake.Of(host.Selection).Calls.Single().Args);
    }

    [Fact]
    public async Task On_this_machine_the_desktop_app_is_reported_as_not_running()
    {
        using var host = new TidalHost(Entitled);
        var player = await LinkedPlayer(host);
        var model = host.Services.GetRequiredService<TidalSettingsCardViewModel>();
        // With no desktop app session, the player reports NotConnected and the settings model
        // shows the desktop status text.
        Assert.Equal((AudioComponentStatus.NotConnected, "TIDAL is not running."), (player.Status, model.DesktopStatus));
        // Playback still resolves as a capability; it fails only when used.
        var playback = host.Feature.GetCapabilitiesFor(player).OfType<IPlaybackControlCapability>().Single();
        Assert.Equal("Tidal is not running.", (await Assert.ThrowsAsync<InvalidOperationException>(() => playback.Play())).Message);
    }

    [Fact]
    public async Task Browses_favourites_and_playlists()
    {
        using var host = new TidalHost(Entitled);
        var browse = host.Feature.GetCapabilitiesFor(await LinkedPlayer(host)).OfType<IBrowseCapability>().Single();
        var roots = await browse.GetRootCategoriesAsync(CancellationToken.None);
        // Order matters: roots[0] (favourite tracks) and roots[3] (playlists) are picked by index
        // below.
        Assert.Equal(["Favorite Tracks", "Favorite Albums", "Favorite Artists", "My Playlists"], roots.Select(c => c.Name));

        // Paging: offset 0 with a count of 2 returns two items, while TotalCount still reports all
        // 3 favourite tracks.
        var tracks = await browse.BrowseAsync(roots[0].Id, 0, 2, CancellationToken.None);
        Assert.Equal(3, tracks.TotalCount);
        Assert.Equal(["Sunson", "Time (You and I)"], tracks.Items.Select(i => i.Name));
        var playlists = await browse.BrowseAsync(roots[3].Id, 0, 20, CancellationToken.None);
        Assert.Equal(["Evening Piano", "Road Trip"], playlists.Items.Select(i => i.Name));
        // playlists.Items[1] is "Road Trip"; browsing its id lists that playlist's tracks.
        var items = await browse.BrowseAsync(playlists.Items[1].Id, 0, 20, CancellationToken.None);
        Assert.Equal(["Time (You and I)", "So We Won't Forget", "My Friend the Forest"], items.Items.Select(i => i.Name));
        Assert.Equal("tidal://track/3003", items.Items[0].NativeReference);
    }

    [Fact]
    public async Task Searches_only_the_requested_types()
    {
        using var host = new TidalHost(Entitled);
        var search = host.Feature.GetCapabilitiesFor(await LinkedPlayer(host)).OfType<ISearchCapability>().Single();
        // Only the Tracks and Artists flags are set, so Albums comes back empty and the request's
        // types parameter lists just TRACKS,ARTISTS.
        var results = await search.SearchAsync("frahm", SearchResultTypeFilter.Tracks | SearchResultTypeFilter.Artists, CancellationToken.None);
        Assert.Equal(["Sunson", "My Friend the Forest"], results.Tracks.Select(t => t.Name));
        Assert.Equal(("Nils Frahm", "tidal:artist:1001"), (results.Artists.Single().Name, results.Artists.Single().Id));
        Assert.Empty(results.Albums);
        Assert.Contains(host.Api.Requests, r => r.Contains("search?query=frahm&limit=10&offset=0&types=TRACKS,ARTISTS"));
    }

    [Fact]
    public async Task Utilities_open_tidal_and_the_website()
    {
        using var host = new TidalHost(Entitled);
        var player = await LinkedPlayer(host);
        Headless.Run(() =>
        {
            // GetUtilitiesFor is reached through the IProvideAudioComponentUtilities<IImage>
            // interface, hence the cast. Each utility carries an IImage icon.
            var utilities = ((ValsaNia.Contracts.Features.AudioComponents.IProvideAudioComponentUtilities<IImage>)host.Feature).GetUtilitiesFor(player).ToList();
            Assert.Equal(["Open Tidal", "Open website"], utilities.Select(u => u.Title));
            Assert.All(utilities, u => Assert.NotNull(u.Icon));
            // The TIDAL desktop app is started only on macOS; "Open website" would leave this machine, so it is not invoked.
            Assert.Throws<PlatformNotSupportedException>(() => utilities[0].Invoke());
        });
    }

    /// <summary>
    /// Records every action it is asked to run. ReadState builds its state from a constant true and
    /// whether the last recorded action is Play, so after Play and then Pause the second value is
    /// false.
    /// </summary>
    private sealed class PlaybackBridge : ITidalPlaybackBridge
    {
        public List<TidalPlaybackAction> Pressed { get; } = [];
        public TidalPlaybackState ReadState() => new(true, Pressed.LastOrDefault() == TidalPlaybackAction.Play);
        public void Execute(TidalPlaybackAction action) { lock (Pressed) Pressed.Add(action); }
    }

    [Fact]
    public async Task Playback_commands_reach_the_desktop_app_service()
    {
        // The TIDAL app's menu (reached through the Accessibility API on macOS) is the one part stood in for.
        var bridge = new PlaybackBridge();
        // Registers a MacTidalDesktopApplicationService over the bridge, so playback commands end
        // up in bridge.Pressed.
        using var host = new TidalHost(Entitled, s => s.AddSingleton<ITidalDesktopApplicationService>(new MacTidalDesktopApplicationService(bridge)));
        var desktop = host.Services.GetRequiredService<ITidalDesktopApplicationService>();
        // Waits for the desktop session before linking, so the connected player reports Connected
        // below.
        await Headless.UntilAsync(() => desktop.IsTidalSessionAvailable);
        var player = await LinkedPlayer(host);
        Assert.Equal(AudioComponentStatus.Connected, player.Status);
        var playback = host.Feature.GetCapabilitiesFor(player).OfType<IPlaybackControlCapability>().Single();
        await playback.Play();
        Assert.True(await desktop.IsPlaying());
        await playback.NextTrack();
        await playback.Stop();
        // Stop reaches the bridge as Pause. Play, NextTrack and Stop therefore record Play, Next,
        // Pause, in that order.
        Assert.Equal([TidalPlaybackAction.Play, TidalPlaybackAction.Next, TidalPlaybackAction.Pause], bridge.Pressed);
    }

    [Fact]
    public void A_stale_sign_in_link_is_refused_and_shown()
    {
        using var host = new TidalHost(Entitled);
        // The browser comes back with a link of an earlier sign-in instead of this one's.
        Fake.Of(host.Browser).Handlers["OpenUrl"] = _ => TidalHost.Visit("https://127.0.0.1:5001/callback?code=old&state=earlier");
        var model = host.Services.GetRequiredService<TidalSettingsCardViewModel>();
        // Runs the login until an error appears, instead of waiting for a connection.
        Headless.RunUntil(() => model.LoginCommand.Execute(null), () => model.ErrorMessage is not null);
        Assert.Equal("Tidal sign-in failed: the browser returned an unexpected answer.", model.ErrorMessage);
        Assert.False(model.IsConnected);
        // No POST at all means the returned code was never exchanged for tokens.
        Assert.DoesNotContain(host.Api.Requests, r => r.StartsWith("POST"));
    }

    [Fact]
    public async Task Tidal_stays_closed_for_every_licence_the_program_has()
    {
        // Covers every licence type except Pro, the one the Entitled array adds.
        foreach (var tier in Enum.GetValues<LicenseTypes>().Where(t => t != LicenseTypes.Pro))
        {
            var entitlements = new List<Entitlement>();
            // As the licence types do, every tier above Free runs the Free pass first.
            new MacTidalPlugin().CompoundEntitlements(LicenseTypes.Free, entitlements);
            if (tier != LicenseTypes.Free)
                new MacTidalPlugin().CompoundEntitlements(tier, entitlements);
            // Exactly one TidalEntitlement must be present; Single throws on none or several.
            Assert.False(entitlements.OfType<ValsaNia.TidalPlugin.Features.Tidal.Entitlement.TidalEntitlement>().Single().Value);
        }
        // With Free only, a completed login leads to Unregister on the registry and never to
        // Register.
        using var host = new TidalHost([LicenseTypes.Free]);
        await host.Services.GetRequiredService<ITidalApiService>().StartLoginAsync();
        Assert.False(Fake.Of(host.Registry).Called("Register"));
        Assert.True(Fake.Of(host.Registry).Called("Unregister"));
    }

    [Fact]
    public void A_refused_saved_login_unlinks_the_account()
    {
        using var host = new TidalHost(Entitled, s => s.AddSingleton(SavedLogin("revoked-refresh-token")));
        var api = host.Services.GetRequiredService<ITidalApiService>();
        // Resolving the service is the only step before these checks, so the token request and the
        // NotLinked result come from resolving it with the saved login.
        Assert.Equal((TidalServiceStatus.NotLinked, false), (api.Status, api.IsAuthenticated));
        Assert.Contains(host.Api.Requests, r => r.StartsWith("POST /v1/oauth2/token"));
        Assert.False(Fake.Of(host.Registry).Called("Register"));
    }

    /// <summary>
    /// Builds a fake secret store whose Get returns the last value passed as Set's second argument.
    /// It starts with TidalTokens that hold the given refresh token and the server's user id.
    /// </summary>
    private static ValsaNia.Contracts.Features.Secrets.ISecretService SavedLogin(string refreshToken)
    {
        object? saved = new TidalApiTidalApiService.TidalTokens("old", refreshToken, TidalApi.TidalApiServer.UserId, "US");
        var secrets = Fake.Create<ValsaNia.Contracts.Features.Secrets.ISecretService>();
        Fake.Of(secrets).Handlers["Get"] = _ => saved;
        Fake.Of(secrets).Handlers["Set"] = a => saved = a[1];
        return secrets;
    }
}
