using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.SystemOverviewPlugin.Avalonia;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;
using Xunit;

namespace ValsaNia.SystemOverview.Tests;

public sealed class SystemOverviewTests
{
    /// <summary>
    /// Creates the view registered as "system-overview", hosts it in a 1200 by 800 window, and
    /// takes the view model from its DataContext; callers must dispose the view and close the
    /// window.
    /// </summary>
    private static (Window Window, SystemOverviewView View, SystemOverviewViewModel<Control> Model) Open(LoadedPlugin plugin)
    {
        var view = (SystemOverviewView)plugin.Views.Views.Single(v => v.Id == "system-overview").CreateView();
        var window = new Window { Width = 1200, Height = 800, Content = view };
        window.Show();
        return (window, view, (SystemOverviewViewModel<Control>)view.DataContext!);
    }

    private static async Task<LoadedPlugin> Start()
    {
        var plugin = new LoadedPlugin();
        var feature = (IFeature)Recorder.Of(plugin.FeatureManager).Calls.Single(c => c.Method == nameof(IFeatureManager.Onboard)).Args[0]!;
        await feature.ActivateAsync();
        return plugin;
    }

    [Fact]
    public void OpenCommand_ActivatesTheRegisteredOverview() => Headless.Run(async () =>
    {
        var plugin = await Start();
        string? activated = null;
        plugin.Views.ActivationRequested += id => activated = id;
        var registration = Recorder.Of(plugin.Handlers).Calls.Single(c => c.Method == nameof(ICommandHandlerRegistrar.RegisterHandler));
        Assert.Equal("OpenSystemOverviewSecondaryModeCommand", registration.Args[0]);

        // The handler is called with a null command and must still ask the view registry to
        // activate the overview.
        await ((Func<ICommand, Task<IOperationResult>>)registration.Args[1]!)(null!);

        Assert.Equal("system-overview", activated);
        var (window, view, model) = Open(plugin);
        Assert.NotNull(model.SelectionPanel);
        view.Dispose();
        window.Close();
    });

    [Fact]
    public void AddedNodesRoomAndConnection_AreSavedAndRestoredAtNextStart()
    {
        // Any earlier layout is removed so the restore below sees only what this test saved.
        if (File.Exists(DataFolder.LayoutFile)) File.Delete(DataFolder.LayoutFile);
        // The ids are set in the first session and checked in the second, so they live outside
        // both lambdas.
        string amplifierId = "", speakerId = "";
        Headless.Run(async () =>
        {
            var (window, view, model) = Open(await Start());
            model.AddNodePanel.NodeTypeItems.Single(i => i.DisplayName == "Amplifier").SelectCommand.Execute(null);
            model.AddNodePanel.NodeTypeItems.Single(i => i.DisplayName == "Speaker").SelectCommand.Execute(null);
            amplifierId = model.Nodes.Single(n => n.DeviceName == "Amplifier").DeviceId;
            speakerId = model.Nodes.Single(n => n.DeviceName == "Speaker").DeviceId;
            model.AddConnection(new ConnectionViewModel(amplifierId, speakerId, ConnectionType.Speaker, "out-l", "in-0"));
            model.OpenAddRoomDialogCommand.Execute(null);
            model.AddRoomPanel.Name = "Listening room";
            model.AddRoomPanel.ConfirmCommand.Execute(null);
            view.Dispose();
            window.Close();
        });
        // The layout is written half a second after the last change.
        for (var i = 0; i < 50 && !(File.Exists(DataFolder.LayoutFile) && File.ReadAllText(DataFolder.LayoutFile).Contains("Listening room")); i++)
            Thread.Sleep(100);

        // A second Start reads the saved layout fresh.
        Headless.Run(async () =>
        {
            var (window, view, restored) = Open(await Start());
            // The restored amplifier keeps its six ports, and the speaker keeps its single
            // speaker-type port.
            Assert.Contains(restored.Nodes, n => n.DeviceId == amplifierId && n.DeviceName == "Amplifier" && n.Ports.Count == 6);
            Assert.Contains(restored.Nodes, n => n.DeviceId == speakerId && n.Ports.Single().CompatibleConnectionType == ConnectionType.Speaker);
            Assert.Contains(restored.Rooms, r => r.Name == "Listening room");
            Assert.Contains(restored.Connections, c => c.SourceDeviceId == amplifierId && c.TargetPortId == "in-0");
            view.Dispose();
            window.Close();
        });
    }

