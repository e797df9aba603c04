/*
 * Backs a control card that lets the user pick an amplifier's input source. Attach resolves the
 * component's input-selection capability and loads the hidden source ids and saved order. It then
 * reads the sources and the active id from the device and rebuilds the lists on the dispatcher.
 * _allSources keeps every source, while InputCardState.Create applies the order and hidden ids;
 * RefreshVisibleSources copies that result into InputSourceItems and Card. A successful select
 * command, or an InputSelectionChangedNotification for the same component, moves the IsSelected
 * flags. The options dialog edits order and visibility and saves both under the component id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Mac.Controls.Commands;
using ValsaNia.Presentation.ControlCards;
using ICommand = System.Windows.Input.ICommand;

namespace ValsaNia.Mac.Controls.AudioComponents.ControlCard.AmplifierControls;

public class AmplifierInputSourceControlViewModel : ControlCardControlViewModelBase,
    IControlCardControlViewModel,
    INotificationListner<InputSelectionChangedNotification>
{
    #region Bindable Properties

    /// <summary>
    /// Points at the visible item whose IsSelected is true, so it is null when the active source is
    /// hidden or no source is active.
    /// </summary>
    private InputSourceItem? _selectedInputSource;

    public InputSourceItem? SelectedInputSource
    {
        get => _selectedInputSource;
        set => SetField(ref _selectedInputSource, value);
    }

    public ICommand SelectInputSourceCommand { get; }
    public ICommand OpenOptionsCommand { get; }
    public InputCardViewModel Card { get; }

    #endregion

    private readonly IDispatcherService _dispatcherService;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesProvider;
    private readonly IUserSettings _userSettings;
    private readonly ICommandService _commandService;
    private readonly IInputSourceSelectionCommandFactory _commandFactory;
    private readonly IInputSourceVisibilityService _visibilityService;

    private IInputSelectionCapability? _inputSelectionCapability;

    public ObservableCollection<InputSourceItem> InputSourceItems { get; } = [];
    /// <summary>
    /// Holds every source, hidden ones included, while InputSourceItems holds only the visible ones
    /// in display order; both share the same item instances, so an IsSelected change shows in each.
    /// </summary>
    private readonly List<InputSourceItem> _allSources = [];

    private HashSet<string> _hiddenSourceIds = [];
    private List<string> _sourceOrder = [];

    /// <summary>
    /// Null until a component is attached; for a component with Id "amp1" the key is
    /// "InputSources_amp1_SourceOrder".
    /// </summary>
    private string? SourceOrderSettingsKey =>
        AttachedAudioComponent == null ? null : $"InputSources_{AttachedAudioComponent.Id}_SourceOrder";

    public AmplifierInputSourceControlViewModel(
        INotificationService notificationService,
        IDispatcherService dispatcherService,
        IAudioComponentCapabilitiesResolver capabilitiesProvider,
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
        // An item whose command is still in flight has IsPending set and cannot be chosen again
        // until it finishes.
        SelectInputSourceCommand = new RelayCommand(OnSelectInputSource, item => CanInteract && item is InputSourceItem { IsPending: false });
        // The lambdas run only after Card is assigned. If the card's chosen input is hidden,
        // FirstOrDefault yields null and OnSelectInputSource returns at its type check.
        Card = new InputCardViewModel(new RelayCommand(
            _ => OnSelectInputSource(InputSourceItems.FirstOrDefault(item => item.Id == Card?.SelectedInput?.Id)),
            _ => Card?.State.CanSelect == true && Card.SelectedInput != null));
        OpenOptionsCommand = new RelayCommand(
            _ => OnOpenOptions(),
            _ => _allSources.Count > 0);
    }

    public override async Task Attach(IAudioComponent audioComponent)
    {
        _inputSelectionCapability = _capabilitiesProvider.GetCapabilitiesFor(audioComponent).FindCapability<IInputSelectionCapability>();
        await base.Attach(audioComponent);
        // Hidden ids and order are loaded before UpdateInputSources so the first rebuild already
        // applies them.
        _hiddenSourceIds = _visibilityService.GetHiddenSourceIds(audioComponent.Id);
        _sourceOrder = LoadStringList(SourceOrderSettingsKey);
        // Returns early while the component is not connected; the status-change handler below
        // repeats the load once it connects.
        await UpdateInputSources();
    }

    public override async Task Detach()
    {
        await base.Detach();
        _inputSelectionCapability = null;
        _allSources.Clear();
        await _dispatcherService.InvokeAsync(() =>
        {
            InputSourceItems.Clear();
            SelectedInputSource = null;
            // Resets the card to an empty, uncontrollable state and drops any kept selection,
            // since preserveSelection is false.
            Card.Apply(InputCardState.Create([], activeId: null, canControl: false), preserveSelection: false);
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
        // Without a capability or a connected component there is nothing to read, so the current
        // lists stay as they are.
        if (_inputSelectionCapability == null) return;
        if (AttachedAudioComponent == null) return;
        if (AttachedAudioComponent.Status != AudioComponentStatus.Connected) return;

        // Locals keep the pair that was read so the dispatcher callback can compare them with the
        // current fields after the awaits.
        var capability = _inputSelectionCapability;
        var component = AttachedAudioComponent;
        var sources = await capability.GetInputSources();
        var activeSourceId = await capability.GetActiveInputSourceId();

        await _dispatcherService.InvokeAsync(() =>
        {
            // A detach or a switch during the reads leaves these sources belonging to the old device.
            if (!ReferenceEquals(component, AttachedAudioComponent) ||
                !ReferenceEquals(capability, _inputSelectionCapability)) return;
            _allSources.Clear();
            foreach (var source in sources)
            {
                // Marks the item whose Id equals the active id; with sources A, B, C and active id
                // "B", only B gets IsSelected.
                _allSources.Add(new InputSourceItem
                {
                    Id = source.Id, Name = source.Name, IsSelected = source.Id == activeSourceId
                });
            }

            RefreshVisibleSources();
        });
    }

    private void UpdateCardState()
    {
        // Null when no source is selected, which gives the card no active entry.
        var activeSourceId = _allSources.FirstOrDefault(item => item.IsSelected)?.Id;
        var choices = _allSources.Select(item => new InputCardItem(item.Id, item.Name));
        // The card can be controlled only while the component is connected; preserveSelection
        // keeps the user's pending choice on the card across refreshes.
        Card.Apply(InputCardState.Create(
            choices,
            activeSourceId,
            AttachedAudioComponent?.Status == AudioComponentStatus.Connected,
            _sourceOrder,
            _hiddenSourceIds), preserveSelection: true);
    }

    private void RefreshVisibleSources()
    {
        // Must run first, because the loop below reads the ordered and filtered inputs from
        // Card.State.
        UpdateCardState();
        InputSourceItems.Clear();
        SelectedInputSource = null;
        foreach (var choice in Card.State.Inputs)
        {
            // The card's choices were built from _allSources, so each id looked up here comes from
            // that list.
            var item = _allSources.First(source => source.Id == choice.Id);
            InputSourceItems.Add(item);
            if (item.IsSelected) SelectedInputSource = item;
        }
    }

    /// <summary>
    /// Passes no hidden ids, so all sources come back in the saved order; the dialog needs the
    /// hidden ones too so they can be shown again.
    /// </summary>
    private IEnumerable<InputSourceItem> ApplyCustomOrder() =>
        InputCardState.Create(
                _allSources.Select(item => new InputCardItem(item.Id, item.Name)),
                _allSources.FirstOrDefault(item => item.IsSelected)?.Id,
                true,
                _sourceOrder)
            .Inputs
            .Select(item => _allSources.First(source => source.Id == item.Id));

    private async void OnSelectInputSource(object? parameter)
    {
        if (!CanInteract) return;
        if (parameter is not InputSourceItem selectedItem) return;
        if (_inputSelectionCapability == null) return;
        if (AttachedAudioComponent == null) return;

        var component = AttachedAudioComponent;
        // Set before awaiting so the command's can-execute rejects this item while the device call
        // runs.
        selectedItem.IsPending = true;
        try
        {
            var command = _commandFactory.CreateSelectCommand(component, selectedItem.Id, selectedItem.Name);
            var success = await _commandService.ExecuteCommand(command);
            // If the component was switched or detached during the command, the result belongs to
            // the old device and is dropped.
            if (!ReferenceEquals(component, AttachedAudioComponent)) return;

            if (success)
            {
                // Leaves exactly one item marked, the chosen one, across hidden and visible
                // sources.
                foreach (var source in _allSources)
                    source.IsSelected = source.Id == selectedItem.Id;
                SelectedInputSource = selectedItem;
                UpdateCardState();
            }
            else
            {
                // On failure the previous selection stays and the item only gets a visual shake.
                selectedItem.RequestShake();
            }
        }
        finally
        {
            // Cleared in finally so a thrown command does not leave the item locked as pending.
            selectedItem.IsPending = false;
        }
    }

    private async void OnOpenOptions()
    {
        var component = AttachedAudioComponent;
        if (component == null) return;

        var items = ApplyCustomOrder()
            .Select(s => new ListCustomizationItem(s.Id, s.Name, !_hiddenSourceIds.Contains(s.Id)))
            .ToList();
        var dialog = new ListCustomizationDialog(
            "Configure Input Sources",
            "Choose which input sources to show and adjust their order.",
            items);

        var result = await dialog.ShowDialogWithOwnerAsync();
        // Any result other than true, such as cancel or close, leaves order and visibility
        // unchanged.
        if (result != true) return;
        if (!ReferenceEquals(component, AttachedAudioComponent)) return;

        // The dialog lists every source, so the saved order also covers hidden ones and their
        // position survives when they are shown again.
        _sourceOrder = dialog.Items.Select(i => i.Key).ToList();
        _hiddenSourceIds = dialog.Items.Where(i => !i.IsVisible).Select(i => i.Key).ToHashSet();
        _visibilityService.SetHiddenSourceIds(component.Id, _hiddenSourceIds);
        SaveStringList(SourceOrderSettingsKey, _sourceOrder);
        RefreshVisibleSources();
    }

    private List<string> LoadStringList(string? key)
    {
        var json = key == null ? null : _userSettings.GetValue(key);
        // No key, no stored value or an empty value gives an empty list, which leaves the device
        // order in place.
        if (string.IsNullOrEmpty(json)) return [];
        // Malformed JSON and a stored "null" both fall back to an empty list instead of failing
        // the attach.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }

    private void SaveStringList(string? key, List<string> values)
    {
        if (key == null) return;
        _userSettings.SetValue(key, JsonSerializer.Serialize(values));
    }

    /// <summary>
    /// Notifications for other components are ignored; the flags are updated on the dispatcher
    /// because the bound items change.
    /// </summary>
    public Task HandleNotification(InputSelectionChangedNotification notification) =>
        AttachedAudioComponentId != notification.AudioComponentId
            ? Task.CompletedTask
            : _dispatcherService.InvokeAsync(() =>
            {
                foreach (var item in _allSources)
                {
                    item.IsSelected = item.Id == notification.NewInputSourceId;
                }
                // Searches only visible items, so the selection is null when the newly active
                // source is hidden.
                SelectedInputSource = InputSourceItems.FirstOrDefault(item => item.IsSelected);
                UpdateCardState();
            });

    protected override void UpdateVisibility()
    {
        // A component without input selection always hides this control, whatever the base rules
        // would decide.
        if (_inputSelectionCapability == null)
        {
            Visibility = false;
            return;
        }

        base.UpdateVisibility();
    }
}
