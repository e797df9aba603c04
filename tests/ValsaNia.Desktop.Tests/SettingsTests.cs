/*
 * Checks that refreshing a saved-device row raises a single all-properties change. It also checks
 * that saving the add-device editor for a favourite's MAC at a new address replaces that favourite
 * rather than adding one.
 */
using BluOSPlayer;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Desktop.Devices;
using ValsaNia.Desktop.Infrastructure;
using ValsaNia.Desktop.Platform;
using ValsaNia.Desktop.Settings;
using Xunit;

namespace ValsaNia.Desktop.Tests;

public class SettingsTests
{
    [Fact]
    public void ARefreshedDeviceRowTellsTheViewThatEverythingChanged()
    {
        // Both devices share id a and differ only in name, so Refresh is tested on the same
        // device.
        FavoriteDevice Device(string name) => new("a", "BluOSFeature", name, [AudioComponentType.Amplifier], "Bluesound", "NODE", "", "90:56:82:00:00:01", "127.0.0.1", 0);
        var row = new SavedDeviceRow(Device("Study"), _ => { }, _ => { }, _ => { });
        var raised = new List<string?>();
        row.PropertyChanged += (_, args) => raised.Add(args.PropertyName);

        row.Refresh(Device("Kitchen"));

        // Exactly one PropertyChanged with a null name, which INotifyPropertyChanged treats as
        // every property changed.
        Assert.Equal([null], raised);
        Assert.Equal("Kitchen", row.Name);
    }

    [Fact]
    public async Task AFavouriteIsReplacedByTheSameDeviceAtANewAddress()
    {
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        await using var player = PlayerServer.Start(port, "Study Node", "90:56:82:12:34:56");
        await using var services = await DesktopServices.CreateAsync(TestPaths.Create(), new InlineDispatcher());
        var license = services.GetRequiredService<DesktopLicenseProvider>();
        await license.StartTrialAsync();
        var favorites = services.GetRequiredService<IFavoriteDevicesService>();
        await favorites.AddFavoriteDevice(new("old", DesktopEcosystem.BluOS.Id, "Study", [AudioComponentType.MusicPlayer],
            "Bluesound", "NODE", "", "90:56:82:12:34:56", "127.0.0.2", 0));
        // The editor opens on favourite old, and its Host points at the running player.
        using var editor = new AddDeviceEditor(favorites, services.GetRequiredService<IDeviceControlEntitlementService>(), license,
            services.GetRequiredService<DesktopDeviceService>(), services.GetRequiredService<IProductInformationCatalog>(),
            services.GetRequiredService<DeviceArtworkService>(), _ => Task.FromResult(""), "old", true, () => { }, _ => { }, false)
        {
            Host = $"127.0.0.1:{port}", Mac = "90:56:82:12:34:56", Name = "Study",
        };

        editor.Save.Execute(null);
        // Saving runs while Busy is true; the loop polls up to 100 times 100 ms apart.
        for (var i = 0; i < 100 && editor.Busy; i++) await Task.Delay(100);

        Assert.Equal("", editor.Message);
        // Single proves a replacement: one favourite remains, now at the player's address.
        Assert.Equal($"127.0.0.1:{port}", Assert.Single(favorites.GetFavoriteDevices()).HostName);
    }
}
