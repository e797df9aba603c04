/*
 * Exercises the correction plugin end to end. Each test loads a DiracHost, connects a player
 * reachable on a local port, and drives the plugin through its card, commands, preset actions,
 * compare tool and licence gate. Results are read back from the player's settings over HTTP by
 * EqDiracAsync, so assertions check what reached the device rather than the plugin's own state.
 * OpenCardAsync is the shared path into the card: it checks that exactly one control is offered,
 * builds its view headlessly and attaches the model, which the caller must detach. The compare
 * tool's preset and sound-control modes are checked through host.Calls, the host's record of calls
 * it received.
 */
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using NadReceiver;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DiracPresetSelection;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Avalonia;
using ValsaNia.DiracPlugin.Features.Dirac.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin.Tests;

public class DiracPluginTests
{
    // LicenseTypes.Paid is a tier no licence has: each test that needs the Dirac features grants it here.
    private static Task<DiracHost> EntitledAsync() => DiracHost.LoadAsync(LicenseTypes.Free, LicenseTypes.Paid);

    /// <summary>
    /// Reads the player's current correction setting. It fetches the expanded settings XML from the
    /// local port, takes the one setting element whose id attribute is eq-dirac, and returns its
    /// value attribute. Single throws if that setting is missing or repeated, and the cast yields
    /// null when there is no value attribute. In these tests the setting reads 0 when correction is
    /// off and a profile id such as 2 when one is applied.
    /// </summary>
    private static async Task<string?> EqDiracAsync(int port)
    {
        using var http = new HttpClient();
        var settings = XDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/Settings?expand=1"));
        return (string?)settings.Descendants("setting").Single(s => (string?)s.Attribute("id") == "eq-dirac").Attribute("value");
    }

    private static async Task<DiracPresetSelectionModel> OpenCardAsync(DiracHost host, IAudioComponent component)
    {
        // Assert.Single fails unless the plugin offers exactly one control for the component;
        // without the entitlement it offers none, as NoLicenceTierOpensTheDiracGate checks.
        var entry = Assert.Single(host.Dirac.CreateControlsForAudioComponent(component));
        // The view is built inside Headless.Run and only its type is checked; the test then works
        // with the model alone.
        Headless.Run(() => Assert.IsType<DiracPresetSelectionView>(entry.ControlFactory()));
        var model = (DiracPresetSelectionModel)entry.ViewModelFactory();
        // Every caller ends with Detach on the model returned here.
        await model.Attach(component);
        return model;
    }

    [Fact]
    public async Task PresetSelectionCardListsThePlayersProfilesAndSelectsOne()
    {
        await using var host = await EntitledAsync();
        var (player, component) = await host.ConnectBluOSAsync();
        var card = await OpenCardAsync(host, component);

        Assert.True(card.IsVisible);
        // The names must match in this order.
        Assert.Equal(["Dirac filter 1", "Dirac filter 2"], card.Presets.Select(p => p.Name));
        // Setting SelectedPresetId gives nothing to await, so the test waits on the player's
        // setting instead of asserting straight away.
        card.SelectedPresetId = "2";
        await DiracHost.Eventually(() => EqDiracAsync(player.Port).Result == "2");
        await card.Detach();
    }

    [Fact]
    public async Task ToggleDiracCommandTurnsCorrectionOnAndOff()
    {
        await using var host = await EntitledAsync();
        var (player, _) = await host.ConnectBluOSAsync();
        // The toggle command must be registered and, with the Paid grant, its hotkey entitlement
        // must be true.
        Assert.Contains(host.Commands, c => c.Id == "ToggleDirac");
        Assert.True(host.Entitlements.GetCommandHotkeyEntitlement("ToggleDirac").Value);

        // The player starts at 0, so the first toggle turns correction on and the setting reads 1,
        // and the second brings it back to 0. Each handler call is awaited, so the setting is read
        // without waiting.
        await host.Handlers["ToggleDirac"](new ToggleDiracCommand());
        Assert.Equal("1", await EqDiracAsync(player.Port));
        await host.Handlers["ToggleDirac"](new ToggleDiracCommand());
        Assert.Equal("0", await EqDiracAsync(player.Port));
    }