    [Fact]
    public void EditedNode_DropsTheConnectionOnItsRemovedPort() => Headless.Run(async () =>
    {
        var (window, view, model) = Open(await Start());
        model.AddNodePanel.NodeTypeItems.Single(i => i.DisplayName == "Amplifier").SelectCommand.Execute(null);
        var amplifier = model.Nodes.Last();
        model.AddNodePanel.NodeTypeItems.Single(i => i.DisplayName == "Speaker").SelectCommand.Execute(null);
        model.AddConnection(new ConnectionViewModel(amplifier.DeviceId, model.Nodes.Last().DeviceId, ConnectionType.Speaker, "out-l", "in-0"));

        // The edit takes effect through ConfirmCommand, and removing out-l must also drop the
        // connection that used it.
        model.EditNodePanel.Open(amplifier);
        model.EditNodePanel.DisplayName = "Power amp";
        model.EditNodePanel.OutputPorts.Single(p => p.Id == "out-l").RemoveCommand.Execute(null);
        model.EditNodePanel.ConfirmCommand.Execute(null);

        Assert.Equal("Power amp", amplifier.DeviceName);
        Assert.DoesNotContain(amplifier.Ports, p => p.Id == "out-l");
        Assert.DoesNotContain(model.Connections, c => c.SourceDeviceId == amplifier.DeviceId);
        view.Dispose();
        window.Close();
    });

    [Fact]
    public void ExportedOverview_IsAPng() => Headless.Run(async () =>
    {
        var (window, view, model) = Open(await Start());
        // The canvas is the content of the view's CanvasHost control.
        var canvas = (TopologyCanvas)((ContentControl)view.FindControl<ContentControl>("CanvasHost")!).Content!;

        using var image = OverviewImageExport.Render(canvas);
        using var png = new MemoryStream();
        image.Save(png, PngBitmapEncoderOptions.Default);

        // A PNG stream begins with byte 0x89 followed by the letters P, N and G.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.ToArray()[..4]);
        Assert.True(image.PixelSize.Width >= 640);
        view.Dispose();
        window.Close();
    });

    [Fact]
    public async Task AutoDetect_OnThisMachine_ReportsOnlyTheLocalComputer()
    {
        // Linux has neither /usr/sbin/arp nor CoreAudio: the scan still finishes.
        var plugin = new LoadedPlugin();
        var found = new List<ManualNodeModel>();
        // The first callback receives registrations and the second manual nodes; here only nodes
        // are collected.
        await plugin.Services.GetRequiredService<IAutoDetectService>().ScanOnlyAsync(_ => { }, found.Add, CancellationToken.None);

        Assert.Equal("computer-local", Assert.Single(found).Id);
    }

    [Fact]
    public async Task AutoDetect_ReportsADiscoveredPlayerThatIsAlreadyRegistered()
    {
        var host = new RegisteredPlayerHost();
        // These registrations come after the recorders, so the container resolves this host for
        // both interfaces and discovery sees one feature with one player.
        var plugin = new LoadedPlugin(services => services.AddSingleton<IFeatureManager>(host).AddSingleton<IAudioComponentRegistry>(host));
        var found = new List<AudioComponentRegistration>();
        await plugin.Services.GetRequiredService<IAutoDetectService>().ScanOnlyAsync(found.Add, _ => { }, CancellationToken.None);

        // The same instance comes back, so a player is reported even though the registry already
        // holds it.
        Assert.Same(host.Player, Assert.Single(found));
    }

    [Fact]
    public void PlatformTheEditionDoesNotSupport_IsRefusedBeforeAnyRegistration()
    {
        var services = new ServiceCollection();

        Assert.Throws<PlatformNotSupportedException>(() => ((IPlugin)new ValsaNia.SystemOverviewPlugin.MacSystemOverviewPlugin()).ConfigureServices(services, ApplicationPlatform.Windows));
        // The refusal comes before any registration, so the collection stays empty.
        Assert.Empty(services);
    }
}
