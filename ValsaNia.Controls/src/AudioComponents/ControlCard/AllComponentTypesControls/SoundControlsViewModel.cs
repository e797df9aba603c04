using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Extensions.Logging;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.SoundControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AllComponentTypesControls;

/// <summary>
/// The card's sound-control section (SoundControls) for one component type: the rows of the component's ISoundControlCapability
/// (range, choice, toggle; toggles first, then in the device's order), read while the component is connected and again on
/// SoundControlsChangedNotification. An edit is sent as a set-value or set-choice command; the edited row then takes the
/// device's value again. A failed read or edit locks the rows and shows a notice until the next successful read.
/// (The WPF form of the desktop's SoundControlsViewModel, without its order/hide dialog.)
/// </summary>
public sealed class SoundControlsViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel,
    INotificationListner<SoundControlsChangedNotification>
{
    private readonly IDispatcherService _dispatcher;
    private readonly IAudioComponentCapabilitiesResolver _resolver;
    private readonly AudioComponentType _componentType;
    private readonly ILogger<SoundControlsViewModel> _logger;
    private readonly ICommandService _commands;
    private readonly ISoundControlCommandFactory _commandFactory;
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private ISoundControlCapability? _capability;
    /// <summary>One per connected period; a read or edit started under an older one writes nothing.</summary>
    private CancellationTokenSource? _lifetime;

    public ObservableCollection<SoundControlItemViewModel> Controls { get; } = [];

    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public SoundControlsViewModel(INotificationService notifications, IDispatcherService dispatcher, IAudioComponentCapabilitiesResolver resolver,
        AudioComponentType componentType, ILogger<SoundControlsViewModel> logger, ICommandService commands, ISoundControlCommandFactory commandFactory)
        : base(notifications, dispatcher, AudioComponentStatus.Connected)
    {
        _dispatcher = dispatcher;
        _resolver = resolver;
        _componentType = componentType;
        _logger = logger;
        _commands = commands;
        _commandFactory = commandFactory;
    }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        Stop();
        await _dispatcher.InvokeAsync(ClearControls);
        _capability = _resolver.GetCapabilitiesFor(audioComponent).OfType<ISoundControlCapability>()
            .FirstOrDefault(capability => capability.ComponentType == _componentType);
        await base.Attach(audioComponent);
        await Start();
    }

    public override async Task Detach()
    {
        Stop();
        _capability = null;
        await base.Detach();
        await _dispatcher.InvokeAsync(ClearControls);
        UpdateVisibility();
    }

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        Stop();
        await _dispatcher.InvokeAsync(ClearControls);
        UpdateVisibility();
        if (notification.NewStatus == AudioComponentStatus.Connected)
            await Start();
    }

    public Task HandleNotification(SoundControlsChangedNotification notification) =>
        notification.AudioComponent.Id == AttachedAudioComponentId && notification.ComponentType == _componentType
            ? Refresh(null)
            : Task.CompletedTask;

    protected override void UpdateVisibility()
    {
        // Also shown while a notice is up, so it can be read.
        Visibility = AttachedAudioComponent?.Status == AudioComponentStatus.Connected && (Controls.Count > 0 || ErrorMessage.Length > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private Task Start()
    {
        if (_capability is null || AttachedAudioComponent?.Status != AudioComponentStatus.Connected)
            return Task.CompletedTask;
        _lifetime = new CancellationTokenSource();
        return Refresh(null);
    }

    private void Stop()
    {
        var lifetime = Interlocked.Exchange(ref _lifetime, null);
        lifetime?.Cancel();
        lifetime?.Dispose();
    }

    private void ClearControls()
    {
        foreach (var row in Controls)
            row.SetCanEdit(false);
        Controls.Clear();
        ErrorMessage = string.Empty;
    }

    /// <param name="applied">The edit just confirmed by the device: its row drops the edit and takes the device's value.</param>
    private async Task Refresh(Edit? applied)
    {
        var lifetime = _lifetime;
        var capability = _capability;
        if (lifetime is null || capability is null)
            return;
        var token = lifetime.Token;
        var entered = false;
        try
        {
            // Reads one at a time, so two refreshes cannot interleave their row updates.
            await _readGate.WaitAsync(token);
            entered = true;
            var controls = await capability.GetSoundControls(token);
            await _dispatcher.InvokeAsync(() =>
            {
                if (!ReferenceEquals(_lifetime, lifetime) || token.IsCancellationRequested)
                    return;
                // After a failure every row takes the device's value.
                UpdateControls(controls, applied, discardEdits: ErrorMessage.Length > 0);
                ErrorMessage = string.Empty;
                UpdateVisibility();
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_lifetime, lifetime) && ErrorMessage.Length == 0)
                _logger.LogWarning(ex, "Could not read sound controls for {AudioComponentId}", AttachedAudioComponentId);
            await ShowError(lifetime, "Could not read sound settings. Waiting for the device to update.");
        }
        finally
        {
            if (entered)
                _readGate.Release();
        }
    }

    /// <summary>Called by a row when the user changes it.</summary>
    private void Apply(SoundControlItemViewModel item)
    {
        var lifetime = _lifetime;
        var component = AttachedAudioComponent;
        if (component?.Status != AudioComponentStatus.Connected || lifetime is null || lifetime.IsCancellationRequested ||
            !Controls.Contains(item) || !item.IsEnabled || ErrorMessage.Length > 0)
            return;
        // The value and version are taken now, so a newer edit made while this one runs is recognised.
        _ = Apply(lifetime, component, new Edit(item, item.Value, item.EditVersion, item.IsChoice ? item.SelectedOptionId : null));
    }

    private async Task Apply(CancellationTokenSource lifetime, IAudioComponent component, Edit edit)
    {
        var token = lifetime.Token;
        try
        {
            var command = edit.OptionId is { } optionId
                ? _commandFactory.CreateSetChoiceCommand(component, _componentType, edit.Item.Id, optionId, token)
                : _commandFactory.CreateSetValueCommand(component, _componentType, edit.Item.Id, edit.Value, token);
            var done = await _commands.ExecuteCommand(command, CommandInvocationSource.UserInterface);
            // A newer edit of the row refreshes on its own completion.
            if (!ReferenceEquals(_lifetime, lifetime) || token.IsCancellationRequested || edit.Version != edit.Item.EditVersion)
                return;
            if (done)
                await Refresh(edit);
            else
                await ShowError(lifetime, "Could not apply the sound setting. Waiting for the device to update.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (ReferenceEquals(_lifetime, lifetime))
                _logger.LogWarning(ex, "Could not apply sound control {SoundControlId} for {AudioComponentId}", edit.Item.Id, component.Id);
            await ShowError(lifetime, "Could not apply the sound setting. Waiting for the device to update.");
        }
    }

    private Task ShowError(CancellationTokenSource lifetime, string message) => _dispatcher.InvokeAsync(() =>
    {
        if (!ReferenceEquals(_lifetime, lifetime))
            return;
        ErrorMessage = message;
        foreach (var row in Controls)
            row.SetCanEdit(false);
        UpdateVisibility();
    });

    private void UpdateControls(IReadOnlyList<SoundControl> controls, Edit? applied, bool discardEdits)
    {
        // Rows the device no longer reports are locked, so a held reference sends nothing.
        foreach (var row in Controls.Where(row => controls.All(control => control.Id != row.Id)).ToArray())
        {
            row.SetCanEdit(false);
            Controls.Remove(row);
        }
        var ordered = controls.OrderBy(control => control.Kind == SoundControlKind.Toggle ? 0 : 1).ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var control = ordered[index];
            var current = Controls.FirstOrDefault(row => row.Id == control.Id);
            if (current is null)
            {
                current = new SoundControlItemViewModel(control, Apply);
                Controls.Insert(index, current);
            }
            else
            {
                current.Update(control, discardEdits || (ReferenceEquals(applied?.Item, current) && applied!.Version == current.EditVersion));
                Controls.Move(Controls.IndexOf(current), index);
            }
            current.SetCanEdit(true);
        }
    }

    private sealed record Edit(SoundControlItemViewModel Item, double Value, long Version, string? OptionId);
}