    [Fact]
    public async Task EachPresetGetsASelectCommand()
    {
        await using var host = await EntitledAsync();
        var (player, component) = await host.ConnectBluOSAsync();
        var card = await OpenCardAsync(host, component);

        // A preset's command id is SelectDiracPreset, a colon and the preset id, looked up here
        // after the card is attached; the command object itself is handed to its handler.
        var command = Assert.Single(host.Commands, c => c.Id == "SelectDiracPreset:2");
        await host.Handlers[command.Id](command);
        Assert.Equal("2", await EqDiracAsync(player.Port));
        await card.Detach();
    }

    [Fact]
    public async Task PresetActionsSelectAProfileAndSwitchCorrectionOff()
    {
        await using var host = await EntitledAsync();
        var (player, component) = await host.ConnectBluOSAsync();
        var actions = host.Dirac.GetPresetActions();
        // Every offered action must be tied to the connected component and no other.
        Assert.All(actions, a => Assert.Equal([component.Id], a.AudioComponentIds));
        // Each settings object's Type equals the Id of the action that runs it, which is how the
        // lookups below pair them. AudioComponentId picks the device, PresetValue the profile and
        // Mode the on or off state.
        var select = new PresetActionSettings("a1", "SelectDiracPresetPresetAction", 0) { Parameters = { ["AudioComponentId"] = component.Id, ["PresetValue"] = "2" } };
        var disable = new PresetActionSettings("a2", "SetDiracEnabledPresetAction", 1) { Parameters = { ["AudioComponentId"] = component.Id, ["Mode"] = "Disable" } };
        var preset = new Preset("p", "Movie night", [select, disable]);
        // The program's preset editor asks the feature for each action's settings view.
        Headless.Run(() =>
        {
            // CreateControlForPresetAction returns true for an action type it knows and hands the
            // settings view out through its last parameter.
            Assert.True(host.Dirac.CreateControlForPresetAction(select, out _, out var selectView));
            Assert.IsType<SelectDiracPresetSettingsView>(selectView);
            Assert.True(host.Dirac.CreateControlForPresetAction(disable, out _, out var disableView));
            Assert.IsType<SetDiracEnabledSettingsView>(disableView);
        });

        // The context carries the preset and the components it may act on, here only the connected
        // one.
        var context = new PresetExecutionContext(preset, [component]);
        // Selecting profile 2 writes 2 to the player; the disable action that follows then sets
        // the value to 0.
        await actions.Single(a => a.PresetAction.Id == select.Type).PresetAction.Execute(context, select);
        Assert.Equal("2", await EqDiracAsync(player.Port));
        await actions.Single(a => a.PresetAction.Id == disable.Type).PresetAction.Execute(context, disable);
        Assert.Equal("0", await EqDiracAsync(player.Port));
    }

    [Fact]
    public async Task CompareToolCyclesThroughTheSelectedProfiles()
    {
        await using var host = await EntitledAsync();
        var (player, _) = await host.ConnectBluOSAsync();
        // The host's View is the compare tool's view, registered under the dirac-compare id.
        Assert.Equal("dirac-compare", host.View!.Id);
        var compare = host.Services.GetRequiredService<DiracComparisonFactory>().Create();
        await compare.InitializeAsync();
        // After InitializeAsync the profiles mode is selected, and the player's profiles are among
        // the items.
        Assert.True(compare.IsDiracProfilesSelected);
        Assert.Contains("Dirac filter 2", compare.ComparisonItems.Select(i => i.Name));

        // Each wizard step must succeed, and WizardFeedback becomes the assertion message, so a
        // refused step says why. The loop ends once the comparison is running.
        while (!compare.IsComparisonActive)
            Assert.True(await compare.GoToNextStepAsync(), compare.WizardFeedback);
        var first = compare.ActiveComparisonItems[0];
        // An item marked as correction off should leave the setting at 0; any other item should
        // leave its own Value on the player.
        Assert.Equal(first.IsDiracOff ? "0" : first.Value, await EqDiracAsync(player.Port));
        // The step to the next item completes later, so the test waits for the second item to
        // become current before reading the player.
        compare.NextPresetCommand.Execute(null);
        var second = compare.ActiveComparisonItems[1];
        await DiracHost.Eventually(() => second.IsCurrent);
        Assert.Equal(second.IsDiracOff ? "0" : second.Value, await EqDiracAsync(player.Port));
        compare.Cleanup();
    }

