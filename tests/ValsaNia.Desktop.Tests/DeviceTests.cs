/*
 * Drives a saved player end to end. A PlayerServer on a free loopback port is identified by
 * address, saved as a favourite and connected by the device service. Mute and volume then go
 * through the workspace view model, and each change is awaited in the shared device state.
 * Stopping the service must leave no active component with the favourite's id.
 */
using BluOSPlayer;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Presentation;
using Xunit;

namespace ValsaNia.Desktop.Tests;

public class DeviceTests
{
    [Fact]
    public async Task ASavedPlayerOnThisMachineIsSelectedAndControlled()
    {
        // Port 0 yields a free port, which is released again before PlayerServer binds it.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        await using var player = PlayerServer.Start(port, "Study Node", "90:56:82:12:34:56");
        await using var services = await DesktopServices.CreateAsync(TestPaths.Create(), new InlineDispatcher());
        await services.GetRequiredService<DesktopLicenseProvider>().StartTrialAsync();
        var devices = services.GetRequiredService<DesktopDeviceService>();
        var found = await devices.Ecosystems.IdentifyAsync(DesktopEcosystem.BluOS.Id, $"127.0.0.1:{port}", CancellationToken.None);
        var favorite = new FavoriteDevice(Guid.NewGuid().ToString(), found.Provider.ProviderId, found.DisplayName, found.ComponentTypes,
            found.BrandName, found.ModelName, "", found.MacAddress!, found.HostName, 0);
        await services.GetRequiredService<IFavoriteDevicesService>().AddFavoriteDevice(favorite);
        devices.Start();
        await devices.ConnectFavoriteAsync(favorite, applyPlayerPreferences: false);

        // Polls up to 100 times 100 ms apart, about 10 seconds.
        for (var i = 0; i < 100 && !devices.State.Amplifier.IsConnected; i++) await Task.Delay(100);
        // The failure message carries the connection state and the service message.
        Assert.True(devices.State.Amplifier.IsConnected, devices.State.Amplifier.Connection + " / " + devices.State.Message);
        Assert.Equal(found.DisplayName, devices.State.Player.Device?.DisplayName);
        // The starting mute state is recorded so the test passes whichever way the player starts.
        var muted = devices.State.Amplifier.Controls!.VolumeCard.IsMuted;

        using var workspace = new DesktopViewModel(devices, services.GetRequiredService<DesktopLicenseProvider>(), new InlineDispatcher());
        Assert.True(workspace.Mute.CanExecute(null));
        workspace.Mute.Execute(null);

        for (var i = 0; i < 50 && devices.State.Amplifier.Controls!.VolumeCard.IsMuted == muted; i++) await Task.Delay(100);
        Assert.NotEqual(muted, devices.State.Amplifier.Controls!.VolumeCard.IsMuted);
        Assert.Equal("", devices.State.Message);
        // Waits until Mute can execute again before the volume step, at most about 5 seconds.
        for (var i = 0; i < 50 && !workspace.Mute.CanExecute(null); i++) await Task.Delay(100);
        // A saved device without a volume limit steps too: no limit means no ceiling.
        var volume = devices.State.Amplifier.Controls!.VolumeDb;
        workspace.VolumeUp.Execute(null);
        for (var i = 0; i < 50 && devices.State.Amplifier.Controls!.VolumeDb == volume; i++) await Task.Delay(100);
        Assert.True(devices.State.Amplifier.Controls!.VolumeDb > volume, devices.State.Message);
        await devices.StopAsync();
        // A null ActiveComponents counts as empty.
        Assert.DoesNotContain(services.GetRequiredService<IAudioComponentManager>().ActiveComponents ?? [], component => component.Id == favorite.Id);
    }
}
