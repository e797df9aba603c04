using System.Net;
using System.Net.Sockets;
using Xunit;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ApplicationUpdates;
using ValsaNia.StreamDeckPlugin.Services;

namespace ValsaNia.StreamDeck.Tests;

public sealed class StreamDeckPluginTests
{
    [Fact]
    public async Task Client_connects_gets_the_lists_and_the_api_version()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync("1.2.0");

        Assert.Equal("devices.list", (await client.ReceiveAsync()).GetProperty("type").GetString());
        var presets = await client.ReceiveAsync();
        Assert.Equal("Evening", presets.GetProperty("payload").GetProperty("presets")[0].GetProperty("name").GetString());
        var version = await client.RequestAsync("api.version");
        Assert.Equal(1, version.GetProperty("payload").GetProperty("version").GetInt32());
        Assert.Equal("1.2.0", host.Get<IStreamDeckWebSocketServer>().ConnectedClients.Single().PluginVersion);
    }

    [Fact]
    public async Task Devices_list_reports_the_controlled_amplifier()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        var device = (await client.RequestAsync("devices.list")).GetProperty("payload").GetProperty("devices").EnumerateArray().Single();

        Assert.Equal("amp-1", device.GetProperty("id").GetString());
        Assert.True(device.GetProperty("isActive").GetBoolean());
        Assert.Equal(-40, device.GetProperty("volume").GetDouble());
        Assert.Equal("Amplifier", device.GetProperty("componentTypes")[0].GetString());
    }

    [Fact]
    public async Task Volume_set_adjust_and_mute_reach_the_amplifier()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        Assert.True((await client.RequestAsync("volume.set", new { value = -30 }, "a")).GetProperty("success").GetBoolean());
        await client.RequestAsync("volume.adjust", new { deviceId = "amp-1", delta = 2.5 }, "b");
        await client.RequestAsync("volume.mute", new { muted = true }, "c");
        // Asking for the state it is already in leaves it muted rather than toggling.
        await client.RequestAsync("volume.mute", new { muted = true }, "d");

        Assert.Equal(-27.5, host.Amplifier.Decibel);
        Assert.True(host.Amplifier.IsMuted);
    }

    [Fact]
    public async Task Unknown_message_type_gets_a_failed_command_result()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        var reply = await client.RequestAsync("lights.dim", id: "x7");

        Assert.Equal("command.result", reply.GetProperty("type").GetString());
        Assert.False(reply.GetProperty("success").GetBoolean());
        Assert.Equal("Unknown message type 'lights.dim'.", reply.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Communication_monitor_records_both_directions()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();
        await client.RequestAsync("presets.list", id: "p");

        var entries = host.Get<IStreamDeckCommunicationMonitor>().GetSnapshot();

        Assert.Contains(entries, e => e.Direction == StreamDeckMessageDirection.Inbound && e.MessageType == "presets.list");
        Assert.Equal(3, entries.Count(e => e.Direction == StreamDeckMessageDirection.Outbound));
    }

    [Fact]
    public async Task Busy_port_is_reported_as_a_start_failure()
    {
        var port = StreamDeckHost.FreePort();
        var squatter = new TcpListener(IPAddress.Loopback, port);
        squatter.Start();
        try
        {
            await using var host = await StreamDeckHost.StartAsync();
            var server = host.Get<IStreamDeckWebSocketServer>();
            host.SetValue(StreamDeckConstants.PortSettingKey, port.ToString());
            for (var i = 0; i < 50 && server.LastStartFailure is null; i++)
                await Task.Delay(100);

            Assert.False(server.IsRunning);
            Assert.Equal(port, server.LastStartFailure!.Port);
            Assert.Contains("another program", server.LastStartFailure.UserMessage);
        }
        finally
        {
            squatter.Stop();
        }
    }

    [Fact]
    public async Task Update_notice_checks_the_connected_plugin_version_and_hides_betas_by_default()
    {
        await using var host = await StreamDeckHost.StartAsync();
        var shown = new List<(string Version, StreamDeckPluginUpdateCheckResult Result)>();
        var notification = new StreamDeckUpdateNotification(host.Get<IStreamDeckWebSocketServer>(), new Releases(),
            new ImmediateDialogs(), host, (version, result) => shown.Add((version, result)));
        notification.Start();

        using var client = await host.ConnectAsync("1.2.0");
        await client.ReceiveAsync();

        var (version, result) = Assert.Single(shown);
        Assert.Equal("1.2.0", version);
        Assert.True(result.IsFinalUpdateAvailable);
        Assert.False(result.IsBetaUpdateAvailable);
    }

    private sealed class Releases : IStreamDeckPluginUpdateService
    {
        public Task<StreamDeckPluginUpdateCheckResult> CheckForUpdatesAsync(string installedVersion) =>
            Task.FromResult(new StreamDeckPluginUpdateCheckResult { IsFinalUpdateAvailable = true, IsBetaUpdateAvailable = true });
    }

    private sealed class ImmediateDialogs : IStartupDialogQueue
    {
        public void Enqueue(string id, Func<Task> showDialogAsync) => showDialogAsync();
    }
}
