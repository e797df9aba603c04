/*
 * Serves a fixed releases list from a local HttpListener, points VALSANIA_UPDATE_FEED at it, and
 * checks that the update service picks the final release first and the beta once the beta setting
 * holds "True". A stub settings class answers only that one key.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.ApplicationUpdates;
using Xunit;

namespace ValsaNia.Windows.Tests;

/// <summary>
/// The Windows program's update check (VersionManagementService, which the update hint, the Updates tab and the update
/// dialog use): it reads the releases feed VALSANIA_UPDATE_FEED names (here one on 127.0.0.1) and offers a beta only
/// once the update settings' beta choice is stored.
/// </summary>
public class UpdateCheckTests
{
    [Fact]
    public async Task UpdateCheckReadsTheConfiguredFeedAndOffersBetasOnlyWhenChosen()
    {
        // Binding to port 0 lets the OS pick a free loopback port. The probe is stopped so the
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var feed = new HttpListener();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        Environment.SetEnvironmentVariable("VALSANIA_UPDATE_FEED", $"http://127.0.0.1:{port}/releases.json");
        // Every request gets the same two-release body, so both checks see the same data and only
        // the setting differs.
        _ = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var context = await feed.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("""{"releases":[{"version":"900.0.0"},{"version":"900.1.0-beta1"}]}""");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var settings = new BetaSetting();
        var service = new VersionManagementService(settings);

        var final = await service.CheckForUpdatesAsync();
        // The stub returns this field on each lookup, so the second check sees the beta choice.
        settings.Beta = "True";
        var beta = await service.CheckForUpdatesAsync();

        // Without the choice the result is 900.0.0. With it, the result is 900.1.0-beta1.
        Assert.Equal(("900.0.0", "900.1.0-beta1"), (final.LatestRelease?.Version, beta.LatestRelease?.Version));
    }

    private sealed class BetaSetting : IUserSettings
    {
        public string? Beta;
        public event UserSettingChangedEvent? OnUserSettingChanged;
        /// <summary>
        /// Any other name yields null, and the remaining members throw, so any other settings use
        /// fails the test.
        /// </summary>
        public string GetValue(string name) => name == "NotifyBetaReleaseUpdateAvailable" ? Beta! : null!;
        public string GetValue(string path, string name) => throw new NotSupportedException();
        public void SetValue(string name, string value) => throw new NotSupportedException();
        public void SetValue(string path, string name, string value) => throw new NotSupportedException();
        public string[] GetKeys(string path) => throw new NotSupportedException();
        public void DeleteKey(string path, string name) => throw new NotSupportedException();
    }
}
