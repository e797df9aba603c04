/*
 * Exercises the Stream Deck plug-in's WebSocket server end to end. Each test starts a
 * StreamDeckHost, connects a client and sends JSON requests by message type. It then checks the
 * replies and what reached the host's amplifier, executed-command list or settings. Replies are
 * read as JsonElement trees: results sit under "payload", and outcomes are reported through
 * "success" and "error". Two tests change the enabled or port setting and then poll the server for
 * up to five seconds, because the change does not take effect at once. The last test wires a
 * StreamDeckUpdateNotification to fixed release and dialog services to see what it shows for the
 * connecting client's version.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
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
        // The version given here is what the server later reports as this client's PluginVersion.
        using var client = await host.ConnectAsync("1.2.0");

        // Right after connecting, the server pushes two messages unasked: first the device list,
        // then the presets. So these two reads come before any request.
        Assert.Equal("devices.list", (await client.ReceiveAsync()).GetProperty("type").GetString());
        var presets = await client.ReceiveAsync();
        Assert.Equal("Evening", presets.GetProperty("payload").GetProperty("presets")[0].GetProperty("name").GetString());
        var version = await client.RequestAsync("api.version");
        Assert.Equal(1, version.GetProperty("payload").GetProperty("version").GetInt32());
        // ConnectedClients holds exactly one entry here, so Single confirms the server tracks this
        // connection and kept the version sent on connect.
        Assert.Equal("1.2.0", host.Get<IStreamDeckWebSocketServer>().ConnectedClients.Single().PluginVersion);
    }

    [Fact]
    public async Task Devices_list_reports_the_controlled_amplifier()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        // With one controlled amplifier, the list has exactly one device; Single fails on none or
        // several. The device reads -40 for volume and lists Amplifier first among its component
        // types.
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

        // Requests are applied in order: set to -30, then raise by 2.5, so the amplifier ends at
        // -30 + 2.5 = -27.5. volume.set and volume.mute carry no deviceId, while volume.adjust
        // names amp-1.
        Assert.True((await client.RequestAsync("volume.set", new { value = -30 }, "a")).GetProperty("success").GetBoolean());
        await client.RequestAsync("volume.adjust", new { deviceId = "amp-1", delta = 2.5 }, "b");
        await client.RequestAsync("volume.mute", new { muted = true }, "c");
        // Asking for the state it is already in leaves it muted rather than toggling.
        await client.RequestAsync("volume.mute", new { muted = true }, "d");

        Assert.Equal(-27.5, host.Amplifier.Decibel);
        Assert.True(host.Amplifier.IsMuted);
    }

    [Fact]
    public async Task Transport_requests_reach_the_named_devices_player()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        // Calls records the player methods in arrival order, so play then next must appear in
        // exactly that order.
        Assert.True((await client.RequestAsync("transport.play", new { deviceId = "amp-1" }, "a")).GetProperty("success").GetBoolean());
        await client.RequestAsync("transport.next", new { deviceId = "amp-1" }, "b");

        Assert.Equal(["play", "next"], host.Amplifier.Calls);
    }

    [Fact]
    public async Task Inputs_are_listed_with_the_active_one_and_selected()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        // The list reports CD first, and it is the active input; input.set then switches the
        // amplifier's InputId to tv.
        var inputs = (await client.RequestAsync("input.list", id: "a")).GetProperty("payload").GetProperty("inputs");
        await client.RequestAsync("input.set", new { inputId = "tv" }, "b");

        Assert.Equal("CD", inputs[0].GetProperty("name").GetString());
        Assert.True(inputs[0].GetProperty("isActive").GetBoolean());
        Assert.Equal("tv", host.Amplifier.InputId);
    }

    [Fact]
    public async Task Presets_are_listed_and_executed_and_an_unknown_one_fails()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        var list = await client.RequestAsync("presets.list", id: "a");
        var run = await client.RequestAsync("preset.execute", new { presetId = "evening" }, "b");
        // An unknown preset id gets the error text and nothing is executed, so Executed holds only
        // evening.
        var missing = await client.RequestAsync("preset.execute", new { presetId = "gone" }, "c");

        Assert.Equal("evening", list.GetProperty("payload").GetProperty("presets")[0].GetProperty("id").GetString());
        Assert.True(run.GetProperty("success").GetBoolean());
        Assert.Equal("Preset not found.", missing.GetProperty("error").GetString());
        Assert.Equal(["evening"], host.Executed);
    }

    [Fact]
    public async Task Dirac_profiles_are_listed_and_activated()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        // Profiles are identified by their "value" field, which activation also takes. flat is
        // listed first and is active before movie is activated.
        var profiles = (await client.RequestAsync("dirac.profile.list", id: "a")).GetProperty("payload").GetProperty("profiles");
        await client.RequestAsync("dirac.profile.activate", new { value = "movie" }, "b");

        Assert.Equal(["flat", "movie"], profiles.EnumerateArray().Select(p => p.GetProperty("value").GetString()));
        Assert.True(profiles[0].GetProperty("isActive").GetBoolean());
        Assert.Equal("movie", host.Amplifier.ActiveDirac);
    }

    [Fact]
    public async Task Sound_controls_are_listed_and_set_through_a_command_from_the_stream_deck()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        var control = (await client.RequestAsync("sound.controls.list", id: "a")).GetProperty("payload").GetProperty("controls").EnumerateArray().Single();
        // The first set runs a command recorded as device/component type/control=value followed by
        // the source: here amp-1/Amplifier/bass=4 from StreamDeck. The second names amp-2 as the
        // expected device while amp-1 is controlled. It therefore fails with the changed-device
        // error, and nothing more is executed.
        var set = await client.RequestAsync("sound.control.set", new { controlId = "bass", value = 4 }, "b");
        var moved = await client.RequestAsync("sound.control.set", new { controlId = "bass", value = 4, expectedDeviceId = "amp-2" }, "c");

        Assert.Equal("range", control.GetProperty("kind").GetString());
        Assert.Equal("bass", control.GetProperty("commonType").GetString());
        Assert.True(set.GetProperty("success").GetBoolean());
        Assert.Equal("The controlled device has changed.", moved.GetProperty("error").GetString());
        Assert.Equal(["amp-1/Amplifier/bass=4 StreamDeck"], host.Executed);
    }

    [Fact]
    public async Task Actions_list_names_the_devices_able_to_do_each_action()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        // deviceIds takes three forms. It is a list of capable devices (amp-1 for transport.play),
        // an empty list when no device can do the action (transport.toggle-like), or JSON null for
        // actions not tied to a device, such as presets.list.
        var actions = (await client.RequestAsync("actions.list", id: "a")).GetProperty("payload").GetProperty("actions").EnumerateArray().ToList();

        Assert.Equal("amp-1", actions.Single(a => a.GetProperty("type").GetString() == "transport.play").GetProperty("deviceIds")[0].GetString());
        Assert.Empty(actions.Single(a => a.GetProperty("type").GetString() == "transport.toggle-like").GetProperty("deviceIds").EnumerateArray());
        Assert.Equal(JsonValueKind.Null, actions.Single(a => a.GetProperty("type").GetString() == "presets.list").GetProperty("deviceIds").ValueKind);
    }

    [Fact]
    public async Task Unknown_message_type_gets_a_failed_command_result()
    {
        await using var host = await StreamDeckHost.StartAsync();
        using var client = await host.ConnectAsync();

        // An unhandled type still gets an answer typed command.result, with success false and an
        // error naming the type.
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

        // Outbound entries are the device list and presets pushed on connect plus the reply to
        // presets.list, which makes three.
        var entries = host.Get<IStreamDeckCommunicationMonitor>().GetSnapshot();

        Assert.Contains(entries, e => e.Direction == StreamDeckMessageDirection.Inbound && e.MessageType == "presets.list");
        Assert.Equal(3, entries.Count(e => e.Direction == StreamDeckMessageDirection.Outbound));
    }

    [Fact]
    public async Task Busy_port_is_reported_as_a_start_failure()
    {
        // The listener holds the chosen port before the server is moved to it, so the server's
        // start on that port fails.
        var port = StreamDeckHost.FreePort();
        var squatter = new TcpListener(IPAddress.Loopback, port);
        squatter.Start();
        try
        {
            await using var host = await StreamDeckHost.StartAsync();
            var server = host.Get<IStreamDeckWebSocketServer>();
            host.SetValue(StreamDeckConstants.PortSettingKey, port.ToString());
            // The port setting does not restart the server synchronously. The loop polls up to 50
            // times at 100 ms, about five seconds, until a failure is recorded.
            for (var i = 0; i < 50 && server.LastStartFailure is null; i++)
                await Task.Delay(100);

            Assert.False(server.IsRunning);
            // The failure keeps the port it tried and a message for the user, and the server is
            // left not running.
            Assert.Equal(port, server.LastStartFailure!.Port);
            Assert.Contains("another program", server.LastStartFailure.UserMessage);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            squatter.Stop();
        }
    }

    [Fact]
    public async Task Server_stays_closed_while_disabled_and_starts_when_enabled()
    {
        await using var host = await StreamDeckHost.StartAsync(bool.FalseString);
        // While disabled nothing listens, so the WebSocket connect throws.
        await Assert.ThrowsAnyAsync<WebSocketException>(() => host.ConnectAsync());

        host.SetValue(StreamDeckConstants.EnabledSettingKey, bool.TrueString);
        // Enabling through the setting starts the server without waiting; the loop allows about
        // five seconds for IsRunning before connecting.
        for (var i = 0; i < 50 && !host.Get<IStreamDeckWebSocketServer>().IsRunning; i++)
            await Task.Delay(100);
        using var client = await host.ConnectAsync();
        Assert.Equal(WebSocketState.Open, client.Socket.State);
    }

    [Fact]
    public async Task Update_notice_checks_the_connected_plugin_version_and_hides_betas_by_default()
    {
        await using var host = await StreamDeckHost.StartAsync();
        var shown = new List<(string Version, StreamDeckPluginUpdateCheckResult Result)>();
        // The callback receives the plug-in version and the check result in place of a real
        // dialog, and ImmediateDialogs runs each queued dialog at once.
        var notification = new StreamDeckUpdateNotification(host.Get<IStreamDeckWebSocketServer>(), new Releases(),
            new ImmediateDialogs(), host, (version, result) => shown.Add((version, result)));
        notification.Start();

        using var client = await host.ConnectAsync("1.2.0");
        await client.ReceiveAsync();

        var (version, result) = Assert.Single(shown);
        Assert.Equal("1.2.0", version);
        Assert.True(result.IsFinalUpdateAvailable);
        // The release service reports both a final and a beta update, yet the shown result has
        // only the final one, so betas are left out by default.
        Assert.False(result.IsBetaUpdateAvailable);
    }

    private sealed class Releases : IStreamDeckPluginUpdateService
    {
        /// <summary>
        /// Ignores the installed version and always reports both a final and a beta update as
        /// available.
        /// </summary>
        public Task<StreamDeckPluginUpdateCheckResult> CheckForUpdatesAsync(string installedVersion) =>
            Task.FromResult(new StreamDeckPluginUpdateCheckResult { IsFinalUpdateAvailable = true, IsBetaUpdateAvailable = true });
    }

    private sealed class ImmediateDialogs : IStartupDialogQueue
    {
        /// <summary>
        /// Runs the dialog immediately, without awaiting or keeping its task, and ignores the id.
        /// </summary>
        public void Enqueue(string id, Func<Task> showDialogAsync) => showDialogAsync();
    }
}
