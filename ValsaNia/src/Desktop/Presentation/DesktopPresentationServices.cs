/*
 * Wraps desktop card interactions and connection-recovery presentation around shared services. A
 * per-card command service gates every command on a live interaction check, turns a fixed set of
 * command ids into audio actions for its own component, and refuses actions aimed at another role.
 * The utilities resolver gathers utilities from active features and appends a settings entry. The
 * recovery presentation keeps one recovery view model per component id, raises Changed whenever
 * that set or a card changes, and shows a modal dialog listing device address changes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.ConnectionManagement;
using ValsaNia.Features.AudioComponents.Commands;
using ValsaNia.Features.Settings;
using ValsaNia.Presentation;
using ValsaNia.Presentation.ConnectionManagement;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Desktop.Presentation;

/// <summary>
/// Decorator around the shared ICommandService that is bound to one card's component and role.
/// </summary>
internal sealed class DesktopCardCommandService(IAudioComponent component, AudioComponentType role,
    ICommandService commands, Func<bool> canInteract) : ICommandService
{
    public Task<bool> ExecuteCommand<TCommand>(TCommand command) where TCommand : ICommand
        => ExecuteCommand(command, CommandInvocationSource.UserInterface);

    /// <summary>
    /// canInteract is evaluated on every call, so a card that stops being interactive returns false
    /// without reaching the inner service.
    /// </summary>
    public Task<bool> ExecuteCommand<TCommand>(TCommand command, CommandInvocationSource source) where TCommand : ICommand
        => canInteract() ? commands.ExecuteCommand(command, source) : Task.FromResult(false);

    public Task<bool> ExecuteCommand(string commandId)
        => ExecuteCommand(commandId, CommandInvocationSource.UserInterface);

    public Task<bool> ExecuteCommand(string commandId, CommandInvocationSource source)
    {
        if (!canInteract()) return Task.FromResult(false);
        // Only the listed ids map to an audio action; any other id yields null and falls through
        // to the Like check below.
        var action = commandId switch
        {
            "9D612C1E-A033-4CFB-BB75-95F32BE8C28B" => AudioControlAction.VolumeDown,
            "EFBEB741-46C5-4164-AE6C-CDE244BA9B72" => AudioControlAction.VolumeUp,
            "65A2EBED-82FC-4E0B-AB0A-254A0A7364F7" => AudioControlAction.Mute,
            "A1B2C3D4-E5F6-47A8-B9C0-D1E2F3A4B5C6" => AudioControlAction.PlayPause,
            "B2C3D4E5-F6A7-48B9-C0D1-E2F3A4B5C6D7" => AudioControlAction.Stop,
            "D4E5F6A7-B8C9-40D1-E2F3-A4B5C6D7E8F9" => AudioControlAction.Previous,
            "C3D4E5F6-A7B8-49C0-D1E2-F3A4B5C6D7E8" => AudioControlAction.Next,
            _ => (AudioControlAction?)null
        };
        if (action is { } audioAction)
        {
            // An action whose target role differs from this card's role is refused with false
            // instead of being forwarded to another component.
            if (AudioControlActions.TargetRole(audioAction) != role) return Task.FromResult(false);
            // The action is wrapped in a command bound to this card's component, so the inner
            // service never sees the raw id.
            return commands.ExecuteCommand(new AudioComponentCommand(component, audioAction), source);
        }

        // This id becomes a Like action only for music player cards; for other roles
        // and unknown ids the id is forwarded unchanged.
        return commandId == "22523037-47FC-40CC-AD5C-7E3936624379" && role == AudioComponentType.MusicPlayer
            ? commands.ExecuteCommand(new AudioComponentCommand(component, AudioControlAction.Like), source)
            : commands.ExecuteCommand(commandId, source);
    }
}

internal sealed class DesktopCardUtilities : IAudioComponentUtilitiesResolver<IImage>
{
    private readonly IFeatureManager features;

    public DesktopCardUtilities(IFeatureManager features) => this.features = features;

    public event Action<string>? OpenSettingsRequested;

    /// <summary>
    /// Iterator method, so active features are queried again each time the result is enumerated.
    /// </summary>
    public IEnumerable<IAudioComponentUtility<IImage>> GetUtilitiesFor(IAudioComponent audioComponent)
    {
        foreach (var provider in features.GetAllActiveFeatures().OfType<IProvideAudioComponentUtilities<IImage>>())
            foreach (var utility in provider.GetUtilitiesFor(audioComponent))
                yield return utility;

        // The settings utility is always yielded last, after every feature-provided utility.
        yield return new SettingsUtility(() =>
        {
            // Online music services show their own settings; every other component raises
            // OpenSettingsRequested with its id and leaves the handling to the subscriber.
            if (audioComponent is IOnlineMusicService)
                audioComponent.ShowSettings();
            else
                OpenSettingsRequested?.Invoke(audioComponent.Id);
        });
    }

    private sealed class SettingsUtility(Action open) : IAudioComponentUtility<IImage>
    {
        public string Title => "Device settings";
        public IconColorType IconColorType => IconColorType.White;
        public Action Invoke { get; } = open;
        // An equalizer, drawn as fader tracks with their handles.
        public IImage Icon { get; } = new DrawingImage(new GeometryDrawing
        {
            Brush = null,
            Pen = new Pen(Brushes.White, 1.5),
            Geometry = Geometry.Parse("M2,5 L18,5 M2,10 L18,10 M2,15 L18,15 M6,2 L6,8 M14,7 L14,13 M9,12 L9,18")
        });
    }
}

internal sealed class DesktopConnectionRecoveryPresentation(IServiceProvider services)
    : IConnectionRecoveryPresentation
{
    /// <summary>
    /// Keyed by ConnectionRecoveryState.ComponentId, so a component has at most one recovery card.
    /// </summary>
    private readonly Dictionary<string, ConnectionRecoveryViewModel> _cards = new();

    public event Action? Changed;
    public event Action<string>? OpenSettingsRequested;
    public ConnectionRecoveryViewModel? Find(string? id) => id is null ? null : _cards.GetValueOrDefault(id);

    public void ShowRecovery(IAudioComponent component, ConnectionRecoveryState state)
    {
        // An existing card is updated in place, so anything bound to it keeps the same instance.
        if (_cards.TryGetValue(state.ComponentId, out var card)) card.Update(state);
        else
        {
            // The id is copied to a local so each command's lambda keeps the id of the card it
            // belongs to.
            var id = state.ComponentId;
            _cards[id] = new ConnectionRecoveryViewModel(state,
                new UiCommand(() => services.GetRequiredService<ValsaNia.Features.ConnectionManagement.Services.IConnectionManager>().StartDiscoveryAsync(id), () => true),
                new UiCommand(() => services.GetRequiredService<ValsaNia.Features.ConnectionManagement.Services.IConnectionManager>().ReconnectAsync(id), () => true),
                new ActionCommand(() => OpenSettingsRequested?.Invoke(id)));
        }
        // Changed fires for both the update and the create path.
        Changed?.Invoke();
    }

    public void ClearRecovery(string componentId)
    {
        // Removing an id that has no card raises nothing.
        if (_cards.Remove(componentId)) Changed?.Invoke();
    }

    public async Task ShowAddressChangesAsync(
        IReadOnlyCollection<ValsaNia.Features.ConnectionManagement.Services.DeviceIpAddressChange> changes)
    {
        // Without a classic desktop lifetime and a visible main window to own the modal dialog,
        // the changes are not shown at all.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
            || lifetime.MainWindow is not { IsVisible: true } owner)
            return;

        // The dialog model is disposed once the awaited dialog closes.
        using var model = new ValsaNia.Features.ConnectionManagement.Controls.DeviceIpAddressChangedDialogViewModel(
            changes, services.GetRequiredService<IAudioComponentManager>(),
            services.GetRequiredService<ValsaNia.Contracts.Infrastructure.Notifications.INotificationService>());
        await new DeviceAddressChangesWindow { DataContext = model }.ShowDialog(owner);
    }
}
