using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Features.AudioComponents.Commands;
using ValsaNia.Features.AudioComponents.Notifications;
using ValsaNia.Features.AudioComponents.Services;

namespace ValsaNia.Desktop.Devices;

/// <summary>
/// The desktop's view of device selection and control. It drives the two role controllers
/// (amplifier and music player) of the core, runs the remote-control actions through the core's
/// executor and publishes one DeviceBrowserState after every change.
/// </summary>
internal sealed class DesktopDeviceService :
    INotificationListner<AudioComponentControllerStateChangedNotification>,
    INotificationListner<AudioComponentControllerSelectedComponentChangedNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<AudioComponentRegistryUpdateNotification>
{
    private static readonly AudioComponentType[] Roles = [AudioComponentType.Amplifier, AudioComponentType.MusicPlayer];
    private readonly IServiceProvider services;
    private readonly IAudioComponentRegistry registry;
    private readonly IFavoriteDevicesService favorites;
    private readonly IControlledAudioComponentResolver active;
    private readonly AudioComponentCommandExecutor executor;
    private readonly ICommandService commands;
    private readonly DesktopControlService controls;
    private readonly INotificationService notifications;
    private readonly ILogger<DesktopDeviceService> logger;
    private readonly SemaphoreSlim reading = new(1, 1);
    private int busy;
    private bool started, stopped;
    private string? selectedId;
    private string message = "";

    public DesktopDeviceService(IServiceProvider services, DesktopEcosystems ecosystems, IAudioComponentRegistry registry,
        IFavoriteDevicesService favorites, IControlledAudioComponentResolver active, AudioComponentCommandExecutor executor,
        ICommandService commands, DesktopControlService controls, INotificationService notifications,
        ILogger<DesktopDeviceService> logger)
    {
        this.services = services;
        Ecosystems = ecosystems;
        this.registry = registry;
        this.favorites = favorites;
        this.active = active;
        this.executor = executor;
        this.commands = commands;
        this.controls = controls;
        this.notifications = notifications;
        this.logger = logger;
    }

    public DesktopEcosystems Ecosystems { get; }
    public DeviceBrowserState State { get; private set; } = new("", false, "", "No device selected", "");
    public event Action<DeviceBrowserState>? Changed;

    private IAudioComponentController Controller(AudioComponentType role) =>
        services.GetRequiredKeyedService<IAudioComponentController>(role);

    /// <summary>
    /// The first call loads the saved devices and starts listening; every call restores the saved
    /// selections and publishes the current state.
    /// </summary>
    public void Start()
    {
        if (!started)
        {
            started = true;
            notifications.RegisterListener(this, false);
            registry.Initialize();
        }
        _ = RunAsync(async () =>
        {
            foreach (var role in Roles) await Controller(role).RestoreAsync();
        }, quiet: true);
    }

    /// <summary>
    /// Stops connecting and releases both selected devices; the saved selections are kept.
    /// </summary>
    public async Task StopAsync()
    {
        stopped = true;
        notifications.UnregisterListener(this);
        foreach (var role in Roles)
        {
            var controller = Controller(role);
            await controller.CancelActivationAsync();
            controller.Suspend();
        }
    }

    public string? SelectedRoleId(AudioComponentType role) => Controller(role).SelectedComponentId;

    public bool IsSaved(string? id) => id is not null && favorites.HasFavoriteDeviceWithId(id);

    /// <summary>
    /// Devices either role may select, each listed once, by name.
    /// </summary>
    public AudioComponentRegistration[] GetSelectableDevices() => Roles
        .SelectMany(role => Controller(role).GetSelectableComponents())
        .DistinctBy(device => device.Id)
        .OrderBy(device => device.DisplayName, StringComparer.CurrentCultureIgnoreCase)
        .ToArray();

    public Task SelectRoleAsync(AudioComponentType role, string id) => RunAsync(() =>
    {
        selectedId = id;
        return Controller(role).AttachToComponent(id);
    });

    /// <summary>
    /// Selects a saved device for every role it can fill. With player preferences the selection
    /// counts as the user's own, so stopping and resuming playback follow the general settings.
    /// </summary>
    public Task ConnectFavoriteAsync(FavoriteDevice device, bool applyPlayerPreferences) => RunAsync(async () =>
    {
        selectedId = device.Id;
        foreach (var role in Roles.Where(device.ComponentTypes.Contains))
        {
            var controller = Controller(role);
            if (applyPlayerPreferences) await controller.AttachToComponent(device.Id);
            else await controller.RestoreSelectionAsync(device.Id);
        }
    });

    public Task TogglePowerAsync(AudioComponentType role) => RunAsync(async () =>
    {
        var component = active.FindControlledAudioComponent(role)
            ?? throw new InvalidOperationException("The selected device is not connected.");
        if (!await commands.ExecuteCommand(new ToggleDevicePowerCommand(component, role)))
            throw new InvalidOperationException("The device did not accept the power command.");
    });

    public Task ExecuteAsync(AudioControlAction action, string? parameter = null) => RunAsync(async () =>
    {
        var component = active.FindControlledAudioComponent(action.TargetRole());
        var result = await executor.ExecuteAsync(action, component!, parameter);
        if (!result.IsSuccess) throw new InvalidOperationException(result.FailureReason);
    });

    public Task ShowComponentSettingsAsync(string id) => RunAsync(() =>
        services.GetRequiredService<IAudioComponentManager>().ActiveComponents?.FirstOrDefault(component => component.Id == id)?.ShowSettings()
        ?? throw new InvalidOperationException("Connect this service before opening its settings."));

    /// <summary>
    /// Runs one user action while the state reports busy; a failure becomes the state message
    /// instead of escaping. The state is read again afterwards either way.
    /// </summary>
    private async Task RunAsync(Func<Task> action, bool quiet = false)
    {
        Interlocked.Increment(ref busy);
        if (!quiet) message = "";
        try { await action(); }
        catch (Exception error)
        {
            logger.LogWarning(error, "A device action failed.");
            message = error.Message;
        }
        finally { Interlocked.Decrement(ref busy); }
        await RefreshAsync();
    }

    /// <summary>
    /// Reads both roles and publishes the result. Reads run one at a time so the published states
    /// keep their order.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (stopped) return;
        await reading.WaitAsync();
        try
        {
            // Stopping may have happened while this read waited for the previous one.
            if (stopped) return;
            var amplifier = await ReadRoleAsync(AudioComponentType.Amplifier);
            var player = await ReadRoleAsync(AudioComponentType.MusicPlayer);
            var selected = selectedId is not null && (selectedId == amplifier.Device?.Id || selectedId == player.Device?.Id)
                ? selectedId
                : amplifier.Device?.Id ?? player.Device?.Id ?? "";
            var card = selected == amplifier.Device?.Id ? amplifier : player;
            State = new DeviceBrowserState(selected, Volatile.Read(ref busy) > 0, message, card.Connection,
                card.Device is null ? "" : $"{card.Device.DisplayName} · {card.Device.HostName}")
            {
                Controls = card.Controls ?? new DeviceControls(),
                Snapshot = player.Snapshot,
                Amplifier = amplifier,
                Player = player
            };
        }
        finally { reading.Release(); }
        if (!stopped) Changed?.Invoke(State);
    }

    private async Task<AudioRoleCard> ReadRoleAsync(AudioComponentType role)
    {
        var controller = Controller(role);
        var id = controller.SelectedComponentId;
        var device = string.IsNullOrEmpty(id) ? null : registry.FindRegistrationById(id);
        if (device is null) return new AudioRoleCard(null, "No device selected", null, null);
        var connection = controller.State switch
        {
            AudioComponentControlState.Connected => "Connected",
            AudioComponentControlState.Connecting => "Connecting",
            AudioComponentControlState.Disconnected => "Unavailable",
            _ => "Not connected"
        };
        var component = active.FindControlledAudioComponent(role);
        if (connection != "Connected" || component is null) return new AudioRoleCard(device, connection, null, null);
        if (!controls.CanControl(device.Id))
            return new AudioRoleCard(device, connection,
                new DeviceControls { AccessMessage = "Your licence does not include control of this device." }, null);
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var state = await controls.ReadAsync(component, timeout.Token);
            var snapshot = role == AudioComponentType.MusicPlayer
                ? await controls.ReadSnapshotAsync(component, state, timeout.Token)
                : null;
            return new AudioRoleCard(device, connection, state, snapshot);
        }
        catch (Exception error)
        {
            // A device that cannot be read is handed back to the connection manager to retry.
            logger.LogInformation(error, "Could not read {Device}.", device.DisplayName);
            await controller.ReportReadFailureAsync(error);
            return new AudioRoleCard(device, "Unavailable — retrying", null, null);
        }
    }

    public Task HandleNotification(AudioComponentControllerStateChangedNotification notification)
    {
        // A device chosen for both roles connects through one controller while the other waits;
        // once it is up, a role still idle on its saved selection is restored.
        if (notification.NewState == AudioComponentControlState.Connected)
            foreach (var role in Roles)
                if (Controller(role) is { State: AudioComponentControlState.NotConfigured, SelectedComponentId: { Length: > 0 } } idle)
                    _ = idle.RestoreAsync();
        return RefreshAsync();
    }
    public Task HandleNotification(AudioComponentControllerSelectedComponentChangedNotification notification) => RefreshAsync();
    public Task HandleNotification(AudioComponentStatusChangedNotification notification) => RefreshAsync();
    public Task HandleNotification(AudioComponentRegistryUpdateNotification notification) => RefreshAsync();
}
