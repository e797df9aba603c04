/*
 * Drives a selection side panel: it turns what is picked on the canvas (device nodes, a room, a
 * connection or a device link) into a panel mode, labels, a licensing notice for view-only devices
 * and a list of feature-supplied control views. Each Update* method first resets the state that
 * the other kinds of selection use, then starts RefreshSelectionControlsAsync without awaiting it.
 * That method detaches the previous control view models, clears the UI collections through the
 * dispatcher and builds new controls, ordered by a per-user saved order. When exactly two
 * controllable components share a link technology, ToggleLinkCommand can link or unlink them.
 * Actions that need the owner, such as removing devices, deleting a room or storing a device, are
 * raised as events, and ReportStoreDeviceFailure reports a store failure back.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Controls;
using ValsaNia.Controls.AudioComponents.MultiComponent;
using ValsaNia.Controls.Commands;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public sealed class SelectionPanelViewModel : BaseViewModel
{
    /// <summary>
    /// User-settings key whose value is a comma-separated list of control keys in the user's
    /// preferred order.
    /// </summary>
    private const string SelectionControlOrderSettingsKey = "SystemOverview_SelectionControlOrder";

    private readonly IFeatureManager _featureManager;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IDispatcherService _dispatcherService;
    private readonly IDeviceLinkService _deviceLinkService;
    private readonly IUserSettings _userSettings;
    private readonly IDeviceControlEntitlementService _controlEntitlement;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IUsageTelemetry? _usageTelemetry;

    /// <summary>
    /// View models of the controls now shown; each was attached to the selected components and is
    /// detached before the next set replaces it.
    /// </summary>
    private readonly List<IMultiComponentPanelControlViewModel> _activeControlVms = [];
    /// <summary>
    /// Control keys kept index-for-index with SelectionControls, so a drag from position i refers
    /// to the key at index i; both lists are changed together inside dispatcher calls.
    /// </summary>
    private readonly List<string> _currentControlKeys = [];
    /// <summary>
    /// Remembered order of control keys, including keys whose controls are not currently shown;
    /// loaded once in the constructor and replaced on each committed move.
    /// </summary>
    private List<string> _savedControlOrder;
    private string _label = "No devices selected";
    private string _subLabel = "Click a device node to inspect it, or drag to select multiple.";
    private SelectionPanelMode _mode = SelectionPanelMode.Empty;
    private RoomViewModel? _selectedRoom;
    private bool _isRoomPropertiesExpanded;
    private IConnectionInspectorViewModel? _selectedConnection;
    private bool _showCrossEcosystemWarning;
    private int _selectedCount;
    private bool _hasViewOnlyDevices;
    private string _viewOnlyNoticeTitle = "";
    private string _viewOnlyNoticeText = "";
    /// <summary>
    /// The one view-only device that StoreSelectedDeviceCommand would ask the owner to store; null
    /// unless exactly one view-only device is selected and the license allows another stored
    /// device.
    /// </summary>
    private DeviceNodeViewModel? _storeCandidate;
    private bool _canStoreSelectedDevice;
    private bool _showUpgradeOptionsLink;
    private string? _storeDeviceErrorMessage;
    private bool _isDeviceListExpanded;

    /// <summary>
    /// One option per palette color; RefreshRoomColorSelection marks the option matching the
    /// selected room's color.
    /// </summary>
    public ObservableCollection<RoomColorOptionViewModel> RoomColorOptions { get; } =
        new(RoomViewModel.Palette.Select(static color => new RoomColorOptionViewModel(color)));

    public ObservableCollection<DeviceNodeViewModel> SelectedDevices { get; } = [];

    public ManualNodePropertiesViewModel ManualNodeProperties { get; } = new();

    public NodePortsPropertiesViewModel PortProperties { get; } = new();

    public ObservableCollection<UserControl> SelectionControls { get; } = [];

    public event EventHandler<DeviceNodeViewModel>? DeviceRemoveRequested;

    public SelectionPanelMode Mode
    {
        get => _mode;
        private set
        {
            // HasSelection depends on Mode, so it is re-announced only when Mode actually changes.
            if (SetField(ref _mode, value))
                OnPropertyChanged(nameof(HasSelection));
        }
    }

    /// <summary>
    /// A selected room counts even while devices or a connection set the mode, so this is false
    /// only when the mode is Empty and no room is selected.
    /// </summary>
    public bool HasSelection => Mode != SelectionPanelMode.Empty || SelectedRoom is not null;

    public string Label { get => _label; private set => SetField(ref _label, value); }

    public string SubLabel { get => _subLabel; private set => SetField(ref _subLabel, value); }

    public RoomViewModel? SelectedRoom
    {
        get => _selectedRoom;
        private set
        {
            // An unchanged room returns early; a new room collapses the properties section and
            // re-marks the matching color option.
            if (!SetField(ref _selectedRoom, value))
                return;

            OnPropertyChanged(nameof(HasSelectedRoom));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedRoomName));
            OnPropertyChanged(nameof(RoomPropertiesHeader));
            IsRoomPropertiesExpanded = false;
            RefreshRoomColorSelection();
        }
    }

    public bool HasSelectedRoom => SelectedRoom is not null;

    public string SelectedRoomName
    {
        get => SelectedRoom?.Name ?? "";
        set
        {
            // Renaming requires a selected room. The value is trimmed, so "  Den " is stored as
            // "Den"; a blank value keeps the old name and re-raises the notification so a bound
            // editor shows the stored name again.
            if (SelectedRoom is null)
                return;

            var name = value.Trim();
            if (string.IsNullOrEmpty(name))
            {
                OnPropertyChanged(nameof(SelectedRoomName));
                return;
            }

            if (SelectedRoom.Name == name)
                return;

            // Only a real change reaches the owner through RoomChanged.
            SelectedRoom.Name = name;
            OnPropertyChanged(nameof(SelectedRoomName));
            OnPropertyChanged(nameof(RoomPropertiesHeader));
            RoomChanged?.Invoke(this, SelectedRoom);
        }
    }

    public string RoomPropertiesHeader => $"{SelectedRoomName} properties";

    public bool IsRoomPropertiesExpanded
    {
        get => _isRoomPropertiesExpanded;
        set => SetField(ref _isRoomPropertiesExpanded, value);
    }

    public IConnectionInspectorViewModel? SelectedConnection
    {
        get => _selectedConnection;
        private set => SetField(ref _selectedConnection, value);
    }

    public bool ShowCrossEcosystemWarning
    {
        get => _showCrossEcosystemWarning;
        private set => SetField(ref _showCrossEcosystemWarning, value);
    }

    public int SelectedCount
    {
        get => _selectedCount;
        private set => SetField(ref _selectedCount, value);
    }

    public bool HasViewOnlyDevices
    {
        get => _hasViewOnlyDevices;
        private set => SetField(ref _hasViewOnlyDevices, value);
    }

    public string ViewOnlyNoticeTitle
    {
        get => _viewOnlyNoticeTitle;
        private set => SetField(ref _viewOnlyNoticeTitle, value);
    }

    public string ViewOnlyNoticeText
    {
        get => _viewOnlyNoticeText;
        private set => SetField(ref _viewOnlyNoticeText, value);
    }

    public bool CanStoreSelectedDevice
    {
        get => _canStoreSelectedDevice;
        private set => SetField(ref _canStoreSelectedDevice, value);
    }

    public bool ShowUpgradeOptionsLink
    {
        get => _showUpgradeOptionsLink;
        private set => SetField(ref _showUpgradeOptionsLink, value);
    }

    public string? StoreDeviceErrorMessage
    {
        get => _storeDeviceErrorMessage;
        private set
        {
            if (SetField(ref _storeDeviceErrorMessage, value))
                OnPropertyChanged(nameof(HasStoreDeviceError));
        }
    }

    /// <summary>
    /// Reads the field directly, so an empty message counts as no error, the same as null.
    /// </summary>
    public bool HasStoreDeviceError => !string.IsNullOrEmpty(_storeDeviceErrorMessage);

    public event EventHandler? LinksChanged;

    public event EventHandler<RoomViewModel>? RoomChanged;

    public event EventHandler<RoomViewModel>? RoomDeleteRequested;

    public event EventHandler? SelectedComponentsRemoveRequested;

    public event EventHandler<DeviceNodeViewModel>? StoreDeviceRequested;

    public bool IsDeviceListExpanded
    {
        get => _isDeviceListExpanded;
        set => SetField(ref _isDeviceListExpanded, value);
    }

    public ICommand ToggleDeviceListCommand { get; }

    public ICommand RemoveDeviceCommand { get; }

    public ICommand ToggleLinkCommand { get; }

    public ICommand SelectRoomColorCommand { get; }

    public ICommand ToggleRoomPropertiesCommand { get; }

    public ICommand DeleteRoomCommand { get; }

    public ICommand RemoveSelectedComponentsCommand { get; }

    public ICommand OpenUpgradeOptionsCommand { get; }

    public ICommand StoreSelectedDeviceCommand { get; }

    public SelectionPanelViewModel(
        IFeatureManager featureManager,
        IAudioComponentManager audioComponentManager,
        IDispatcherService dispatcherService,
        IDeviceLinkService deviceLinkService,
        IUserSettings userSettings,
        IDeviceControlEntitlementService controlEntitlement,
        IExternalUrlService externalUrlService,
        IUsageTelemetry? usageTelemetry = null)
    {
        // The optional telemetry may be null; every use below goes through a null-conditional
        // call.
        _featureManager = featureManager;
        _audioComponentManager = audioComponentManager;
        _dispatcherService = dispatcherService;
        _deviceLinkService = deviceLinkService;
        _userSettings = userSettings;
        _controlEntitlement = controlEntitlement;
        _externalUrlService = externalUrlService;
        _usageTelemetry = usageTelemetry;
        // The saved order is loaded before any selection arrives, so the first control ranking
        // already uses it.
        _savedControlOrder = LoadSelectionControlOrder();
        ToggleDeviceListCommand = new RelayCommand(_ => IsDeviceListExpanded = !IsDeviceListExpanded);
        RemoveDeviceCommand = new RelayCommand(param =>
        {
            if (param is DeviceNodeViewModel node)
                DeviceRemoveRequested?.Invoke(this, node);
        });
        // ToggleLinkAsync is started and not awaited; the command can execute only while
        // CanManageLink is true.
        ToggleLinkCommand = new RelayCommand(_ => _ = ToggleLinkAsync(), _ => CanManageLink);
        ToggleRoomPropertiesCommand = new RelayCommand(_ => IsRoomPropertiesExpanded = !IsRoomPropertiesExpanded);
        SelectRoomColorCommand = new RelayCommand(param =>
        {
            // Ignored without a selected room or with a parameter that is not a color option;
            // after recoloring, the option marks are refreshed and the owner is notified.
            if (SelectedRoom is null || param is not RoomColorOptionViewModel option)
                return;

            SelectedRoom.ColorHex = option.ColorHex;
            RefreshRoomColorSelection();
            RoomChanged?.Invoke(this, SelectedRoom);
        });
        DeleteRoomCommand = new RelayCommand(_ =>
        {
            if (SelectedRoom is not null)
                RoomDeleteRequested?.Invoke(this, SelectedRoom);
        });
        RemoveSelectedComponentsCommand = new RelayCommand(_ =>
        {
            // Raised only when at least one device node is selected; connection selections set
            // SelectedCount to 0.
            if (SelectedCount > 0)
                SelectedComponentsRemoveRequested?.Invoke(this, EventArgs.Empty);
        });
        OpenUpgradeOptionsCommand = new RelayCommand(_ => _externalUrlService.OpenUrl("https://pricing.example/pricing", "system_overview_upgrade"));
        StoreSelectedDeviceCommand = new RelayCommand(_ =>
        {
            if (_storeCandidate is null)
                return;

            // Any earlier error is cleared first; if the owner's store attempt fails, it reports
            // back through ReportStoreDeviceFailure.
            StoreDeviceErrorMessage = null;
            StoreDeviceRequested?.Invoke(this, _storeCandidate);
        });
    }

    internal void ReportStoreDeviceFailure(string? message)
    {
        // The message is set through the dispatcher, so callers may report from any thread; null
        // clears the error.
        _dispatcherService.Invoke(() => StoreDeviceErrorMessage = message);
    }

    public void UpdateSelection(IReadOnlyList<DeviceNodeViewModel> selected)
    {
        // A device selection replaces any connection. Manual-node properties receive the node only
        // for a single manual node, and port properties only for a single node of any kind.
        SelectedConnection = null;
        SelectedCount = selected.Count;
        ManualNodeProperties.SetSelectedNode(selected.Count == 1 && selected[0].IsManualNode ? selected[0] : null);
        PortProperties.SetSelectedNode(selected.Count == 1 ? selected[0] : null);
        SelectedDevices.Clear();
        foreach (var n in selected)
            SelectedDevices.Add(n);
        // With zero or one device there is no list worth expanding, so it collapses.
        if (selected.Count <= 1)
            IsDeviceListExpanded = false;

        if (selected.Count == 0)
        {
            // With no devices the panel falls back to the selected room, if one exists, or else to
            // the empty prompt.
            Mode = SelectedRoom is null
                ? SelectionPanelMode.Empty
                : SelectionPanelMode.Room;
            Label = SelectedRoom?.Name ?? "Nothing selected";
            SubLabel = SelectedRoom is null
                ? "Click a device node to inspect it, or drag to select multiple."
                : "Room";
            ShowCrossEcosystemWarning = false;
        }
        else
        {
            Mode = SelectionPanelMode.DeviceSelection;
            // Counts distinct ecosystem display names, stopping at two because only "more than
            // one" matters; nodes without an ecosystem are skipped. Example: A, A, none, B gives
            // 2, so the warning shows.
            var distinctEcosystems = selected.Select(n => n.Ecosystem)
                .Where(e => e != null)
                .Select(e => e!.DisplayName)
                .Distinct()
                .Take(2)
                .Count();
            ShowCrossEcosystemWarning = distinctEcosystems > 1;
        }

        UpdateViewOnlyNotice(selected);
        // Not awaited: the labels update at once and the controls fill in as each one is attached.
        _ = RefreshSelectionControlsAsync(selected);
    }

    /// <summary>
    /// Shows a plain-language notice when the current selection includes devices the user can
    /// only view. A single such device can be stored right here while the license has room;
    /// otherwise an upgrade link is offered. Manual devices are not affected.
    /// </summary>
    private void UpdateViewOnlyNotice(IReadOnlyList<DeviceNodeViewModel> selected)
    {
        // Manual nodes never count; any other node is view-only when the entitlement service
        // refuses control of its DeviceId.
        var viewOnly = selected
            .Where(n => !n.IsManualNode && !_controlEntitlement.CanControl(n.DeviceId))
            .ToList();

        bool canStoreMore = _controlEntitlement.CanStoreAdditionalDevice;
        // Examples: one view-only device with room left gives a store candidate and no upgrade
        // link; one or more view-only devices without room give the upgrade link; two or more with
        // room give neither.
        _storeCandidate = viewOnly.Count == 1 && canStoreMore ? viewOnly[0] : null;
        CanStoreSelectedDevice = _storeCandidate is not null;
        ShowUpgradeOptionsLink = viewOnly.Count > 0 && !canStoreMore;
        StoreDeviceErrorMessage = null;

        HasViewOnlyDevices = viewOnly.Count > 0;
        // The title is plural only for more than one device.
        ViewOnlyNoticeTitle = viewOnly.Count > 1 ? "View-only devices" : "View-only device";
        ViewOnlyNoticeText = viewOnly.Count == 0
            ? ""
            : BuildViewOnlyNoticeText(viewOnly.Select(n => n.DeviceName).ToList(), _controlEntitlement.MaxControllableDevices, canStoreMore);
    }

    /// <summary>
    /// Used when a connection is shown; title and text keep their old values, and only the flags,
    /// candidate and error are reset.
    /// </summary>
    private void ClearViewOnlyNotice()
    {
        _storeCandidate = null;
        CanStoreSelectedDevice = false;
        ShowUpgradeOptionsLink = false;
        StoreDeviceErrorMessage = null;
        HasViewOnlyDevices = false;
    }

    internal static string BuildViewOnlyNoticeText(IReadOnlyList<string> viewOnlyNames, int maxControllableDevices, bool canStoreMore)
    {
        // Up to three names are listed; four or more are summarized by count. Example: ["Kitchen",
        // "Den"], limit 3, no room left gives "Kitchen and Den show live status and what's
        // playing, but their controls are locked. Your license includes control of up to 3 stored
        // devices."
        var description = viewOnlyNames.Count switch
        {
            1 => $"{viewOnlyNames[0]} shows live status and what's playing, but its controls are locked.",
            2 => $"{viewOnlyNames[0]} and {viewOnlyNames[1]} show live status and what's playing, but their controls are locked.",
            3 => $"{viewOnlyNames[0]}, {viewOnlyNames[1]} and {viewOnlyNames[2]} show live status and what's playing, but their controls are locked.",
            _ => $"{viewOnlyNames.Count} selected devices show live status and what's playing, but their controls are locked."
        };

        // With room left, a single device is invited to be added and several devices are told to
        // be selected one at a time; without room, the license limit is stated, with a singular
        // wording for exactly 1.
        var cap = canStoreMore
            ? viewOnlyNames.Count == 1
                ? "Your license still has room for another stored device — add it to control it from here."
                : "Your license still has room for more stored devices — select a single device to add it."
            : maxControllableDevices == 1
                ? "Your license includes control of 1 stored device."
                : $"Your license includes control of up to {maxControllableDevices} stored devices.";

        return $"{description} {cap}";
    }

    public void UpdateRoomSelection(RoomViewModel? room)
    {
        // Setting the room re-announces HasSelection and resets the properties section through the
        // SelectedRoom setter.
        SelectedRoom = room;
        if (room is not null)
        {
            // A room takes the panel only when no devices are selected and no connection is shown.
            if (SelectedCount == 0 && Mode != SelectionPanelMode.Connection)
                Mode = SelectionPanelMode.Room;
        }
        else if (Mode == SelectionPanelMode.Room)
        {
            // Clearing the room resets the labels only if the room was what the panel showed.
            Mode = SelectionPanelMode.Empty;
            Label = "Nothing selected";
            SubLabel = "Click a device node to inspect it, or drag to select multiple.";
        }
    }

    private void RefreshRoomColorSelection()
    {
        foreach (var option in RoomColorOptions)
        {
            // Colors are compared case-insensitively; with no room selected every option is
            // unmarked.
            option.IsSelected = SelectedRoom is not null
                && string.Equals(option.ColorHex, SelectedRoom.ColorHex, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void UpdateConnectionSelection(ConnectionViewModel connection, IReadOnlyList<DeviceNodeViewModel> nodes)
    {
        // Clears room, device list, notice and node properties before switching to Connection
        // mode, so no state from an earlier selection stays visible.
        SelectedRoom = null;
        // The connection fills in its endpoint details from the given nodes before its device
        // names are read for SubLabel.
        connection.UpdateEndpointDetails(nodes);
        SelectedDevices.Clear();
        SelectedCount = 0;
        IsDeviceListExpanded = false;
        ShowCrossEcosystemWarning = false;
        ClearViewOnlyNotice();
        SelectedConnection = connection;
        ManualNodeProperties.SetSelectedNode(null);
        PortProperties.SetSelectedNode(null);
        Mode = SelectionPanelMode.Connection;
        Label = $"{connection.TypeDisplayName} connection";
        SubLabel = $"{connection.SourceDeviceName} to {connection.TargetDeviceName}";
        // An empty list detaches the old controls and resets link management without building any
        // new controls.
        _ = RefreshSelectionControlsAsync([]);
    }

    public void UpdateDeviceLinkSelection(DeviceLinkViewModel link, IReadOnlyList<DeviceNodeViewModel> nodes)
    {
        // Same reset sequence as for a connection; the device link is shown through the same
        // SelectedConnection property.
        SelectedRoom = null;
        link.UpdateEndpointDetails(nodes);
        SelectedDevices.Clear();
        SelectedCount = 0;
        IsDeviceListExpanded = false;
        ShowCrossEcosystemWarning = false;
        ClearViewOnlyNotice();
        SelectedConnection = link;
        ManualNodeProperties.SetSelectedNode(null);
        PortProperties.SetSelectedNode(null);
        Mode = SelectionPanelMode.Connection;
        Label = $"{link.TechnologyName} connection";
        SubLabel = $"{link.SourceDeviceName} linked to {link.TargetDeviceName}";
        _ = RefreshSelectionControlsAsync([]);
    }

    private async Task RefreshSelectionControlsAsync(IReadOnlyList<DeviceNodeViewModel> selected)
    {
        // The list is copied and emptied before the awaited detaches, so _activeControlVms no
        // longer holds the old view models while they detach.
        var previousVms = _activeControlVms.ToList();
        _activeControlVms.Clear();
        foreach (var vm in previousVms)
            await vm.Detach();

        // The bound collections and the key list are only changed through the dispatcher,
        // together, so their indexes stay aligned.
        _dispatcherService.Invoke(() =>
        {
            SelectionControls.Clear();
            _currentControlKeys.Clear();
        });
        _dispatcherService.Invoke(ResetLinkManagement);

        if (selected.Count == 0)
            return;

        var activeComponents = _audioComponentManager.ActiveComponents;
        // Nodes map to active components by Id; nodes with no active component or no control
        // entitlement are dropped, so view-only devices get no controls. Selection order is kept,
        // and it decides which component is the link leader.
        var components = selected
            .Select(node => activeComponents.FirstOrDefault(c => c.Id == node.DeviceId))
            .Where(c => c is not null && _controlEntitlement.CanControl(c!.Id))
            .Cast<IAudioComponent>()
            .ToList();
        if (components.Count == 0)
            return;

        // Link state is settled before any controls are created.
        await RefreshLinkManagementAsync(components);

        // Keys found in the saved order rank by their saved index; other keys rank after all of
        // them at count plus weight. Example: saved [a, b], a new key with weight 5 ranks 7, after
        // a (0) and b (1).
        var entries = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideMultiComponentPanelControls>()
            .SelectMany(f => f.CreateControlsForComponents(components))
            .OrderBy(entry => GetControlOrderRank(entry.ControlKey, entry.Weight))
            .ToList();

        foreach (var entry in entries)
        {
            // Each view model is attached to the components before its view is shown; the view
            // must be a FrameworkElement for the DataContext cast to succeed.
            var controlVm   = entry.ViewModelFactory();
            var controlView = entry.ControlFactory();
            await controlVm.Attach(components);
            _activeControlVms.Add(controlVm);
            _dispatcherService.Invoke(() =>
            {
                ((System.Windows.FrameworkElement)controlView).DataContext = controlVm;
                SelectionControls.Add(controlView);
                _currentControlKeys.Add(entry.ControlKey);
            });
        }
    }

    internal void CommitSelectionControlMove(int oldIndex, int newIndex)
    {
        // Moves to the same index or out of range are ignored. Only the keys and the saved order
        // are rearranged here; SelectionControls itself is not reordered.
        if (oldIndex == newIndex
            || oldIndex < 0
            || oldIndex >= _currentControlKeys.Count
            || newIndex < 0
            || newIndex >= _currentControlKeys.Count)
        {
            return;
        }

        // Example: keys [a, b, c] moved from 0 to 2 give [b, c, a], which is then merged into the
        // saved order and stored comma-joined.
        var movedKey = _currentControlKeys[oldIndex];
        _currentControlKeys.RemoveAt(oldIndex);
        _currentControlKeys.Insert(newIndex, movedKey);
        _savedControlOrder = MergeVisibleControlOrder(_savedControlOrder, _currentControlKeys);
        _userSettings.SetValue(SelectionControlOrderSettingsKey, string.Join(",", _savedControlOrder));
    }

    private int GetControlOrderRank(string controlKey, int weight)
    {
        var savedIndex = _savedControlOrder.IndexOf(controlKey);
        // Saved keys always rank ahead of unsaved ones because unsaved ranks start at the saved
        // count; this relies on weights not being negative.
        return savedIndex >= 0 ? savedIndex : _savedControlOrder.Count + weight;
    }

    private List<string> LoadSelectionControlOrder()
    {
        // Entries are trimmed, empty ones dropped and duplicates removed keeping the first;
        // example " a, b,,a " loads as [a, b]. A missing or blank value gives an empty order.
        var value = _userSettings.GetValue(SelectionControlOrderSettingsKey);
        if (string.IsNullOrWhiteSpace(value))
            return [];

        return value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct()
            .ToList();
    }

    internal static List<string> MergeVisibleControlOrder(
        IReadOnlyList<string> savedOrder,
        IReadOnlyList<string> visibleOrder)
    {
        // New visible keys are appended, then the slots held by visible keys are refilled in the
        // new visible order, so hidden keys keep their positions. Example: saved [a, x, b, c],
        // visible [c, a, d] gives [a, x, b, c, d], and then [c, x, b, a, d].
        var result = savedOrder.Distinct().ToList();
        foreach (var key in visibleOrder)
        {
            if (!result.Contains(key))
                result.Add(key);
        }

        var visibleSet = visibleOrder.ToHashSet();
        var visibleQueue = new Queue<string>(visibleOrder);
        for (var i = 0; i < result.Count; i++)
        {
            if (visibleSet.Contains(result[i]))
                result[i] = visibleQueue.Dequeue();
        }

        return result;
    }

    private async Task RefreshLinkManagementAsync(IReadOnlyList<IAudioComponent> components)
    {
        // Linking is offered only for exactly two components, and both must report a capability
        // with the same technology name, compared case-sensitively.
        if (components.Count != 2)
        {
            _dispatcherService.Invoke(ResetLinkManagement);
            return;
        }

        var leaderCap = _deviceLinkService.GetLinkCapability(components[0].Id);
        var memberCap = _deviceLinkService.GetLinkCapability(components[1].Id);
        if (leaderCap is null
            || memberCap is null
            || !string.Equals(leaderCap.LinkTechnologyName, memberCap.LinkTechnologyName, StringComparison.Ordinal))
        {
            _dispatcherService.Invoke(ResetLinkManagement);
            return;
        }

        bool linked;
        // If the link query fails, the pair is treated as unlinked but link management is still
        // enabled.
        try
        {
            linked = await _deviceLinkService.AreLinkedAsync(components[0].Id, components[1].Id);
        }
        catch
        {
            linked = false;
        }

        var leaderId = components[0].Id;
        var memberId = components[1].Id;
        var technology = leaderCap.LinkTechnologyName;
        // The ids, technology, link state and enablement are applied in one dispatcher call, so
        // the bindings never see a mix of old and new pairs.
        _dispatcherService.Invoke(() =>
        {
            _linkComponentIds.Clear();
            _linkComponentIds.Add(leaderId);
            _linkComponentIds.Add(memberId);
            LinkTechnologyName = technology;
            IsLinked = linked;
            CanManageLink = true;
        });
    }

    /// <summary>
    /// Always run through the dispatcher; it also clears any error from an earlier link attempt.
    /// </summary>
    private void ResetLinkManagement()
    {
        _linkComponentIds.Clear();
        CanManageLink = false;
        IsLinked = false;
        LinkTechnologyName = "";
        LinkErrorMessage = null;
    }

    private async Task ToggleLinkAsync()
    {
        // Does nothing unless RefreshLinkManagementAsync recorded a pair; the first id is the
        // leader.
        if (_linkComponentIds.Count != 2)
            return;

        var leaderId = _linkComponentIds[0];
        var memberId = _linkComponentIds[1];
        // The state captured here decides both the action and the telemetry label, even if
        // IsLinked changes during the await.
        var wasLinked = IsLinked;
        _dispatcherService.Invoke(() => LinkErrorMessage = null);

        try
        {
            if (wasLinked)
                await _deviceLinkService.UnlinkAsync(leaderId, memberId);
            else
                await _deviceLinkService.LinkAsync(leaderId, memberId);
        }
        catch (Exception ex)
        {
            // On failure the state is left unchanged, the exception message is shown, and
            // LinksChanged is not raised.
            _usageTelemetry?.Track("system-overview", wasLinked ? "devices-unlinked" : "devices-linked", LinkTechnologyName, null, "failed");
            _dispatcherService.Invoke(() => LinkErrorMessage = ex.Message);
            return;
        }

        // On success the state is flipped locally rather than queried again; LinksChanged is
        // raised after a 500 ms delay so the owner can reload the links.
        _dispatcherService.Invoke(() => IsLinked = !wasLinked);
        _usageTelemetry?.Track("system-overview", wasLinked ? "devices-unlinked" : "devices-linked", LinkTechnologyName, null, "succeeded");
        await Task.Delay(500);
        LinksChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Holds the leader and then the member id, or nothing when no pair can be linked.
    /// </summary>
    private readonly List<string> _linkComponentIds = [];
    private string _linkTechnologyName = "";

    public bool CanManageLink
    {
        get => _canManageLink;
        private set => SetField(ref _canManageLink, value);
    }

    public bool IsLinked
    {
        get => _isLinked;
        private set
        {
            // The button text follows the link state, so it is re-announced whenever IsLinked
            // changes.
            if (SetField(ref _isLinked, value))
                OnPropertyChanged(nameof(LinkActionText));
        }
    }

    public string LinkTechnologyName
    {
        get => _linkTechnologyName;
        private set => SetField(ref _linkTechnologyName, value);
    }

    public string LinkActionText => IsLinked ? "Unlink devices" : "Link devices";

    public string? LinkErrorMessage
    {
        get => _linkErrorMessage;
        private set
        {
            if (SetField(ref _linkErrorMessage, value))
                OnPropertyChanged(nameof(HasLinkError));
        }
    }

    public bool HasLinkError => !string.IsNullOrEmpty(_linkErrorMessage);

    private bool _canManageLink;
    private bool _isLinked;
    private string? _linkErrorMessage;
}