    [Fact]
    public async Task CompareToolAppliesSavedPresets()
    {
        await using var host = await EntitledAsync();
        await host.ConnectBluOSAsync();
        // Two saved presets with no actions. The tool applies them through ExecuteSoundControls,
        // which the host records with the preset as the first argument.
        host.Presets.AddRange([new Preset("p1", "Warm", []), new Preset("p2", "Bright", [])]);
        var compare = host.Services.GetRequiredService<DiracComparisonFactory>().Create();
        await compare.InitializeAsync();
        compare.IsValsaNiaPresetsSelected = true;

        while (!compare.IsComparisonActive)
            Assert.True(await compare.GoToNextStepAsync(), compare.WizardFeedback);
        compare.NextPresetCommand.Execute(null);
        // The presets run on another thread, which records its calls while the test waits: read a copy.
        await DiracHost.Eventually(() => compare.CurrentPresetName == "Bright" && host.Calls.ToArray().Count(c => c.Method == "ExecuteSoundControls") == 2);
        // Warm is applied when the comparison starts and Bright on the step to the next preset, so
        // the recorded order is Warm, then Bright.
        Assert.Equal(["Warm", "Bright"], host.Calls.ToArray().Where(c => c.Method == "ExecuteSoundControls").Select(c => ((Preset)c.Args[0]!).Name));
        compare.Cleanup();
    }

    [Fact]
    public async Task CompareToolAppliesSoundControlGroups()
    {
        await using var host = await EntitledAsync();
        await host.ConnectBluOSAsync();
        var compare = host.Services.GetRequiredService<DiracComparisonFactory>().Create();
        await compare.InitializeAsync();
        compare.IsSoundControlsSelected = true;
        // Choosing the mode reads the sound controls of the amplifier and the music player.
        await DiracHost.Eventually(() => compare.AvailableSoundControls.Count > 0);
        // Balance must appear exactly once among the controls read.
        var balance = compare.AvailableSoundControls.Single(t => t.Control.Name == "Balance");
        // Zip pairs the first group with -0.5 and the second with 0.5, then stops at the shorter
        // list, so any group past the second gets no control.
        foreach (var (group, value) in compare.ComparisonItems.OfType<SoundControlComparisonGroupViewModel>().Zip(["-0.5", "0.5"]))
        {
            var adjustment = group.AddControl();
            adjustment.SelectedControl = balance;
            adjustment.ValueText = value;
        }

        // The && runs the second step only if the first one succeeded.
        Assert.True(await compare.GoToNextStepAsync() && await compare.GoToNextStepAsync());
        // The tool's view shows each group with its panel and each of its controls in an editor row.
        Headless.Run(() =>
        {
            var view = host.View!.CreateView();
            // A tall window lets layout place the group rows, so their text boxes can be found
            // among the visual descendants.
            var window = new Window { Width = 800, Height = 2000, Content = view };
            // The comparison becomes the data context before Show, so the first layout is already
            // bound to the groups.
            view.DataContext = compare;
            window.Show();
            window.UpdateLayout();
            var texts = window.GetVisualDescendants().OfType<TextBox>().Select(t => t.Text).ToArray();
            // A text box showing Group B and one showing 0.5 prove that both the group panels and
            // their editor rows were rendered.
            Assert.Contains("Group B", texts);
            Assert.Contains("0.5", texts);
            view.DataContext = null;
            window.Close();
        });

        while (!compare.IsComparisonActive)
            Assert.True(await compare.GoToNextStepAsync(), compare.WizardFeedback);
        // Once running, the tool turns the first group's -0.5 into a set-value command, with the
        // value as the fourth argument, and executes it with the user interface as its source.
        Assert.Contains(host.Calls.ToArray(), c => c.Method == "CreateSetValueCommand" && (double)c.Args[3]! == -0.5);
        Assert.Contains(host.Calls.ToArray(), c => c.Method == "ExecuteCommand" && Equals(c.Args[1], CommandInvocationSource.UserInterface));
        compare.Cleanup();
    }

