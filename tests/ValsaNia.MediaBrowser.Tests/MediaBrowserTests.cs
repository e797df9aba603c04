/*
 * Starts a host with the media-browser plug-in and runs its hotkey command, found by the key
 * "OpenMediaBrowserHotKey", through the command service. It then checks that the view registry saw
 * exactly one activation request for "media-browser".
 */
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Hotkeys;
using ValsaNia.Features.MediaBrowser;
using Xunit;

namespace ValsaNia.MediaBrowser.Tests;

public class MediaBrowserTests
{
    [Fact]
    public async Task OpeningTheMediaBrowserThroughItsHotkeyCommandActivatesItsView()
    {
        await using var host = await MediaBrowserHost.StartAsync();
        Assert.Contains(host.GetAllActiveFeatures(), feature => feature is MediaBrowserFeature);
        var command = host.Services.GetRequiredService<ICommandRegistry>().GetAllCommands().OfType<IHotkeyCommand>().Single(c => c.Key == "OpenMediaBrowserHotKey");
        var activated = new List<string>();
        host.Views.ActivationRequested += activated.Add;

        Assert.True(await host.Services.GetRequiredService<ICommandService>().ExecuteCommand(command.Id));

        Assert.Equal(["media-browser"], activated);
        // The view factory builds an Avalonia control, so the check runs on the headless
        // dispatcher through Ui.
        MediaBrowserHost.Ui(() => Assert.IsType<MediaBrowserPlugin.Avalonia.MediaBrowserView>(host.Views.Views.Single(v => v.Id == "media-browser").CreateView()));
    }
}
