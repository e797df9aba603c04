using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.DeviceLinking;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// View model for the side panel when displaying selected devices, rooms, or connections.
/// </summary>
public sealed class SelectionPanelViewModel<TControl> : OverviewViewModel, IDisposable where TControl : class
{
    private const string SelectionControlOrderSettingsKey = "SystemOverview_SelectionControlOrder";
    private readonly Action<TControl, IMultiComponentPanelControlViewModel>? _bindControl;
    private readonly IFeatureManager _featureManager;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IDispatcherService _dispatcherService;
    private readonly IDeviceLinkService _deviceLinkService;
    private readonly IUserSettings _userSettings;
    private readonly IDeviceControlEntitlementService _controlEntitlement;
    private readonly IExternalUrlService _externalUrlService;
    private readonly IUsageTelemetry? _usageTelemetry;
    private readonly List<IMultiComponentPanelControlViewModel> _activeControlVms = [];
    private readonly List<string> _currentControlKeys = [];
    private readonly SemaphoreSlim _refreshGate = new(1);
    private List<string> _savedControlOrder;
    private int _selectionVersion;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionPanelViewModel{TControl}"/> class.
    /// </summary>
    public SelectionPanelViewModel(
        IFeatureManager featureManager,
        IAudioComponentManager audioComponentManager,
        IDispatcherService dispatcherService,
        IDeviceLinkService deviceLinkService,
        IUserSettings userSettings,
        IDeviceControlEntitlementService controlEntitlement,
        IExternalUrlService externalUrlService,
        IUsageTelemetry? usageTelemetry = null,
        Action<TControl, IMultiComponentPanelControlViewModel>? bindControl = null)
    {
        _bindControl = bindControl;
        _featureManager = featureManager;
        _audioComponentManager = audioComponentManager;
        _dispatcherService = dispatcherService;
        _deviceLinkService = deviceLinkService;
        _userSettings = userSettings;
        _controlEntitlement = controlEntitlement;
        _externalUrlService = externalUrlService;
        _usageTelemetry = usageTelemetry;
        _savedControlOrder = LoadSelectionControlOrder();

        ToggleDeviceListCommand = CreateCommand(_ =>
        {
            IsDeviceListExpanded = !IsDeviceListExpanded;
        }, null);

        RemoveDeviceCommand = CreateCommand(param =>
        {
            if (param is DeviceNodeViewModel node)
            {
                DeviceRemoveRequested?.Invoke(this, node);
            }
        }, null);

        ToggleLinkCommand = CreateCommand(_ =>
        {
            // The task is discarded; failures are turned into LinkErrorMessage inside
            // ToggleLinkAsync.
            _ = ToggleLinkAsync();
        }, _ => CanManageLink);

        ToggleRoomPropertiesCommand = CreateCommand(_ =>
        {
            IsRoomPropertiesExpanded = !IsRoomPropertiesExpanded;
        }, null);

        SelectRoomColorCommand = CreateCommand(param =>
        {
            if (SelectedRoom is null || param is not RoomColorOptionViewModel option)
            {
                return;
            }

            // Changing the colour mutates the room directly, then re-marks the selected preset and
            // tells listeners the room changed.
            SelectedRoom.ColorHex = option.ColorHex;
            RefreshRoomColorSelection();
            RoomChanged?.Invoke(this, SelectedRoom);
        }, null);

        DeleteRoomCommand = CreateCommand(_ =>
        {
            if (SelectedRoom is not null)
            {
                RoomDeleteRequested?.Invoke(this, SelectedRoom);
            }
        }, null);

        RemoveSelectedComponentsCommand = CreateCommand(_ =>
        {
            if (SelectedCount > 0)
            {
                SelectedComponentsRemoveRequested?.Invoke(this, EventArgs.Empty);
            }
        }, null);

        OpenUpgradeOptionsCommand = CreateCommand(_ =>
        {
            _externalUrlService.OpenUrl("https://valsania.com/pricing", "system_overview_upgrade");
        }, null);

        StoreSelectedDeviceCommand = CreateCommand(_ =>
        {
            if (_storeCandidate is null)
            {
                return;
            }

            StoreDeviceErrorMessage = null;
            // The result arrives later through ReportStoreDeviceFailure, so any previous error is
            // cleared first.
            StoreDeviceRequested?.Invoke(this, _storeCandidate);
        }, null);
    }

