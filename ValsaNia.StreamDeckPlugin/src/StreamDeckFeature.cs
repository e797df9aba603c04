/*
 * Bridges host notifications and user settings to the Stream Deck WebSocket server. ActivateAsync
 * subscribes to notifications and setting changes, sets the port, then starts the server if it is
 * enabled. DeactivateAsync unsubscribes and stops the server. Each notification handler hands
 * Broadcast a deferred payload builder. OnUserSettingChanged applies setting changes while the
 * plugin runs by updating the port or starting and stopping the server.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Presets.Notifications;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.StreamDeckPlugin.Services;
using ValsaNia.StreamDeckPlugin.Services.Api;
using ValsaNia.StreamDeckPlugin.Services.Messages;

namespace ValsaNia.StreamDeckPlugin;

/// <summary>
/// Runs the Stream Deck server unless the StreamDeck_Enabled setting is "False", on the
/// StreamDeck_Port setting (the default port when unset or not a port number), and pushes device,
/// preset and sound-control changes to the connected clients.
/// </summary>
internal sealed class StreamDeckFeature(
    IStreamDeckWebSocketServer server,
    IUserSettings userSettings,
    INotificationService notificationService,
    IAudioComponentCapabilitiesResolver capabilities,
    IServiceProvider serviceProvider,
    ILogger<StreamDeckFeature> logger) : IFeature,
    INotificationListner<VolumeChangedNotification>,
    INotificationListner<ActiveComponentChangedNotification>,
    INotificationListner<PresetUpsertedNotification>,
    INotificationListner<PresetDeletedNotification>,
    INotificationListner<SoundControlsChangedNotification>
{
    /// <summary>
    /// Null until ActivateAsync runs, and stays null when no such service is registered, which is
    /// why both lifecycle methods call it through ?..
    /// </summary>
    private StreamDeckUpdateNotification? _updateNotification;

    public string DisplayName => "Stream Deck";

    public async Task ActivateAsync()
    {
        notificationService.RegisterListener(this);
        userSettings.OnUserSettingChanged += OnUserSettingChanged;
        // The port is assigned before StartAsync so the server starts on the configured port
        // rather than on an earlier value.
        server.Port = ReadPort();
        if (IsEnabled())
        {
            await server.StartAsync();
        }
        // Registered only in the Windows build, where the update dialog exists.
        _updateNotification = serviceProvider.GetService<StreamDeckUpdateNotification>();
        _updateNotification?.Start();
    }

    public async Task DeactivateAsync()
    {
        // Teardown runs in reverse order: the setting handler is removed before StopAsync, so a
        // late Enabled change cannot start the server again after it has stopped.
        _updateNotification?.Stop();
        userSettings.OnUserSettingChanged -= OnUserSettingChanged;
        notificationService.UnregisterListener(this);
        await server.StopAsync();
    }

    /// <summary>
    /// Volume is sent as its decibel value, not as a percentage.
    /// </summary>
    public Task HandleNotification(VolumeChangedNotification notification) =>
        Broadcast(StreamDeckProtocolEvent.DeviceUpdated, () => Task.FromResult<object>(new
        {
            id = notification.AudioComponent.Id,
            volume = notification.Volume.Decibel,
            isMuted = notification.IsMuted
        }));

    /// <summary>
    /// deviceId is null when the notification carries no new component.
    /// </summary>
    public Task HandleNotification(ActiveComponentChangedNotification notification) =>
        Broadcast(StreamDeckProtocolEvent.ActiveChanged, () => Task.FromResult<object>(new
        {
            componentType = notification.ComponentType.ToString(),
            deviceId = notification.NewComponent?.Id,
            previousDeviceId = notification.PreviousComponentId
        }));

    public Task HandleNotification(PresetUpsertedNotification notification) =>
        Broadcast(StreamDeckProtocolEvent.PresetUpdated,
            () => Task.FromResult<object>(new PresetInfo(notification.Preset.Id, notification.Preset.Name)));

    public Task HandleNotification(PresetDeletedNotification notification) =>
        Broadcast(StreamDeckProtocolEvent.PresetDeleted, () => Task.FromResult<object>(new { id = notification.PresetId }));

    /// <summary>
    /// Unlike the other handlers, this payload is read from the component's current sound-control
    /// capabilities at send time rather than taken from the notification.
    /// </summary>
    public Task HandleNotification(SoundControlsChangedNotification notification) =>
        Broadcast(StreamDeckProtocolEvent.SoundControlsChanged,
            async () => await SoundControlsState.Read(notification.AudioComponent, notification.ComponentType, capabilities));

    /// <summary>The payload is only read when a client is there to receive it.</summary>
    private async Task Broadcast(StreamDeckProtocolEvent protocolEvent, Func<Task<object>> payload)
    {
        if (server.ConnectedClientCount > 0)
        {
            // The payload is awaited before BroadcastAsync, so if building it throws, nothing is
            // sent and the exception propagates out of Broadcast.
            await server.BroadcastAsync(protocolEvent, await payload());
        }
    }

    /// <summary>
    /// Exceptions are caught and logged here because an exception escaping an async void method
    /// cannot be caught by whoever raised the event.
    /// </summary>
    private async void OnUserSettingChanged(string name, string value)
    {
        try
        {
            if (name == StreamDeckConstants.PortSettingKey)
            {
                // Only the Port property is assigned; this method does not restart the server.
                server.Port = ReadPort();
            }
            else if (name == StreamDeckConstants.EnabledSettingKey)
            {
                // Re-reads the setting instead of using value, so starting or stopping follows the
                // same rule as IsEnabled.
                await (IsEnabled() ? server.StartAsync() : server.StopAsync());
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Stream Deck setting {Setting} could not be applied", name);
        }
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so only the exact text False disables the
    /// server; null, an unset value or a lowercase false all leave it enabled.
    /// </summary>
    private bool IsEnabled() => userSettings.GetValue(StreamDeckConstants.EnabledSettingKey) != bool.FalseString;

    /// <summary>
    /// Examples: 8080 gives 8080, while 0, 70000, text that is not a number, or null fall back to
    /// DefaultPort.
    /// </summary>
    private int ReadPort() =>
        int.TryParse(userSettings.GetValue(StreamDeckConstants.PortSettingKey), out var port) && port is > 0 and <= 65535
            ? port
            : StreamDeckConstants.DefaultPort;
}