    [Fact]
    public async Task ProfileCapabilityReadsAndSelectsNadReceiverProfiles()
    {
        await using var host = await EntitledAsync();
        // Port 0 lets the system choose a free port, and the component is given the port the
        // server reports.
        await using var receiver = ReceiverServer.Start(0);
        // A NAD receiver with BluOS, the receiver's control port given with its address.
        var component = new BluOSAudioComponent("nad", "NAD", "T778", $"127.0.0.1:{receiver.Port}",
            host.Services.GetRequiredService<INotificationService>(), host.Services.GetRequiredService<ICommandService>(),
            host.Services, host.Services.GetRequiredService<IAudioComponentManager>());
        // Among the host's capabilities for this component there is exactly one profile
        // capability, and it talks to the receiver's control port.
        var profiles = host.CapabilitiesFor(component).OfType<IDiracProfileCapability>().Single();

        // Profiles come back in the receiver's order. Selecting id 2 succeeds and writes 2 to the
        // receiver's Main.Dirac state.
        Assert.Equal(["Reference", "Late Night", "Music"], (await profiles.GetProfiles()).Select(p => p.Name));
        Assert.True((await profiles.SelectProfile("2")).IsSuccess);
        Assert.Equal("2", receiver.State["Main.Dirac"]);
    }

    [Fact]
    public async Task ChoosingASoundAfterTheAmplifierChangedIsRefused()
    {
        await using var host = await EntitledAsync();
        var (player, component) = await host.ConnectBluOSAsync();
        // Clearing the host's amplifier after connecting makes the later Select throw, and the
        // player keeps 0.
        host.Amplifier = null;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Services.GetRequiredService<DiracDeviceActions>().Select(component.Id, "1"));
        Assert.Equal("The selected amplifier changed. Choose the sound again.", error.Message);
        Assert.Equal("0", await EqDiracAsync(player.Port));
    }

    [Fact]
    public async Task NoLicenceTierOpensTheDiracGate()
    {
        // Premium is the tier the older WPF edition opened Dirac for; the newer code names Paid.
        await using var host = await DiracHost.LoadAsync(LicenseTypes.Free, LicenseTypes.Premium);
        var (player, component) = await host.ConnectBluOSAsync();

        // With Premium granted instead of Paid, every gate stays closed: the hotkey entitlement is
        // false, no actions or card are offered, the handler throws and the player is untouched.
        Assert.False(host.Entitlements.GetCommandHotkeyEntitlement("ToggleDirac").Value);
        Assert.Empty(host.Dirac.GetPresetActions());
        Assert.Empty(host.Dirac.CreateControlsForAudioComponent(component));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Handlers["ToggleDirac"](new ToggleDiracCommand()));
        Assert.Equal("0", await EqDiracAsync(player.Port));
        // Every tier except Paid builds its list from the Free pass plus its own pass, and the one
        // correction entitlement in it must be false. Single also fails if that entitlement is
        // missing or added twice.
        foreach (var tier in Enum.GetValues<LicenseTypes>().Where(t => t != LicenseTypes.Paid))
        {
            // As the licence types do, every tier above Free runs the Free pass first.
            var entitlements = new List<Entitlement>();
            host.Plugin.CompoundEntitlements(LicenseTypes.Free, entitlements);
            if (tier != LicenseTypes.Free)
                host.Plugin.CompoundEntitlements(tier, entitlements);
            Assert.False(entitlements.OfType<ValsaNia.DiracPlugin.Features.Dirac.Entitlements.DiracEntitlement>().Single().Value);
        }
    }
}