    /// <summary>
    /// Releases resources used by the panel, detaching any selection controls currently
    /// bound to active audio components.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // An empty refresh detaches every bound control. Because _disposed is already set, any
        // refresh still running also stops adding controls.
        _ = RefreshSelectionControlsAsync([]);
    }

    private SelectionPanelMode _mode;

    /// <summary>
    /// Gets the current mode of the selection panel.
    /// </summary>
    public SelectionPanelMode Mode
    {
        get => _mode;
        private set
        {
            if (SetField(ref _mode, value))
            {
                OnPropertyChanged(nameof(HasSelection));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether anything is selected in the panel, either one or more
    /// devices or a room.
    /// </summary>
    public bool HasSelection => Mode != SelectionPanelMode.Empty || SelectedRoom != null;

    private string _label = "No devices selected";

    /// <summary>
    /// Gets the label for the current selection.
    /// </summary>
    public string Label
    {
        get => _label;
        private set => SetField(ref _label, value);
    }

    private string _subLabel = "Click a device node to inspect it, or drag to select multiple.";

    /// <summary>
    /// Gets the sub-label for the current selection.
    /// </summary>
    public string SubLabel
    {
        get => _subLabel;
        private set => SetField(ref _subLabel, value);
    }

    /// <summary>
    /// Gets the color presets shown in the selected room's properties.
    /// </summary>
    public ObservableCollection<RoomColorOptionViewModel> RoomColorOptions { get; } =
        new(RoomViewModel.Palette.Select(static color => new RoomColorOptionViewModel(color)));

    private RoomViewModel? _selectedRoom;

    /// <summary>
    /// Gets the room currently shown in the side panel.
    /// </summary>
    public RoomViewModel? SelectedRoom
    {
        get => _selectedRoom;
        private set
        {
            if (!SetField(ref _selectedRoom, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedRoom));
            OnPropertyChanged(nameof(HasSelection));
            OnPropertyChanged(nameof(SelectedRoomName));
            OnPropertyChanged(nameof(RoomPropertiesHeader));
            // Switching rooms, or clearing the room, always collapses the properties section.
            IsRoomPropertiesExpanded = false;
            RefreshRoomColorSelection();
        }
    }

    /// <summary>
    /// Gets a value indicating whether a room is selected.
    /// </summary>
    public bool HasSelectedRoom => SelectedRoom is not null;

    /// <summary>
    /// Gets or sets the selected room's name.
    /// </summary>
    public string SelectedRoomName
    {
        get => SelectedRoom?.Name ?? "";
        set
        {
            if (SelectedRoom is null)
            {
                return;
            }

            // Names are trimmed. A blank name is rejected, and the property is raised again so the
            // editor shows the old name once more.
            var roomName = value.Trim();
            if (string.IsNullOrEmpty(roomName))
            {
                OnPropertyChanged(nameof(SelectedRoomName));
                return;
            }

            // Setting the same name after trimming neither raises RoomChanged nor notifies.
            if (SelectedRoom.Name == roomName)
            {
                return;
            }

            SelectedRoom.Name = roomName;
            OnPropertyChanged(nameof(SelectedRoomName));
            OnPropertyChanged(nameof(RoomPropertiesHeader));
            RoomChanged?.Invoke(this, SelectedRoom);
        }
    }

    /// <summary>
    /// Gets the room properties expander header.
    /// </summary>
    public string RoomPropertiesHeader => $"{SelectedRoomName} properties";

    private bool _isRoomPropertiesExpanded;

    /// <summary>
    /// Gets or sets a value indicating whether room properties are expanded.
    /// </summary>
    public bool IsRoomPropertiesExpanded
    {
        get => _isRoomPropertiesExpanded;
        set => SetField(ref _isRoomPropertiesExpanded, value);
    }

    private IConnectionInspectorViewModel? _selectedConnection;

    /// <summary>
    /// Gets the selected connection to inspect.
    /// </summary>
    public IConnectionInspectorViewModel? SelectedConnection
    {
        get => _selectedConnection;
        private set => SetField(ref _selectedConnection, value);
    }

    private bool _showCrossEcosystemWarning;

    /// <summary>
    /// Gets a value indicating whether the cross-ecosystem warning should be shown.
    /// </summary>
    public bool ShowCrossEcosystemWarning
    {
        get => _showCrossEcosystemWarning;
        private set => SetField(ref _showCrossEcosystemWarning, value);
    }

    /// <summary>
    /// Gets the devices currently listed in the device multi-select.
    /// </summary>
    public ObservableCollection<DeviceNodeViewModel> SelectedDevices { get; } = [];

    /// <summary>
    /// Gets the property editor for the selected manual node.
    /// </summary>
    public ManualNodePropertiesViewModel ManualNodeProperties { get; } = new();

    /// <summary>
    /// Gets the per-direction status for the selected single device.
    /// </summary>
    public NodePortsPropertiesViewModel PortProperties { get; } = new();

    private int _selectedCount;

    /// <summary>
    /// Gets the number of currently selected devices.
    /// </summary>
    public int SelectedCount
    {
        get => _selectedCount;
        private set => SetField(ref _selectedCount, value);
    }

    /// <summary>
    /// Gets the selection controls currently shown in the panel.
    /// </summary>
    public ObservableCollection<TControl> SelectionControls { get; } = [];

    /// <summary>
    /// Flags whether the current selection includes devices whose controls aren't available.
    /// </summary>
    private bool _hasViewOnlyDevices;

    /// <summary>
    /// Gets whether the current selection includes devices whose controls aren't available.
    /// </summary>
    public bool HasViewOnlyDevices
    {
        get => _hasViewOnlyDevices;
        private set => SetField(ref _hasViewOnlyDevices, value);
    }

    private string _viewOnlyNoticeTitle = "";

    /// <summary>
    /// Gets the title of the view-only notice, empty when there are no view-only devices.
    /// </summary>
    public string ViewOnlyNoticeTitle
    {
        get => _viewOnlyNoticeTitle;
        private set => SetField(ref _viewOnlyNoticeTitle, value);
    }

    private string _viewOnlyNoticeText = "";

    /// <summary>
    /// Gets the text of the view-only notice, empty when there are no view-only devices.
    /// </summary>
    public string ViewOnlyNoticeText
    {
        get => _viewOnlyNoticeText;
        private set => SetField(ref _viewOnlyNoticeText, value);
    }

    private DeviceNodeViewModel? _storeCandidate;
    private bool _canStoreSelectedDevice;

    /// <summary>
    /// Gets a value indicating whether the single selected view-only device can be added via "Add to my devices".
    /// </summary>
    public bool CanStoreSelectedDevice
    {
        get => _canStoreSelectedDevice;
        private set => SetField(ref _canStoreSelectedDevice, value);
    }

    private bool _showUpgradeOptionsLink;

    /// <summary>
    /// Gets a value indicating whether the "Upgrade options" link should be shown — the
    /// store cap is reached, so adding a newly discovered device would require a paid plan.
    /// </summary>
    public bool ShowUpgradeOptionsLink
    {
        get => _showUpgradeOptionsLink;
        private set => SetField(ref _showUpgradeOptionsLink, value);
    }

    private string? _storeDeviceErrorMessage;

    /// <summary>
    /// Gets an error message describing why "Add to my devices" failed, or null when there
    /// hasn't been a failure for the current selection.
    /// </summary>
    public string? StoreDeviceErrorMessage
    {
        get => _storeDeviceErrorMessage;
        private set
        {
            if (SetField(ref _storeDeviceErrorMessage, value))
            {
                OnPropertyChanged(nameof(HasStoreDeviceError));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether there's a store-device failure message to show.
    /// </summary>
    public bool HasStoreDeviceError => !string.IsNullOrEmpty(_storeDeviceErrorMessage);

    private bool _isDeviceListExpanded;

    /// <summary>
    /// Gets or sets a value indicating whether the device multi-select list is expanded.
    /// </summary>
    public bool IsDeviceListExpanded
    {
        get => _isDeviceListExpanded;
        set => SetField(ref _isDeviceListExpanded, value);
    }

    /// <summary>Expands or collapses the device multi-select list.</summary>
    public ICommand ToggleDeviceListCommand { get; }

    /// <summary>
    /// Occurs when a node should be removed from the visible graph from within the device multi-select.
    /// </summary>
    public event EventHandler<DeviceNodeViewModel>? DeviceRemoveRequested;

    /// <summary>Requests removal of the given device node from the graph.</summary>
    public ICommand RemoveDeviceCommand { get; }

    /// <summary>Toggles link management for the selected devices.</summary>
    public ICommand ToggleLinkCommand { get; }

    /// <summary>Selects the room color.</summary>
    public ICommand SelectRoomColorCommand { get; }

    /// <summary>Toggles room properties.</summary>
    public ICommand ToggleRoomPropertiesCommand { get; }

    /// <summary>Deletes the selected room.</summary>
    public ICommand DeleteRoomCommand { get; }

    /// <summary>Removes the selected device nodes from the graph.</summary>
    public ICommand RemoveSelectedComponentsCommand { get; }

    /// <summary>Opens the valsania.com pricing page in the default browser.</summary>
    public ICommand OpenUpgradeOptionsCommand { get; }

    /// <summary>Adds the selected view-only device to "My Devices" without activating it.</summary>
    public ICommand StoreSelectedDeviceCommand { get; }

    private bool _canManageLink;

    /// <summary>
    /// Gets a value indicating whether the management of links is available.
    /// </summary>
    public bool CanManageLink
    {
        get => _canManageLink;
        private set => SetField(ref _canManageLink, value);
    }

    private bool _isLinked;

    /// <summary>
    /// Gets a value indicating whether the selected devices are linked.
    /// </summary>
    public bool IsLinked
    {
        get => _isLinked;
        private set
        {
            if (SetField(ref _isLinked, value))
            {
                OnPropertyChanged(nameof(LinkActionText));
            }
        }
    }

    /// <summary>
    /// Gets the display name of the link technology, eg. "SYNC" or "MRDP".
    /// </summary>
    public string LinkTechnologyName
    {
        get => _linkTechnologyName;
        private set => SetField(ref _linkTechnologyName, value);
    }

    /// <summary>
    /// Gets the button text for the current link state.
    /// </summary>
    public string LinkActionText => IsLinked ? "Unlink devices" : "Link devices";

    private string? _linkErrorMessage;

    /// <summary>
    /// Gets an error message describing why the last link or unlink operation failed, or
    /// null when the last operation succeeded (or none has been attempted for the current
    /// selection).
    /// </summary>
    public string? LinkErrorMessage
    {
        get => _linkErrorMessage;
        private set
        {
            if (SetField(ref _linkErrorMessage, value))
            {
                OnPropertyChanged(nameof(HasLinkError));
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether there's a link error message to show.
    /// </summary>
    public bool HasLinkError => !string.IsNullOrEmpty(_linkErrorMessage);

    private readonly List<string> _linkComponentIds = [];
    private string _linkTechnologyName = "";

    /// <summary>
    /// Occurs when the selected devices have been linked or unlinked.
    /// </summary>
    public event EventHandler? LinksChanged;

    /// <summary>
    /// Occurs when room has been changed by the user.
    /// </summary>
    public event EventHandler<RoomViewModel>? RoomChanged;

    /// <summary>
    /// Occurs when the selected room deletion is requested.
    /// </summary>
    public event EventHandler<RoomViewModel>? RoomDeleteRequested;

    /// <summary>
    /// Occurs when the selected components removal is requested.
    /// </summary>
    public event EventHandler? SelectedComponentsRemoveRequested;

    /// <summary>
    /// Occurs when the user clicks "Add &lt;Name&gt; to my devices" for the selected view-only
    /// device. Listeners add the device to "My Devices" without switching to it.
    /// </summary>
    public event EventHandler<DeviceNodeViewModel>? StoreDeviceRequested;

    /// <summary>
    /// Lets the host report a failed "Store Device" attempt back into this selection panel,
    /// which raises StoreDeviceRequested and only learns the result asynchronously.
    /// </summary>
    internal void ReportStoreDeviceFailure(string message)
        => _dispatcherService.Invoke(() => StoreDeviceErrorMessage = message);

    /// <summary>
    /// Updates the panel to reflect the currently selected device nodes.
    /// </summary>
    /// <param name="selected">The selected device nodes.</param>
    public void UpdateSelection(IReadOnlyList<DeviceNodeViewModel> selected)
    {
        SelectedConnection = null;
        SelectedCount = selected.Count;
        ManualNodeProperties.SetSelectedNode(selected.Count == 1 && selected[0].IsManualNode ? selected[0] : null);
        PortProperties.SetSelectedNode(selected.Count == 1 ? selected[0] : null);
        SelectedDevices.Clear();
        foreach (var n in selected)
        {
            SelectedDevices.Add(n);
        }

        // The expandable device list only matters for two or more devices, so it collapses when
        // the selection shrinks to one or none.
        if (selected.Count <= 1)
            IsDeviceListExpanded = false;
        if (selected.Count == 0)
        {
            // With no devices, a still-selected room takes the panel back; otherwise the panel is
            // empty.
            Mode = SelectedRoom != null ? SelectionPanelMode.Room : SelectionPanelMode.Empty;
            Label = SelectedRoom?.Name ?? "Nothing selected";
            SubLabel = SelectedRoom is null
                ? "Click a device node to inspect it, or drag to select multiple."
                : "Room";
            ShowCrossEcosystemWarning = false;
        }
        else
        {
            Mode = SelectionPanelMode.DeviceSelection;
            Label = selected.Count == 1
                ? selected[0].DeviceName
                : $"{selected.Count} components selected";
            SubLabel = selected.Count == 1
                ? selected[0].ModelName
                : "Controls apply to the selected devices.";
            // Nodes without an ecosystem are ignored. Take(2) stops counting once two distinct
            // display names are found, which is enough to decide the warning.
            var ecosystemCount = selected.Select(n => n.Ecosystem).Where(e => e != null)!
                .Select(e => e!.DisplayName).Distinct().Take(2).Count();
            ShowCrossEcosystemWarning = ecosystemCount > 1;
        }

        UpdateViewOnlyNotice(selected);
        // The refresh is not awaited; it serializes itself on the gate and drops stale selections.
        _ = RefreshSelectionControlsAsync(selected);
    }

    /// <summary>
    /// Refreshes the notice listing any of the current selection's devices whose controls
    /// aren't available, and whether the "Add &lt;Name&gt; to my devices" button and/or the
    /// "Upgrade options" link applies.
    /// </summary>
    private void UpdateViewOnlyNotice(IReadOnlyList<DeviceNodeViewModel> selected)
    {
        // Manual nodes are excluded; they have no hardware to control.
        var viewOnlyNodes = selected.Where(n => !n.IsManualNode && !_controlEntitlement.CanControl(n.DeviceId)).ToList();
        var canStoreMore = _controlEntitlement.CanStoreAdditionalDevice;

        // "Add to my devices" is offered only for a single view-only device while the licence can
        // still store more. With two view-only devices, the notice asks the user to select one.
        _storeCandidate = viewOnlyNodes.Count == 1 && canStoreMore ? viewOnlyNodes[0] : null;
        CanStoreSelectedDevice = _storeCandidate is not null;
        // When the store cap is reached, the upgrade link replaces the add button.
        ShowUpgradeOptionsLink = viewOnlyNodes.Count > 0 && !canStoreMore;
        // A store error from an earlier selection is cleared for every new selection.
        StoreDeviceErrorMessage = null;

        HasViewOnlyDevices = viewOnlyNodes.Count > 0;
        ViewOnlyNoticeTitle = viewOnlyNodes.Count > 1 ? "View-only devices" : "View-only device";
        ViewOnlyNoticeText = viewOnlyNodes.Count == 0
            ? ""
            : BuildViewOnlyNoticeText(
                viewOnlyNodes.Select(n => n.DeviceName).ToList(),
                _controlEntitlement.MaxControllableDevices,
                canStoreMore);
    }

    /// <summary>
    /// Clears any view-only notice, and the store-device / upgrade state that goes with it.
    /// </summary>
    private void ClearViewOnlyNotice()
    {
        _storeCandidate = null;
        CanStoreSelectedDevice = false;
        ShowUpgradeOptionsLink = false;
        StoreDeviceErrorMessage = null;
        HasViewOnlyDevices = false;
    }

    /// <summary>
    /// Builds the notice's body text. The second sentence depends on whether the license
    /// still has room for stored devices — the same cap that decides whether
    /// "Add to my devices" can appear, see IDeviceControlEntitlementService.
    /// </summary>
    internal static string BuildViewOnlyNoticeText(
        IReadOnlyList<string> viewOnlyNames, int maxControllableDevices, bool canStoreMore)
    {
        var status = viewOnlyNames.Count switch
        {
            1 => $"{viewOnlyNames[0]} shows live status and what's playing, but its controls are locked.",
            2 => $"{viewOnlyNames[0]} and {viewOnlyNames[1]} show live status and what's playing, but their controls are locked.",
            3 => $"{viewOnlyNames[0]}, {viewOnlyNames[1]} and {viewOnlyNames[2]} show live status and what's playing, but their controls are locked.",
            _ => $"{viewOnlyNames.Count} selected devices show live status and what's playing, but their controls are locked.",
        };

        // For example, with two names, canStoreMore false and a limit of 3, this gives "A and B
        // show live status ... locked. Your license includes control of up to 3 stored devices."
        var limit = canStoreMore
            ? (viewOnlyNames.Count == 1
                ? "Your license still has room for another stored device — add it to control it from here."
                : "Your license still has room for more stored devices — select a single device to add it.")
            : (maxControllableDevices == 1
                ? "Your license includes control of 1 stored device."
                : $"Your license includes control of up to {maxControllableDevices} stored devices.");

        return $"{status} {limit}";
    }

    /// <summary>
    /// Selects a room, surfacing its properties. The room only takes over the panel's mode
    /// when no devices and no connection are selected.
    /// </summary>
    public void UpdateRoomSelection(RoomViewModel? room)
    {
        SelectedRoom = room;
        if (room != null)
        {
            // A connection or a device selection keeps the panel's mode. The room is still shown
            // as selected.
            if (SelectedCount == 0 && Mode != SelectionPanelMode.Connection)
            {
                Mode = SelectionPanelMode.Room;
            }
        }
        else if (Mode == SelectionPanelMode.Room)
        {
            Mode = SelectionPanelMode.Empty;
            Label = "Nothing selected";
            SubLabel = "Click a device node to inspect it, or drag to select multiple.";
        }
    }

    private void RefreshRoomColorSelection()
    {
        foreach (var option in RoomColorOptions)
        {
            option.IsSelected = SelectedRoom != null &&
                                 string.Equals(option.ColorHex, SelectedRoom.ColorHex, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Updates the panel to reflect the selected connection between two nodes.
    /// </summary>
    /// <param name="connection">The selected connection.</param>
    /// <param name="nodes">All device nodes, used to look up endpoint details.</param>
    public void UpdateConnectionSelection(ConnectionViewModel connection, IReadOnlyList<DeviceNodeViewModel> nodes)
    {
        SelectedRoom = null;
        // Endpoint details are refreshed from the current nodes before the labels read the source
        // and target names.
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
        Label = connection.TypeDisplayName + " connection";
        SubLabel = $"{connection.SourceDeviceName} to {connection.TargetDeviceName}";
        // The previous device controls are detached, since connections have none.
        _ = RefreshSelectionControlsAsync([]);
    }

    /// <summary>
    /// Updates the panel to reflect a detected link between two devices.
    /// </summary>
    public void UpdateDeviceLinkSelection(DeviceLinkViewModel link, IReadOnlyList<DeviceNodeViewModel> nodes)
    {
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
        Label = link.TechnologyName + " connection";
        SubLabel = $"{link.SourceDeviceName} linked to {link.TargetDeviceName}";
        // The previous device controls are detached, since links have none.
        _ = RefreshSelectionControlsAsync([]);
    }

    /// <summary>
    /// Recreates the selection controls bound to active audio components matching the
    /// <paramref name="selected"/> nodes, detaching any previous controls first.
    /// </summary>
    /// <param name="selected">The currently selected nodes.</param>
    private async Task RefreshSelectionControlsAsync(IReadOnlyList<DeviceNodeViewModel> selected)
    {
        // Each call takes a new version before waiting on the gate, so a queued refresh that is
        // overtaken by a newer selection returns without doing any work. Only the latest
        // selection's refresh runs to completion.
        var version = ++_selectionVersion;
        await _refreshGate.WaitAsync();
        try
        {
            // A newer UpdateSelection, connection selection or Dispose has bumped the version
            // while this call waited. Skipping here avoids attaching controls for a selection that
            // is no longer shown.
            if (version != _selectionVersion)
                return;

            // The gate allows one refresh at a time, so detaching the old controls and attaching
            // the new ones never interleave between two selections.
            await RefreshSelectionControlsCoreAsync(selected, version);
        }
        catch (Exception ex)
        {
            // Any failure while building controls is shown through the store-device error slot,
            // because the panel has no separate control-error message.
            _dispatcherService.Invoke(() => StoreDeviceErrorMessage = "Could not load device controls: " + ex.Message);
        }
        finally
        {
            // The gate is released on every path, including early returns and exceptions. Without
            // this, the next selection change would wait forever.
            _refreshGate.Release();
        }
    }

    private async Task RefreshSelectionControlsCoreAsync(IReadOnlyList<DeviceNodeViewModel> selected, int version)
    {
        // The list is copied and cleared before detaching, so the old view models are no longer
        // tracked even if a Detach call throws part way through.
        var oldControlVms = _activeControlVms.ToList();
        _activeControlVms.Clear();
        foreach (var oldVm in oldControlVms)
        {
            await oldVm.Detach();
        }

        // The visible controls and their keys are cleared together on the dispatcher, keeping
        // _currentControlKeys index-aligned with SelectionControls. CommitSelectionControlMove
        // relies on that alignment.
        _dispatcherService.Invoke(() =>
        {
            SelectionControls.Clear();
            _currentControlKeys.Clear();
        });
        _dispatcherService.Invoke(ResetLinkManagement);

        // The version is checked again after the awaited detaches. Dispose and connection
        // selections pass an empty list, so they stop here with everything detached and cleared.
        if (_disposed || version != _selectionVersion)
            return;

        if (selected.Count == 0)
        {
            return;
        }

        var activeComponents = _audioComponentManager.ActiveComponents;
        // Nodes with no active component, or whose device the licence does not let the user
        // control, are dropped. A selection made only of view-only or manual nodes therefore gets
        // no controls.
        var components = selected
            .Select(node => activeComponents.FirstOrDefault(c => c.Id == node.DeviceId))
            .Where(c => c is not null && _controlEntitlement.CanControl(c.Id))
            .Cast<IAudioComponent>()
            .ToList();
        if (components.Count == 0)
        {
            return;
        }

        // Link state is resolved before any controls are built. The version is then checked again,
        // because the link query awaits the device service.
        await RefreshLinkManagementAsync(components);
        if (_disposed || version != _selectionVersion)
            return;

        // Saved keys sort by their saved position. Unknown keys sort after every saved key,
        // ordered by provider weight. For example, with a saved order of [a, b], key b has rank 1
        // and an unknown key of weight 5 has rank 7.
        var orderedEntries = (from feature in _featureManager.GetAllActiveFeatures().OfType<IProvideMultiComponentPanelControls<TControl>>()
            from entry in feature.CreateControlsForComponents(components)
            select entry)
            .OrderBy(entry => GetControlOrderRank(entry.ControlKey, entry.Weight))
            .ToList();

        foreach (var entry in orderedEntries)
        {
            // The view model and the control are created on the dispatcher, since the factories
            // may build UI-bound objects.
            var vm = _dispatcherService.Invoke(entry.ViewModelFactory);
            var control = _dispatcherService.Invoke(entry.ControlFactory);

            try
            {
                // If Attach fails, that view model is detached before the exception is passed on
                // to RefreshSelectionControlsAsync. Controls already added stay in place.
                await vm.Attach(components);
            }
            catch
            {
                await vm.Detach();
                throw;
            }

            // The selection changed or the panel was disposed during Attach. The freshly attached
            // view model is not tracked yet, so it has to be detached here or it would stay bound.
            if (_disposed || version != _selectionVersion)
            {
                await vm.Detach();
                return;
            }

            _activeControlVms.Add(vm);
            _dispatcherService.Invoke(() =>
            {
                // The binding, the visible control and its key are added in a single dispatcher
                // call, so the control list and the key list grow in step.
                _bindControl?.Invoke(control, vm);
                SelectionControls.Add(control);
                _currentControlKeys.Add(entry.ControlKey);
            });
        }
    }

    /// <summary>
    /// Persists a visual reorder of the panel's already-created selection controls. The
    /// controls are bound to the providers' attached ViewModels, so they're moved rather
    /// than recreated. The order is preserved for future selections; controls that aren't
    /// visible now keep their saved position relative to other known controls.
    /// </summary>
    internal void CommitSelectionControlMove(int oldIndex, int newIndex)
    {
        // Indexes refer to the currently visible controls. A no-op move or an out-of-range index
        // leaves both the keys and the saved settings untouched.
        if (oldIndex == newIndex || oldIndex < 0 || oldIndex >= _currentControlKeys.Count
            || newIndex < 0 || newIndex >= _currentControlKeys.Count)
        {
            return;
        }

        var key = _currentControlKeys[oldIndex];
        _currentControlKeys.RemoveAt(oldIndex);
        _currentControlKeys.Insert(newIndex, key);
        // Only the visible keys are rewritten in place. Keys for controls not shown now keep the
        // slots they already had.
        _savedControlOrder = MergeVisibleControlOrder(_savedControlOrder, _currentControlKeys);
        // The order is stored as a comma-separated string, so control keys are assumed to contain
        // no commas. LoadSelectionControlOrder splits on the same separator.
        _userSettings.SetValue(SelectionControlOrderSettingsKey, string.Join(",", _savedControlOrder));
    }

    private int GetControlOrderRank(string controlKey, int weight)
    {
        var savedIndex = _savedControlOrder.IndexOf(controlKey);
        // Adding the weight to Count keeps every unsaved control behind every saved one, whatever
        // its weight.
        return savedIndex >= 0 ? savedIndex : _savedControlOrder.Count + weight;
    }

    private List<string> LoadSelectionControlOrder()
    {
        var value = _userSettings.GetValue(SelectionControlOrderSettingsKey);
        // Blank entries and whitespace are dropped and duplicates are removed, so a hand-edited or
        // empty setting still gives a usable order. A null or blank value gives an empty list.
        return !string.IsNullOrWhiteSpace(value)
            ? value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct().ToList()
            : [];
    }

    /// <summary>
    /// Preserves the ordered positions of controls that remain visible, while leaving
    /// positions of controls that aren't currently visible untouched.
    /// </summary>
    internal static List<string> MergeVisibleControlOrder(IReadOnlyList<string> savedOrder, IReadOnlyList<string> visibleOrder)
    {
        // New visible keys are first appended at the end, so every visible key has a slot in the
        // merged list.
        var merged = savedOrder.Distinct().ToList();
        foreach (var controlKey in visibleOrder)
        {
            if (!merged.Contains(controlKey))
            {
                merged.Add(controlKey);
            }
        }

        var visible = visibleOrder.ToHashSet();
        // The slots held by visible keys are refilled in visible order, while hidden keys stay at
        // their indexes. For example, saved [a, x, b] with visible [b, a] gives [b, x, a]. The
        // number of visible slots equals the queue length, so Dequeue never runs dry.
        var pending = new Queue<string>(visibleOrder);
        for (var i = 0; i < merged.Count; i++)
        {
            if (visible.Contains(merged[i]))
            {
                merged[i] = pending.Dequeue();
            }
        }

        return merged;
    }

    /// <summary>
    /// Refreshes link management for the currently selected components. Only shown when
    /// exactly two components are selected and both have link capabilities of the same
    /// technology.
    /// </summary>
    private async Task RefreshLinkManagementAsync(IReadOnlyList<IAudioComponent> components)
    {
        // Link management needs exactly two controllable components. Three devices with a shared
        // capability still get no link button.
        if (components.Count != 2)
        {
            _dispatcherService.Invoke(ResetLinkManagement);
            return;
        }

        var capA = _deviceLinkService.GetLinkCapability(components[0].Id);
        var capB = _deviceLinkService.GetLinkCapability(components[1].Id);
        // Both devices need a capability with the same technology name, compared case-sensitively.
        // A missing capability on either side hides link management.
        if (capA == null || capB == null || !string.Equals(capA.LinkTechnologyName, capB.LinkTechnologyName, StringComparison.Ordinal))
        {
            _dispatcherService.Invoke(ResetLinkManagement);
            return;
        }

        bool linked;
        try
        {
            // If the link state cannot be read, the pair is shown as unlinked. The button still
            // appears, so the user can try to link.
            linked = await _deviceLinkService.AreLinkedAsync(components[0].Id, components[1].Id);
        }
        catch
        {
            linked = false;
        }

        // The first selected component acts as the leader and the second as the member. Which
        // device leads therefore follows the order of the selection list.
        var leaderId = components[0].Id;
        var memberId = components[1].Id;
        var technology = capA.LinkTechnologyName;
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
    /// Clears link management state when the current selection has no manageable link.
    /// </summary>
    private void ResetLinkManagement()
    {
        _linkComponentIds.Clear();
        CanManageLink = false;
        IsLinked = false;
        LinkTechnologyName = "";
        LinkErrorMessage = null;
    }

    /// <summary>
    /// Toggles the selected devices between linked and unlinked.
    /// </summary>
    private async Task ToggleLinkAsync()
    {
        if (_linkComponentIds.Count != 2)
        {
            return;
        }

        var leaderId = _linkComponentIds[0];
        var memberId = _linkComponentIds[1];
        // The state is captured before awaiting, so telemetry and the final flip use the state the
        // user acted on, even if IsLinked changes meanwhile.
        var wasLinked = IsLinked;

        _dispatcherService.Invoke(() => LinkErrorMessage = null);

        try
        {
            if (wasLinked)
            {
                await _deviceLinkService.UnlinkAsync(leaderId, memberId);
            }
            else
            {
                await _deviceLinkService.LinkAsync(leaderId, memberId);
            }
        }
        catch (Exception ex)
        {
            // On failure, IsLinked is left as it was and the service's message is shown.
            _usageTelemetry?.Track("system-overview", wasLinked ? "devices-unlinked" : "devices-linked", LinkTechnologyName, null, "failed");
            _dispatcherService.Invoke(() => LinkErrorMessage = ex.Message);
            return;
        }

        _dispatcherService.Invoke(() => IsLinked = !wasLinked);
        _usageTelemetry?.Track("system-overview", wasLinked ? "devices-unlinked" : "devices-linked", LinkTechnologyName, null, "succeeded");
        // LinksChanged is raised half a second after a successful call, so listeners that re-read
        // links are less likely to see the old state. It is raised from the continuation's thread,
        // not through the dispatcher.
        await Task.Delay(500);
        LinksChanged?.Invoke(this, EventArgs.Empty);
    }
}
