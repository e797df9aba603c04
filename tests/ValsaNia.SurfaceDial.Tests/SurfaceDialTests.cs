/*
 * Drives the Surface Dial plug-in without hardware. DialHost.LoadAsync builds the plug-in's
 * services, swaps in a TestDial, and registers itself as the command, settings, notification,
 * binding and feature services before registering the features. Tests raise rotation and click
 * events on the dial, then read back the commands, notifications, settings and bindings the host
 * recorded. Settings go through SetValue, which raises OnUserSettingChanged, so the plug-in reacts
 * to the dial being switched off.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Settings.Services;
using ValsaNia.MicrosoftSurfaceDialPlugin;
using ValsaNia.MicrosoftSurfaceDialPlugin.Controls;
using ValsaNia.MicrosoftSurfaceDialPlugin.Services;
using Xunit;

namespace ValsaNia.SurfaceDial.Tests;

public sealed class SurfaceDialTests
{
    [Fact]
    public async Task Eight_rotation_reports_make_one_volume_step_each_way()
    {
        var host = await DialHost.LoadAsync();

        // Seven reports up are one short of a step, so no command yet; the eighth makes the single
        // volume-up step.
        host.Dial.Rotate(+1, 7);
        Assert.Empty(host.Commands);
        host.Dial.Rotate(+1, 1);
        // Turning back first cancels what is pending, so eight more reports down give one step down.
        host.Dial.Rotate(-3, 8);

        // Each report counts once whatever its delta: eight reports of -3 give one step down, not
        // three.
        Assert.Equal([(StandardCommandIds.TurnAmpVolumeUpCommand, CommandInvocationSource.SpecialInput),
            (StandardCommandIds.TurnAmpVolumeDownCommand, CommandInvocationSource.SpecialInput)], host.Commands);
    }

    [Fact]
    public async Task Click_sends_the_special_input_unless_the_dial_is_switched_off()
    {
        var host = await DialHost.LoadAsync();

        // This click, made while enabled, becomes the single SpecialInputDevicePressed
        // notification, carrying the dial's click virtual key.
        host.Dial.Click();
        // Setting False raises OnUserSettingChanged; after it, neither the click nor eight
        // rotation reports produce a notification or command.
        host.SetValue("EnableSurfaceDial", "False");
        host.Dial.Click();
        host.Dial.Rotate(+1, 8);

        var pressed = Assert.IsType<SpecialInputDevicePressed>(Assert.Single(host.Notifications));
        Assert.Equal(MicrosoftSurfaceDialFeature.SurfaceDialClickVirtualKey, pressed.VirtualKeyCode);
        Assert.Empty(host.Commands);
    }

    [Fact]
    public async Task Settings_card_stores_the_switch_and_binds_the_click_action()
    {
        var host = await DialHost.LoadAsync();
        var viewModel = host.Services.GetRequiredService<MicrosoftSurfaceDialSettingsCardViewModel>();

        // Nothing is stored yet, so GetValue returns null and the card still shows the dial
        // enabled. The click action defaults to Play/Pause, the only bindable command the host
        // offers.
        Assert.True(viewModel.IsEnabled);
        Assert.Equal(StandardCommandIds.PlayPauseCommand, viewModel.SelectedDialClickAction.CommandId);
        viewModel.IsEnabled = false;
        viewModel.SelectedDialClickAction = viewModel.DialClickActionOptions.Single(o => o.DisplayName == "Do Nothing");

        // Turning the switch off stores the text False, and choosing Do Nothing binds the click
        // key to an empty command id.
        Assert.Equal("False", host.GetValue("EnableSurfaceDial"));
        Assert.Equal("", host.Bindings[MicrosoftSurfaceDialFeature.SurfaceDialClickVirtualKey]);
    }
}

/// <summary>The dial's Raw Input service, raising what the real one raises for each report.</summary>
internal sealed class TestDial : IMicrosoftSurfaceDialService
{
    public event EventHandler<DialRotatedEventArgs>? DialRotated;
    public event EventHandler<DialButtonEventArgs>? DialButtonChanged;
    public event EventHandler? DialClicked;
    public event EventHandler? StatusChanged;
    public bool IsDialDetected => true;
    public bool IsRegistered => true;
    /// <summary>
    /// Raises DialRotated once per report, each time with the same delta.
    /// </summary>
    public void Rotate(int delta, int reports)
    {
        for (var i = 0; i < reports; i++)
            DialRotated?.Invoke(this, new DialRotatedEventArgs { RotationDelta = delta });
    }
    /// <summary>
    /// Only DialClicked is raised; no button events accompany the click.
    /// </summary>
    public void Click() => DialClicked?.Invoke(this, EventArgs.Empty);
    public void Dispose() { }
}

/// <summary>
/// Loads the plug-in as the plug-in manager does and plays the program's services. Onboarding only
/// records the feature: activation adds the WPF settings tab, which cannot run here.
/// </summary>
internal sealed class DialHost : ICommandService, IUserSettings, INotificationService, IBindableCommandService, IFeatureManager
{
    /// <summary>
    /// Keyed by name alone, since paths are ignored, so one name under different paths shares one
    /// value.
    /// </summary>
    private readonly Dictionary<string, string> _settings = [];
    public TestDial Dial { get; } = new();
    public IServiceProvider Services { get; private set; } = null!;
    public List<(string, CommandInvocationSource)> Commands { get; } = [];
    public List<INotification> Notifications { get; } = [];
    public Dictionary<uint, string> Bindings { get; } = [];

    public static async Task<DialHost> LoadAsync()
    {
        var host = new DialHost();
        IPlugin plugin = new ValsaNia.MicrosoftSurfaceDialPlugin.Infrastructure.MicrosoftSurfaceDialPlugin();
        var services = new ServiceCollection();
        plugin.ConfigureServices(services, ApplicationPlatform.Windows);
        // Added after the plug-in's registrations, so this instance is what resolves for the dial
        // service.
        services.AddSingleton<IMicrosoftSurfaceDialService>(host.Dial);
        // The WPF settings pane; only activation (not run here) uses it.
        services.AddSingleton<ISettingsTabRegistry>(_ => null!);
        services.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // Each interface DialHost implements resolves to this one instance, overriding any
        // registration the plug-in made for it.
        foreach (var contract in typeof(DialHost).GetInterfaces())
            services.AddSingleton(contract, host);
        host.Services = services.BuildServiceProvider();
        // The host serves as the feature manager, and its Onboard does nothing.
        await plugin.RegisterFeatures(host.Services, host);
        return host;
    }

    public Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand => ExecuteCommand(command.Id);
    public Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand => ExecuteCommand(command.Id, source);
    /// <summary>
    /// Calls without a source are tagged Internal; every overload ends in the one below, which
    /// records the call and reports success.
    /// </summary>
    public Task<bool> ExecuteCommand(string commandId) => ExecuteCommand(commandId, CommandInvocationSource.Internal);
    public Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source) { Commands.Add((commandId, source)); return Task.FromResult(true); }
    public event UserSettingChangedEvent? OnUserSettingChanged;
    public string GetValue(string path, string name) => GetValue(name);
    /// <summary>
    /// A missing name yields null despite the non-null return type.
    /// </summary>
    public string GetValue(string name) => _settings.GetValueOrDefault(name)!;
    public void SetValue(string path, string name, string value) => SetValue(name, value);
    /// <summary>
    /// The value is stored before the event fires, so a listener that reads it back sees the new
    /// value.
    /// </summary>
    public void SetValue(string name, string value) { _settings[name] = value; OnUserSettingChanged?.Invoke(name, value); }
    public string[] GetKeys(string path) => [];
    public void DeleteKey(string path, string name) => _settings.Remove(name);
    public void RegisterListener(INotificationListner listener, bool distpatchOnMainThread = false) { }
    public void UnregisterListener(INotificationListner listener) { }
    public Task Notify(INotification notification) { Notifications.Add(notification); return Task.CompletedTask; }
    /// <summary>
    /// Offers one Play/Pause command in the Playback category, which the settings card lists as a
    /// click action.
    /// </summary>
    public IReadOnlyList<IBindableCommand> GetBindableCommands() => [new Bindable(StandardCommandIds.PlayPauseCommand, "Play/Pause")];
    public string GetSpecialInputBinding(uint virtualKeyCode) => Bindings.GetValueOrDefault(virtualKeyCode)!;
    public void SetSpecialInputBinding(uint virtualKeyCode, string commandId) => Bindings[virtualKeyCode] = commandId;
    public string GetHotkeyDisplayString(string commandId) => "";
    public Task Onboard(IFeature feature) => Task.CompletedTask;
    public Task Remove(IFeature feature) => Task.CompletedTask;
    public IFeature[] GetAllActiveFeatures() => [];

    private sealed record Bindable(string Id, string DisplayName) : IBindableCommand
    {
        public string CategoryDisplayName => "Playback";
    }
}
