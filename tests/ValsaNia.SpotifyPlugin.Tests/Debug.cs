using Microsoft.Extensions.DependencyInjection;
using ValsaNia.SpotifyPlugin.Features.Spotify.Services;
namespace ValsaNia.SpotifyPlugin.Tests;
public class DebugTests
{
    [Fact]
    public async Task Dbg()
    {
        using var host = new SpotifyHost();
        var service = host.Services.GetRequiredService<ISpotifyService>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await service.StartLoginAsync(SpotifyHost.ClientId, cts.Token);
        Assert.Fail(result + " | " + string.Join("\n", host.Api.Requests) + " | " + string.Join(",", Fake.Of(host.Notifications).Calls.Select(c => c.Args[0]?.ToString() + ":" + (c.Args[0] as ValsaNia.SpotifyPlugin.Features.Spotify.Notifications.SpotifyErrorOccured)?.Message)));
    }
}
