/*
 * Shows an audio component's input sources as a selectable list, lets the user switch the active
 * source, and lets the user choose which sources appear and in what order. Attach resolves the
 * input-selection capability, loads the hidden ids from the visibility service and a JSON order
 * list from user settings, then reads the sources and the active id from the device. Every source
 * is kept in _allSources, and RefreshVisibleSources rebuilds InputSourceItems from it by applying
 * the custom order and dropping hidden ids. A successful selection command and an incoming
 * InputSelectionChangedNotification both reset IsSelected across all of _allSources.
 */
using ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Utilities;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace ValsaNia.Controls.AudioComponents.ControlCard.AmplifierControls;

public class AmplifierInputSourceControlViewModel : ControlCardControlViewModelBase, IControlCardControlViewModel,
    ValsaNia.Contracts.Infrastructure.Notifications.INotificationListner<InputSelectionChangedNotification>
{
    private readonly ValsaNia.Contracts.Features.ApplicationFeatures.IDispatcherService _dispatcherService;
    private readonly ValsaNia.Contracts.Features.AudioComponents.IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IUserSettings _userSettings;
    private readonly ICommandService _commandService;
    private readonly IInputSourceSelectionCommandFactory _commandFactory;
    private readonly IInputSourceVisibilityService _visibilityService;

    private IInputSelectionCapability? _inputSelectionCapability;
    private InputSourceItem? _selectedInputSource;
    /// <summary>
    /// Every source the device reported, hidden ones included; InputSourceItems holds the same
    /// instances, so setting IsSelected here also shows in the visible list.
    /// </summary>
    private readonly List<InputSourceItem> _allSources = [];
    /// <summary>
    /// Ids left out of InputSourceItems; the whole set is replaced on attach and after the options
    /// dialog is confirmed.
    /// </summary>
    private HashSet<string> _hiddenSourceIds = [];
    /// <summary>
    /// Preferred id order; an empty list means device order, and ids missing from it follow the
    /// ordered ones.
    /// </summary>
    private List<string> _sourceOrder = [];

    public ObservableCollection<InputSourceItem> InputSourceItems { get; } = new();

    public InputSourceItem? SelectedInputSource
    {
        get => _selectedInputSource;
        set => SetField(ref _selectedInputSource, value);
    }

    public System.Windows.Input.ICommand SelectInputSourceCommand { get; }
    public System.Windows.Input.ICommand OpenOptionsCommand { get; }

    public AmplifierInputSourceControlViewModel(
        ValsaNia.Contracts.Infrastructure.Notifications.INotificationService notificationService,
        ValsaNia.Contracts.Features.ApplicationFeatures.IDispatcherService dispatcherService,
        ValsaNia.Contracts.Features.AudioComponents.IAudioComponentCapabilitiesResolver capabilitiesProvider,
        IUserSettings userSettings,
        ICommandService commandService,
        IInputSourceSelectionCommandFactory commandFactory,
        IInputSourceVisibilityService visibilityService)
        : base(notificationService, dispatcherService, AudioComponentStatus.Connected)
    {
        _dispatcherService = dispatcherService;
        _capabilitiesProvider = capabilitiesProvider;
        _userSettings = userSettings;
        _commandService = commandService;
        _commandFactory = commandFactory;
        _visibilityService = visibilityService;

        SelectInputSourceCommand = new RelayCommand(OnSelectInputSource);
        // The options command can run only once at least one source has been loaded.
        OpenOptionsCommand = new RelayCommand(_ => OnOpenOptions(), _ => _allSources.Count > 0);
    }

    /// <summary>
    /// Null while nothing is attached, which makes LoadStringList return an empty list and
    /// SaveStringList do nothing; component id "amp1" gives "InputSources_amp1_SourceOrder".
    /// </summary>
    private string? SourceOrderSettingsKey =>
        AttachedAudioComponent is null
            ? null
            : $"InputSources_{AttachedAudioComponent.Id}_SourceOrder";

    public override async Task Attach(IAudioComponent audioComponent)
    {
        var capabilities = _capabilitiesProvider.GetCapabilitiesFor(audioComponent);
        // May be null; UpdateInputSources then returns early and UpdateVisibility collapses the
        // control.
        _inputSelectionCapability = capabilities.FindCapability<IInputSelectionCapability>();

        await base.Attach(audioComponent);

        _hiddenSourceIds = _visibilityService.GetHiddenSourceIds(audioComponent.Id);
        // The key is built from AttachedAudioComponent, so the order loads as empty if that is
        // null.
        _sourceOrder = LoadStringList(SourceOrderSettingsKey);

        await UpdateInputSources();
    }

    public override async Task Detach()
    {
        await base.Detach();
        // Clearing the capability makes an UpdateInputSources call that is still awaiting device
        // reads fail its reference check and drop its results.
        _inputSelectionCapability = null;
        _allSources.Clear();
        await _dispatcherService.InvokeAsync(() =>
        {
            InputSourceItems.Clear();
            SelectedInputSource = null;
        });
    }

    protected override async Task OnAudioComponentStatusChangedNotification(AudioComponentStatusChangedNotification notification)
    {
        await base.OnAudioComponentStatusChangedNotification(notification);

        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            await UpdateInputSources();
        }
    }

    private async Task UpdateInputSources()
    {
        if (_inputSelectionCapability is null || AttachedAudioComponent is null)
        {
            return;
        }

        if (AttachedAudioComponent.Status != AudioComponentStatus.Connected)
        {
            return;
        }

        // Captured before the awaits so the dispatcher callback can compare them with the current
        // fields.
        var capability = _inputSelectionCapability;
        var component = AttachedAudioComponent;
        var sources = await capability.GetInputSources();
        var activeSourceId = await capability.GetActiveInputSourceId();

        await _dispatcherService.InvokeAsync(() =>
        {
            // A detach or a switch during the reads leaves these sources belonging to the old device.
            if (!ReferenceEquals(component, AttachedAudioComponent) ||
                !ReferenceEquals(capability, _inputSelectionCapability))
            {
                return;
            }

            // New items are built on every load, so items from an earlier load stay in neither
            // list.
            _allSources.Clear();
            foreach (var source in sources)
            {
                _allSources.Add(new InputSourceItem
                {
                    Id = source.Id,
                    Name = source.Name,
                    IsSelected = source.Id == activeSourceId
                });
            }

            RefreshVisibleSources();
        });
    }

    private void RefreshVisibleSources()
    {
        InputSourceItems.Clear();
        // Selection is rebuilt from the visible items only; if the active source is hidden,
        // SelectedInputSource stays null.
        SelectedInputSource = null;

        foreach (var source in ApplyCustomOrder().Where(s => !_hiddenSourceIds.Contains(s.Id)))
        {
            InputSourceItems.Add(source);
            if (source.IsSelected)
            {
                SelectedInputSource = source;
            }
        }
    }

    private IEnumerable<InputSourceItem> ApplyCustomOrder()
    {
        // Example: sources A, B, C, D with order [C, X, A] give C, A, then B and D in device
        // order; X matches nothing and is skipped.
        if (_sourceOrder.Count == 0)
        {
            return _allSources;
        }

        var unordered = _allSources.ToDictionary(s => s.Id);
        var ordered = new List<InputSourceItem>(_allSources.Count);

        foreach (var id in _sourceOrder)
        {
            // Remove takes each source out once, so a repeated id in _sourceOrder adds nothing a
            // second time.
            if (unordered.Remove(id, out var source))
            {
                ordered.Add(source);
            }
        }

        // Sources still in the dictionary were not named in the order and keep their device order.
        ordered.AddRange(_allSources.Where(s => unordered.ContainsKey(s.Id)));
        return ordered;
    }

    private async void OnSelectInputSource(object? parameter)
    {
        if (parameter is not InputSourceItem selectedItem || _inputSelectionCapability is null || AttachedAudioComponent is null)
        {
            return;
        }

        // IsPending stays set while the command runs; the finally block clears it even if the
        // command throws.
        selectedItem.IsPending = true;

        try
        {
            var command = _commandFactory.CreateSelectCommand(AttachedAudioComponent, selectedItem.Id, selectedItem.Name);
            // A true result applies the selection locally, and a false result shakes the item
            // without changing the selection.
            var result = await _commandService.ExecuteCommand<ICommand>(command);

            if (result)
            {
                foreach (var source in _allSources)
                {
                    // Runs over _allSources, so hidden sources are deselected too.
                    source.IsSelected = source.Id == selectedItem.Id;
                }
                SelectedInputSource = selectedItem;
            }
            else
            {
                selectedItem.RequestShake();
            }
        }
        finally
        {
            selectedItem.IsPending = false;
        }
    }

    private void OnOpenOptions()
    {
        if (AttachedAudioComponent is null)
        {
            return;
        }

        // The dialog lists every source, hidden ones included, in the current order, each with a
        // flag showing whether it is visible.
        var items = ApplyCustomOrder()
            .Select(s => new ListCustomizationItem(s.Id, s.Name, !_hiddenSourceIds.Contains(s.Id)))
            .ToList();

        var dialog = new ListCustomizationDialog(
            "Configure Input Sources",
            "Choose which input sources to show and adjust their order.",
            items);

        // Only a true result applies changes; cancelling or closing leaves the order and hidden
        // set unchanged.
        if (dialog.ShowDialogWithOwner() != true)
        {
            return;
        }

        // The order saved is the full dialog order, and the hidden set is every item left
        // unchecked.
        _sourceOrder = dialog.Items.Select(i => i.Key).ToList();
        _hiddenSourceIds = dialog.Items.Where(i => !i.IsVisible).Select(i => i.Key).ToHashSet();

        // Hidden ids are stored through the visibility service, and the order is stored in user
        // settings as a JSON string array.
        _visibilityService.SetHiddenSourceIds(AttachedAudioComponent.Id, _hiddenSourceIds);
        SaveStringList(SourceOrderSettingsKey, _sourceOrder);

        RefreshVisibleSources();
    }

    /// <summary>
    /// A null key, a missing or empty value, malformed JSON and a JSON null all yield an empty
    /// list.
    /// </summary>
    private List<string> LoadStringList(string? key)
    {
        var json = key is null ? null : _userSettings.GetValue(key);
        if (string.IsNullOrEmpty(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void SaveStringList(string? key, List<string> values)
    {
        if (key is null)
        {
            return;
        }

        _userSettings.SetValue(key, JsonSerializer.Serialize(values));
    }

    public Task HandleNotification(InputSelectionChangedNotification notification)
    {
        // Notifications for other components are ignored.
        if (AttachedAudioComponentId != notification.AudioComponentId)
        {
            return Task.CompletedTask;
        }

        foreach (var source in _allSources)
        {
            source.IsSelected = source.Id == notification.NewInputSourceId;
        }

        // Taken only from visible items, so this is null when the new source is hidden or not in
        // the list.
        SelectedInputSource = InputSourceItems.FirstOrDefault(i => i.IsSelected);
        return Task.CompletedTask;
    }

    protected override void UpdateVisibility()
    {
        // With no input-selection capability the control is collapsed whatever the base rules
        // would decide.
        if (_inputSelectionCapability is null)
        {
            Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        base.UpdateVisibility();
    }
}
