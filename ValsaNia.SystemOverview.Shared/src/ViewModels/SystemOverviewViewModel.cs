/*
 * Drives a device-topology canvas. Stored topology state (canvas devices, manual nodes, positions,
 * connections and rooms) is mirrored into observable node, connection, room and link collections.
 * Live status, volume, input source, now-playing and album art on those nodes follow component
 * notifications and background fetches. RefreshNodes is the central rebuild step: it reconciles
 * Nodes with stored state, recomputes view-only flags, then acquires or releases audio components
 * to match the canvas. Handlers and fetches hand their results back through the dispatcher and
 * usually end in UpdateConnectionFlowStates, which works out again which connections carry playing
 * audio. Call OnActivated when the view opens and Dispose when it closes, so held components and
 * the notification registration are released.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.MultiComponent;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Entitlement.Notifications;
using ValsaNia.Contracts.Features.DevelopmentTools.Notifications;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Presentation;
using ValsaNia.Contracts;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// Designed to be consumed by a view and not be broken down into smaller parts.
/// </summary>
public sealed class SystemOverviewViewModel<TControl> : OverviewViewModel,
    INotificationListner<AudioComponentRegistryUpdateNotification>,
    INotificationListner<AudioComponentStatusChangedNotification>,
    INotificationListner<VolumeChangedNotification>,
    INotificationListner<NowPlayingChangedNotification>,
    INotificationListner<ValsaNiaStreamPlaybackEndedNotification>,
    INotificationListner<PlaybackDevicesChangedNotification>,
    INotificationListner<InputSelectionChangedNotification>,
    INotificationListner<EntitlementsChangedNotification>,
    INotificationListner<ApplyDevelopmentConfigurationNotification>,
    IDisposable where TControl : class
{
    private readonly IAudioComponentRegistry _registry;
    private readonly ITopologyStateService _topologyState;
    private readonly INotificationService _notificationService;
    private readonly IDispatcherService _dispatcher;
    private readonly IEcosystemRegistry _ecosystemRegistry;
    private readonly IAutoDetectService _autoDetectService;
    private readonly IConnectionInferenceService _connectionInferenceService;
    private readonly IOnlineServiceAttributionService _onlineServiceAttributionService;
    private readonly IAudioComponentManager _audioComponentManager;
    private readonly IAudioComponentCapabilitiesResolver _capabilitiesResolver;
    private readonly IDeviceLinkService _deviceLinkService;
    private readonly IProductInformationCatalog _productInfoCatalog;
    private readonly IFeatureManager _featureManager;
    private readonly IDeviceControlEntitlementService _controlEntitlement;
    private readonly IFavoriteDevicesService _favoriteDevicesService;
    private readonly IFavoriteDeviceAddInterceptorRegistry _favoriteAddInterceptors;
    /// <summary>
    /// Optional, because Create resolves it with GetService. Every use goes through a
    /// null-conditional call, so telemetry is simply skipped when it is absent.
    /// </summary>
    private readonly IUsageTelemetry? _usageTelemetry;
    /// <summary>
    /// Ids this instance has acquired from _audioComponentManager. SyncComponentAcquisitions
    /// acquires and releases against this set, and Dispose releases whatever remains, so each
    /// acquire is paired with one release under the same owner tag.
    /// </summary>
    private readonly HashSet<string> _acquiredComponentIds = new();
    private bool _disposed;
    /// <summary>
    /// Guards _inferenceInProgress and _inferenceQueued. InferConnectionsAsync reads and writes
    /// both from whatever thread its continuation resumes on, so each access goes through this
    /// lock.
    /// </summary>
    private readonly object _inferenceLock = new();
    private bool _inferenceInProgress;
    /// <summary>
    /// Set when InferConnectionsAsync is called while a run is active. The running loop consumes it
    /// and does one more pass, so any number of overlapping calls collapse into a single rerun.
    /// </summary>
    private bool _inferenceQueued;
    /// <summary>
    /// Last now-playing info seen per local software component. It is kept so that a later change
    /// of playback target can re-route the same info without fetching it again.
    /// </summary>
    private readonly Dictionary<string, CurrentTrackInfo> _localSoftwarePlaybackStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Playback target node id per local software component. A null value means its active device
    /// matched no node. A missing entry means no device list has been seen yet, in which case
    /// RouteLocalSoftwarePlaybackState falls back to the local PC node.
    /// </summary>
    private readonly Dictionary<string, string?> _localSoftwarePlaybackTargetIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The node each local software component's playback is currently shown on. It lets the routed
    /// info be cleared from exactly that node when the target changes or playback stops.
    /// </summary>
    private readonly Dictionary<string, string> _appliedLocalSoftwareNodeIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Node ids currently playing a track whose origin is PlaybackOrigin.ValsaNiaStream. For these,
    /// UpdateConnectionFlowStates lights the network route from the local PC instead of walking
    /// upstream, and the playback-ended handler reacts only to ids in this set.
    /// </summary>
    private readonly HashSet<string> _valsaNiaStreamTargetIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last album-art request key per node. When now-playing info repeats with the same art source,
    /// QueueAlbumArtLoad compares against this and returns without starting another load.
    /// </summary>
    private readonly Dictionary<string, string> _albumArtRequestKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-node counter, incremented by every new load and by every clear. A finished load applies
    /// its bitmap only if the counter still equals the version it started with, so late results
    /// from superseded requests are dropped.
    /// </summary>
    private readonly Dictionary<string, int> _albumArtRequestVersions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so every instance shares one client, and its connections, for all album-art
    /// downloads over the process lifetime.
    /// </summary>
    private static readonly HttpClient _albumArtHttpClient = CreateAlbumArtHttpClient();
    /// <summary>
    /// Colors handed to new rooms in rotation by AddRoom.
    /// </summary>
    private static readonly string[] RoomPalette = RoomViewModel.Palette;

    /// <summary>
    /// Canvas nodes. RefreshNodes reconciles this collection with stored state, and it is what the
    /// flow, layout, selection and room logic treat as present.
    /// </summary>
    public ObservableCollection<DeviceNodeViewModel> Nodes { get; } = new();
    public ObservableCollection<ConnectionViewModel> Connections { get; } = new();
    /// <summary>
    /// Every node in this collection also has IsSelected set. Each selection path changes both
    /// together and then passes this collection to SelectionPanel.UpdateSelection.
    /// </summary>
    public ObservableCollection<DeviceNodeViewModel> SelectedNodes { get; } = new();
    public ObservableCollection<RoomViewModel> Rooms { get; } = new();
    /// <summary>
    /// Reconciled by key in RefreshLinksAsync rather than cleared and rebuilt, so unchanged links
    /// keep their view models.
    /// </summary>
    public ObservableCollection<DeviceLinkViewModel> Links { get; } = new();

    public SelectionPanelViewModel<TControl> SelectionPanel { get; }
    public AddNodeViewModel AddNodePanel { get; }
    public AddRoomViewModel AddRoomPanel { get; } = new();
    public EditNodeViewModel EditNodePanel { get; } = new();
    public WelcomeViewModel WelcomePanel { get; } = new();
    /// <summary>
    /// Assigned in the constructor only after the other panels are wired, because its AddRequested
    /// callback refers to the rest of the view model.
    /// </summary>
    public AutoDetectViewModel AutoDetectPanel { get; private set; }

    private double _zoomLevel = 1.0;
    private double _canvasOffsetX;
    private double _canvasOffsetY;
    private bool _isLegendVisible = true;

    public double CanvasOffsetX
    {
        get => _canvasOffsetX;
        set => SetField(ref _canvasOffsetX, value, nameof(CanvasOffsetX));
    }

    public double CanvasOffsetY
    {
        get => _canvasOffsetY;
        set => SetField(ref _canvasOffsetY, value, nameof(CanvasOffsetY));
    }

    public double ZoomLevel
    {
        get => _zoomLevel;
        // Values outside 0.4 to 2.5 are clamped before SetField stores them: setting 3.0 stores
        // 2.5 and setting 0.1 stores 0.4.
        set => SetField(ref _zoomLevel, Math.Clamp(value, 0.4, 2.5), nameof(ZoomLevel));
    }

    public bool IsLegendVisible
    {
        get => _isLegendVisible;
        set => SetField(ref _isLegendVisible, value, nameof(IsLegendVisible));
    }

    public ICommand ClearSelectionCommand { get; }
    public ICommand OpenAddNodeDialogCommand { get; }
    public ICommand OpenAddRoomDialogCommand { get; }
    public ICommand OpenAutoDetectCommand { get; }
    public ICommand RemoveSelectedNodesCommand { get; }
    public ICommand RemoveSelectedRoomsCommand { get; }

    /// <summary>
    /// Internal; Create resolves every argument from a service provider. bindControl is handed
    /// unchanged to the selection panel and may be null.
    /// </summary>
    internal SystemOverviewViewModel(
        IAudioComponentRegistry registry,
        ITopologyStateService topologyState,
        INotificationService notificationService,
        IDispatcherService dispatcher,
        IEcosystemRegistry ecosystemRegistry,
        IAutoDetectService autoDetectService,
        IConnectionInferenceService connectionInferenceService,
        IOnlineServiceAttributionService onlineServiceAttributionService,
        IFeatureManager featureManager,
        IAudioComponentManager audioComponentManager,
        IAudioComponentCapabilitiesResolver capabilitiesResolver,
        IDeviceLinkService deviceLinkService,
        IFavoriteDevicesService favoriteDevicesService,
        IProductInformationCatalog productInfoCatalog,
        IUserSettings userSettings,
        IDeviceControlEntitlementService controlEntitlement,
        IExternalUrlService externalUrlService,
        IFavoriteDeviceAddInterceptorRegistry favoriteAddInterceptors,
        IUsageTelemetry? usageTelemetry = null,
        Action<TControl, IMultiComponentPanelControlViewModel>? bindControl = null)
    {
        _registry = registry;
        _topologyState = topologyState;
        _notificationService = notificationService;
        _dispatcher = dispatcher;
        _ecosystemRegistry = ecosystemRegistry;
        _autoDetectService = autoDetectService;
        _connectionInferenceService = connectionInferenceService;
        _onlineServiceAttributionService = onlineServiceAttributionService;
        _audioComponentManager = audioComponentManager;
        _capabilitiesResolver = capabilitiesResolver;
        _deviceLinkService = deviceLinkService;
        _productInfoCatalog = productInfoCatalog;
        _featureManager = featureManager;
        _controlEntitlement = controlEntitlement;
        _favoriteDevicesService = favoriteDevicesService;
        _favoriteAddInterceptors = favoriteAddInterceptors;
        _usageTelemetry = usageTelemetry;

        // The add-node panel gets the favorites service so it can offer stored favorites alongside
        // node types.
        AddNodePanel = new AddNodeViewModel(favoriteDevicesService);
        SelectionPanel = new SelectionPanelViewModel<TControl>(
            featureManager, audioComponentManager, dispatcher, deviceLinkService, userSettings, controlEntitlement, externalUrlService, usageTelemetry, bindControl);
        // Unsubscribed in Dispose. The handler also returns early once disposed, covering a raise
        // that is already in progress.
        favoriteDevicesService.FavoriteDevicesChanged += OnFavoriteDevicesChanged;
        // Not awaited. StoreDeviceAsFavoriteAsync reports its own failures to the panel, and its
        // reentrancy flag ignores a second request while one is still running.
        SelectionPanel.StoreDeviceRequested += (_, node) => _ = StoreDeviceAsFavoriteAsync(node);
        // Passing addToSelection true makes SelectNode toggle: a selected device is deselected,
        // and an unselected one is added.
        SelectionPanel.DeviceRemoveRequested += (_, device) => SelectNode(device, true);
        SelectionPanel.LinksChanged += (_, _) => _ = RefreshLinksAsync();
        SelectionPanel.RoomChanged += (_, room) => OnRoomChanged(room);
        SelectionPanel.RoomDeleteRequested += (_, room) => RemoveRoom(room);
        SelectionPanel.SelectedComponentsRemoveRequested += (_, _) => RemoveSelectedNodes();
        // Both property editors route through ApplyNodeEdit or ApplyPortEdit, which also drop
        // connections that no longer fit the edited ports.
        SelectionPanel.ManualNodeProperties.Changed += (_, result) => ApplyNodeEdit(result.Node, result.NewNodeType);
        SelectionPanel.PortProperties.Changed += (_, result) => ApplyPortEdit(result.Node, result.Ports);

        ClearSelectionCommand = CreateCommand(_ => ClearSelection());
        OpenAddNodeDialogCommand = CreateCommand(_ => AddNodePanel.Open(Nodes.Select(n => n.DeviceId)));
        OpenAddRoomDialogCommand = CreateCommand(_ => AddRoomPanel.Open());
        OpenAutoDetectCommand = CreateCommand(_ => AutoDetectPanel.Open(Nodes.Select(n => n.DeviceId)));
        RemoveSelectedNodesCommand = CreateCommand(
            _ => RemoveSelectedNodes(),
            _ => SelectedNodes.Count > 0);
        RemoveSelectedRoomsCommand = CreateCommand(
            _ => RemoveSelectedRooms(),
            _ => Rooms.Any(r => r.IsSelected));

        AddNodePanel.NodeTypeChosen += (_, nodeType) => AddManualNode(nodeType);
        AddNodePanel.FavoriteDeviceChosen += (_, favoriteId) => AddFavoriteToCanvas(favoriteId);
        AddRoomPanel.Confirmed += (_, name) => AddRoom(name);
        EditNodePanel.Confirmed += (_, result) => ApplyNodeEdit(result.Node, result.NewNodeType);

        // Auto-detect panel callback
        AutoDetectPanel = new AutoDetectViewModel(autoDetectService, dispatcher);
        // Runs the whole auto-detect import in order. Each detected component is registered or
        // mapped to an existing registration, and nodes are rebuilt once. Detected network nodes
        // and their related nodes are then added, and everything is laid out. Inference, badges
        // and state fetches are awaited one after another before connections are reloaded and
        // zoom-to-fit is requested.
        AutoDetectPanel.AddRequested = async (audioComponents, networkNodes) =>
        {
            // Counts are bucketed, not sent raw: 3 audio components and 12 network nodes are
            // tracked as "audio:2-4;network:10+".
            _usageTelemetry?.Track(
                "system-overview",
                "auto-detect-added",
                "audio:" + CountBucket(audioComponents.Count) + ";network:" + CountBucket(networkNodes.Count));

            // Maps each detected id to the registration that actually goes on the canvas, so
            // AddRelatedNodes below can build its context from that registration.
            var canonicalByDetectedId = new Dictionary<string, AudioComponentRegistration>();
            foreach (var reg in audioComponents)
            {
                // When another registration already shares this device's MAC or host name, that
                // existing registration is used. The detected duplicate is then never registered,
                // because ReferenceEquals fails for it.
                var canonical = ResolveCanonicalRegistration(reg);
                canonicalByDetectedId[reg.Id] = canonical;

                // Register the newly detected component first
                if (ReferenceEquals(canonical, reg))
                {
                    _registry.Register(reg);
                }

                // Both the id and a full snapshot are stored, so RecreateCanvasDeviceRegistrations
                // can rebuild the registration in a later session if no provider has registered it
                // yet.
                _topologyState.AddCanvasDevice(canonical.Id);
                _topologyState.SaveCanvasDevice(BuildCanvasDeviceSnapshot(canonical));
            }

            // Refresh nodes once after registries are aligned
            RefreshNodes();

            // Added after RefreshNodes, so their default Y, derived from Nodes.Count, lands below
            // the nodes just created. TypeAwareAutoLayout repositions them anyway.
            foreach (var manual in networkNodes)
            {
                AddDetectedManualNode(manual);
            }

            // Accumulated with |= so that every registration is processed. Flow states are
            // recomputed once, and only if at least one related connection was added.
            var addedRelatedNodes = false;
            foreach (var reg in audioComponents)
            {
                addedRelatedNodes |= AddRelatedNodes(reg, canonicalByDetectedId[reg.Id]);
            }

            if (addedRelatedNodes)
            {
                UpdateConnectionFlowStates();
            }

            // Replaces every default position given above and saves the new positions through the
            // topology state.
            TypeAwareAutoLayout();

            // Inference is coalesced: if another inference is already running, this await returns
            // almost at once and the running inference makes one more pass.
            await InferConnectionsAsync();
            await UpdateOnlineServiceBadgesAsync();
            await InitializeConnectedComponentStateAsync();
            // The awaits above use ConfigureAwait(false), so these UI updates are marshalled
            // through the dispatcher. RefreshConnections reloads connections from stored state,
            // which includes the inferred ones, and then recomputes activity.
            _dispatcher.Invoke(RefreshConnections);
            _dispatcher.Invoke(() => RequestZoomToFit?.Invoke(this, EventArgs.Empty));
        };

        // Registers this instance for the notification types it implements. Dispose unregisters
        // it, after which no handler should be reached.
        notificationService.RegisterListener(this, true);

        // Show welcome overlay on first load if the topology is empty (no canvas devices, no manual nodes).
        // OnActivated() is called when the tab is first opened, which is after construction,
        // so we defer the check to there via the _welcomeShownOnce guard.
        WelcomePanel.AutoDetectRequested += (_, _) => OpenAutoDetectCommand.Execute(null);
    }

    /// <summary>
    /// Set the first time OnActivated finds an empty topology, so the welcome overlay opens at most
    /// once for each instance.
    /// </summary>
    private bool _welcomeShownOnce;
    /// <summary>
    /// Reentrancy flag for StoreDeviceAsFavoriteAsync. It is cleared in that method's finally
    /// block, so a failure never leaves it set.
    /// </summary>
    private bool _storeDeviceInProgress;

    /// <summary>
    /// Storing or removing a favorite can change what the entitlement service lets the user
    /// control. View-only flags and the panel are therefore recomputed through the dispatcher,
    /// because this event may be raised on another thread.
    /// </summary>
    private void OnFavoriteDevicesChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _dispatcher.Invoke(RefreshControlEntitlements);
    }

    /// <summary>
    /// Idempotent: the _disposed flag turns later calls into no-ops. RefreshNodes,
    /// SyncComponentAcquisitions, OnActivated and the favorites handler check the same flag, so a
    /// late callback cannot reacquire components after they are released here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _notificationService.UnregisterListener(this);
        _favoriteDevicesService.FavoriteDevicesChanged -= OnFavoriteDevicesChanged;
        AutoDetectPanel.Dispose();
        SelectionPanel.Dispose();

        // Uses the same owner tag that SyncComponentAcquisitions passes to AcquireAsync.
        foreach (var componentId in _acquiredComponentIds)
        {
            _audioComponentManager.Release(componentId, "SystemOverviewViewModel");
        }
        _acquiredComponentIds.Clear();
        // With the versions cleared, any album-art load still in flight finds no entry when it
        // completes and never assigns its bitmap.
        _albumArtRequestVersions.Clear();
    }

    /// <summary>
    /// Runs on every activation, not only the first. Missing registrations are recreated from
    /// stored canvas devices before RefreshNodes, so those devices get nodes. Connections and rooms
    /// are then rebuilt, and links, badges and device state are fetched without awaiting.
    /// </summary>
    public void OnActivated()
    {
        if (_disposed)
        {
            return;
        }

        // The welcome check below runs before any refresh, so it reflects stored state rather than
        // the node collections.
        _usageTelemetry?.Track("system-overview", "opened");

        // Show the welcome overlay the first time the tab is opened with an empty topology
        var showWelcome = !_welcomeShownOnce
            && _topologyState.GetCanvasDeviceIds().Count == 0
            && _topologyState.GetManualNodes().Count == 0;
        if (showWelcome)
        {
            _welcomeShownOnce = true;
        }

        RecreateCanvasDeviceRegistrations();
        RefreshNodes();
        RefreshConnections();
        RefreshRooms();
        _ = RefreshLinksAsync();
        _ = UpdateOnlineServiceBadgesAsync();
        _ = InitializeConnectedComponentStateAsync();

        if (showWelcome)
        {
            WelcomePanel.Open();
        }
    }

    // Callbacks — set by the view / UI layer
    public event EventHandler? RequestZoomToFit;
    /// <summary>
    /// Raised by AddManualNode after the new node has been added and selected. Nodes created by
    /// auto-detect or by refreshing state do not raise it.
    /// </summary>
    public event EventHandler<DeviceNodeViewModel>? ManualNodeAdded;

    /// <summary>
    /// Every dependency is required except usage telemetry, which uses GetService and may come back
    /// null. A missing required service makes GetRequiredService throw.
    /// </summary>
    internal static SystemOverviewViewModel<TControl> Create(
        IServiceProvider services,
        Action<TControl, IMultiComponentPanelControlViewModel>? bindControl)
    {
        return new SystemOverviewViewModel<TControl>(
            services.GetRequiredService<IAudioComponentRegistry>(),
            services.GetRequiredService<ITopologyStateService>(),
            services.GetRequiredService<INotificationService>(),
            services.GetRequiredService<IDispatcherService>(),
            services.GetRequiredService<IEcosystemRegistry>(),
            services.GetRequiredService<IAutoDetectService>(),
            services.GetRequiredService<IConnectionInferenceService>(),
            services.GetRequiredService<IOnlineServiceAttributionService>(),
            services.GetRequiredService<IFeatureManager>(),
            services.GetRequiredService<IAudioComponentManager>(),
            services.GetRequiredService<IAudioComponentCapabilitiesResolver>(),
            services.GetRequiredService<IDeviceLinkService>(),
            services.GetRequiredService<IFavoriteDevicesService>(),
            services.GetRequiredService<IProductInformationCatalog>(),
            services.GetRequiredService<IUserSettings>(),
            services.GetRequiredService<IDeviceControlEntitlementService>(),
            services.GetRequiredService<IExternalUrlService>(),
            services.GetRequiredService<IFavoriteDeviceAddInterceptorRegistry>(),
            services.GetService<IUsageTelemetry>(),
            bindControl);
    }

    // MARK: - Notification handlers

    public Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
    {
        // A registry change rebuilds nodes and starts a badge update; connections and per-device
        // state are not reloaded here.
        RefreshNodes();
        _ = UpdateOnlineServiceBadgesAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Handles two cases. A component without a node is acted on only when it is local software,
    /// whose status feeds the local PC node. A component with a node has its status fields set, and
    /// on connect its device state is fetched again.
    /// </summary>
    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponent.Id);
        if (node == null)
        {
            var reg = _registry.FindRegistrationById(notification.AudioComponent.Id);
            if (reg != null && reg.IsLocalSoftware)
            {
                if (notification.NewStatus == AudioComponentStatus.Connected)
                {
                    // On connect, the software's playback target and current track are fetched in
                    // the background. On any other status, its routed info is cleared from
                    // whichever node showed it, and its cached track and target are forgotten.
                    RunBestEffortInBackground(() => InitializeLocalSoftwareStateAsync(notification.AudioComponent));
                }
                else
                {
                    ClearRoutedLocalSoftwareState(notification.AudioComponent.Id);
                    _localSoftwarePlaybackStates.Remove(notification.AudioComponent.Id);
                    _localSoftwarePlaybackTargetIds.Remove(notification.AudioComponent.Id);
                }
                // The local PC node summarizes every active local software component, so it is
                // recomputed on each such status change.
                UpdateLocalPcConnectionState();
            }
            return Task.CompletedTask;
        }

        // Lookup at 369 compares ids exactly, so a notification whose id differs from the node's
        // only by case falls into the no-node branch above.
        node.IsConnected = notification.NewStatus == AudioComponentStatus.Connected;
        node.IsConnecting = notification.NewStatus == AudioComponentStatus.Connecting;
        node.StatusText = notification.NewStatus switch
        {
            AudioComponentStatus.Connecting => "Connecting...",
            AudioComponentStatus.Connected => "Connected",
            _ => "Disconnected",
        };

        // Any status other than Connected clears the active input, so a disconnected node no
        // longer carries the source it reported earlier.
        if (notification.NewStatus != AudioComponentStatus.Connected)
        {
            node.ActiveInputSourceId = "";
            node.ActiveInputSourceName = "";
            node.ActiveInputSourceTransport = AudioSourceTransport.Unknown;
        }

        // Each fetch runs separately. One capability failing or missing therefore does not stop
        // the other two.
        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            RunBestEffortInBackground(() => InitializeNodeVolumeAsync(node, notification.AudioComponent));
            RunBestEffortInBackground(() => InitializeNodeInputSourceAsync(node, notification.AudioComponent));
            RunBestEffortInBackground(() => InitializeNodeNowPlayingAsync(node, notification.AudioComponent));
        }

        // Links and badges are refreshed on every status change, while connection inference runs
        // only when a component has just connected.
        RunBestEffortInBackground(RefreshLinksAsync);
        RunBestEffortInBackground(UpdateOnlineServiceBadgesAsync);
        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            RunBestEffortInBackground(InferConnectionsAsync);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the operation on the thread pool and swallows any exception. Nothing awaits the
    /// returned task, so callers cannot observe completion. Results reach the nodes only through
    /// the dispatcher calls inside each operation.
    /// </summary>
    private static void RunBestEffortInBackground(Func<Task> operation)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await operation().ConfigureAwait(false);
            }
            catch
            {
                // These refreshes request device-specific data and may legitimately fail.
                // Failing one refresh must not cancel the remaining best-effort refreshes.
            }
        });
    }

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponent.Id);
        if (node == null) return Task.CompletedTask;

        // Only nodes already on the canvas are updated; a volume change for a component without a
        // node is dropped.
        UpdateNodeVolume(node, notification.Volume, notification.IsMuted);
        return Task.CompletedTask;
    }

    public Task HandleNotification(InputSelectionChangedNotification notification)
    {
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponentId);
        if (node == null) return Task.CompletedTask;

        // Clear stale name immediately so the target column stops coloring the connection
        // and no longer labels it with the previous source name while the round-trip
        // to resolve the new source name is in flight.
        node.ActiveInputSourceName = "";
        node.ActiveInputSourceTransport = AudioSourceTransport.Unknown;
        node.ActiveInputSourceId = notification.NewInputSourceId;
        UpdateConnectionFlowStates();

        // Not awaited. The resolved name arrives later through the dispatcher and is discarded if
        // another selection has replaced this input id by then.
        ResolveInputSourceNameAsync(node, notification.NewInputSourceId);
        return Task.CompletedTask;
    }

    public Task HandleNotification(NowPlayingChangedNotification notification)
    {
        // A component with its own node shows its track there directly. Local software has no node
        // of its own, so its playback is routed to its playback target instead. Any other
        // component without a node is ignored.
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponentId);
        if (node != null)
        {
            ApplyNowPlayingInfo(node, notification.CurrentTrackInfo);
            return Task.CompletedTask;
        }

        var registration = _registry.FindRegistrationById(notification.AudioComponentId);
        if (registration != null && registration.IsLocalSoftware)
        {
            RouteLocalSoftwarePlaybackState(notification.AudioComponentId, notification.CurrentTrackInfo);
        }

        return Task.CompletedTask;
    }

    public Task HandleNotification(ValsaNiaStreamPlaybackEndedNotification notification)
    {
        // Only targets that were recorded as playing a ValsaNia stream are handled here.
        if (!_valsaNiaStreamTargetIds.Contains(notification.AudioComponentId))
        {
            return Task.CompletedTask;
        }

        // Matched case-insensitively, like the set itself. When the node is gone the id is removed
        // from the set directly, because ClearNowPlayingState, which would otherwise remove it,
        // needs a node.
        var node = Nodes.FirstOrDefault(candidate =>
            candidate.DeviceId.Equals(notification.AudioComponentId, StringComparison.OrdinalIgnoreCase));
        if (node != null)
        {
            ClearNowPlayingState(node);
        }
        else
        {
            _valsaNiaStreamTargetIds.Remove(notification.AudioComponentId);
        }

        UpdateConnectionFlowStates();
        return Task.CompletedTask;
    }

    public Task HandleNotification(PlaybackDevicesChangedNotification notification)
    {
        // The != true test covers both a missing registration (null) and a registration that is
        // not local software.
        var registration = _registry.FindRegistrationById(notification.AudioComponentId);
        if (registration?.IsLocalSoftware != true)
        {
            return Task.CompletedTask;
        }

        UpdateLocalSoftwarePlaybackTarget(notification.AudioComponentId, notification.Devices);
        return Task.CompletedTask;
    }

    private void UpdateLocalSoftwarePlaybackTarget(
        string audioComponentId,
        IReadOnlyCollection<PlaybackDeviceInfo> devices)
    {
        // Only the first device flagged IsActive counts. With none active the stored target
        // becomes null, which RouteLocalSoftwarePlaybackState treats as no target rather than
        // falling back to the local PC.
        var activeDevice = devices.FirstOrDefault(device => device.IsActive);
        var target = activeDevice is null
            ? null
            : PlaybackDeviceNodeMatcher.FindTarget(activeDevice, Nodes, FindLocalPcNode());
        _localSoftwarePlaybackTargetIds[audioComponentId] = target?.DeviceId;

        // If a track is already cached for this software, it is re-routed at once, so the display
        // follows the device switch without waiting for the next now-playing notification.
        if (_localSoftwarePlaybackStates.TryGetValue(audioComponentId, out var info))
        {
            RouteLocalSoftwarePlaybackState(audioComponentId, info);
        }
    }

    /// <summary>
    /// Copies track info into the node: null text fields become empty strings and a null IsLossless
    /// becomes false. isRoutedPlayback marks info that belongs to local software rather than the
    /// device itself; ClearRoutedLocalSoftwareState checks this mark before clearing.
    /// </summary>
    private void ApplyNowPlayingInfo(
        DeviceNodeViewModel node,
        CurrentTrackInfo info,
        bool isRoutedPlayback = false)
    {
        node.IsPlaying = info.IsPlaying;
        node.NowPlayingTrack = info.TrackName ?? "";
        node.NowPlayingArtist = info.Artists ?? "";
        node.NowPlayingSource = info.Source ?? "";
        node.NowPlayingSourceTransport = info.SourceTransport;
        node.IsPlaybackSourceRouted = isRoutedPlayback;
        // Membership of the stream set follows the latest info. Only a playing track with the
        // ValsaNiaStream origin keeps the node in it, so a pause or a track from another origin
        // removes it.
        if (info.IsPlaying && info.PlaybackOrigin == PlaybackOrigin.ValsaNiaStream)
        {
            _valsaNiaStreamTargetIds.Add(node.DeviceId);
        }
        else
        {
            _valsaNiaStreamTargetIds.Remove(node.DeviceId);
        }
        node.IsLossless = info.IsLossless ?? false;
        node.NowPlayingQualityLabel = BuildQualityLabel(info);
        // Queued before the flow update. The queue call returns quickly and does nothing when the
        // art request key has not changed.
        QueueAlbumArtLoad(node, info);
        UpdateConnectionFlowStates();
    }

    /// <summary>
    /// Shows local software playback on its target node. Example: software S has no target entry
    /// yet, so its playing track goes to the local PC node P, and S→P is recorded. When a device
    /// list later makes node A the target, the recorded P differs from A, so P's routed info is
    /// cleared and the track is applied to A.
    /// </summary>
    private void RouteLocalSoftwarePlaybackState(string audioComponentId, CurrentTrackInfo info)
    {
        // Guarded again because the device-list path reaches here too; anything that is not local
        // software is ignored.
        var registration = _registry.FindRegistrationById(audioComponentId);
        if (registration is not { IsLocalSoftware: true })
        {
            return;
        }

        _localSoftwarePlaybackStates[audioComponentId] = info;
        // Target resolution: a recorded blank target gives no node, a recorded id gives that node
        // (case-insensitive), and no record at all falls back to the local PC node.
        DeviceNodeViewModel? targetNode = _localSoftwarePlaybackTargetIds.TryGetValue(audioComponentId, out var targetId)
            ? string.IsNullOrWhiteSpace(targetId)
                ? null
                : Nodes.FirstOrDefault(node => node.DeviceId.Equals(targetId, StringComparison.OrdinalIgnoreCase))
            : FindLocalPcNode();

        // The same target already shows this software's playback, so the node is updated in place
        // without being cleared first.
        if (info.IsPlaying &&
            targetNode is not null &&
            _appliedLocalSoftwareNodeIds.TryGetValue(audioComponentId, out var currentNodeId) &&
            currentNodeId.Equals(targetNode.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            ApplyNowPlayingInfo(targetNode, info, isRoutedPlayback: true);
            return;
        }

        // Otherwise the previous node is cleared first. The method stops there if the track is not
        // playing or there is no target; otherwise it applies the info to the new target and
        // records it.
        ClearRoutedLocalSoftwareState(audioComponentId);
        if (!info.IsPlaying || targetNode is null)
        {
            UpdateConnectionFlowStates();
            return;
        }

        ApplyNowPlayingInfo(targetNode, info, isRoutedPlayback: true);
        _appliedLocalSoftwareNodeIds[audioComponentId] = targetNode.DeviceId;
    }

    /// <summary>
    /// Does nothing unless a node was recorded for this software. The record is removed either way.
    /// The node is cleared only while it still holds routed playback whose source equals the
    /// software's BrandName, so a device that has since reported its own playback is left
    /// untouched.
    /// </summary>
    private void ClearRoutedLocalSoftwareState(string audioComponentId)
    {
        if (!_appliedLocalSoftwareNodeIds.Remove(audioComponentId, out var nodeId))
        {
            return;
        }

        var registration = _registry.FindRegistrationById(audioComponentId);
        var node = Nodes.FirstOrDefault(candidate =>
            candidate.DeviceId.Equals(nodeId, StringComparison.OrdinalIgnoreCase));
        if (node is not null &&
            registration is not null &&
            node.IsPlaybackSourceRouted &&
            node.NowPlayingSource.Equals(registration.BrandName, StringComparison.OrdinalIgnoreCase))
        {
            ClearNowPlayingState(node);
        }
    }

    /// <summary>
    /// The local PC is a manual computer node flagged IsLocalMachine. If several exist, the first
    /// in Nodes order is used everywhere.
    /// </summary>
    private DeviceNodeViewModel? FindLocalPcNode() =>
        Nodes.FirstOrDefault(node => node.IsManualNode && node.NodeType is ComputerNodeType { IsLocalMachine: true });

    /// <summary>
    /// The local PC node shows the best status among active local software components: Connected if
    /// any is connected, otherwise Connecting if any is connecting, otherwise Disconnected. With no
    /// local software active it shows Disconnected.
    /// </summary>
    private void UpdateLocalPcConnectionState(DeviceNodeViewModel? localPcNode = null)
    {
        localPcNode ??= FindLocalPcNode();
        if (localPcNode is null)
        {
            return;
        }

        // Registration ids are collected case-insensitively so that active component ids match
        // regardless of case.
        var localSoftwareIds = _registry.GetAllRegistrations()
            .Where(registration => registration.IsLocalSoftware)
            .Select(registration => registration.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var localSoftwareComponents = _audioComponentManager.ActiveComponents
            .Where(component => localSoftwareIds.Contains(component.Id))
            .ToList();
        var isConnected = localSoftwareComponents.Any(component =>
            component.Status == AudioComponentStatus.Connected);
        var isConnecting = localSoftwareComponents.Any(component =>
            component.Status == AudioComponentStatus.Connecting);

        localPcNode.IsConnected = isConnected;
        localPcNode.IsConnecting = !isConnected && isConnecting;
        localPcNode.StatusText = isConnected
            ? "Connected"
            : isConnecting ? "Connecting..." : "Disconnected";
    }

    /// <summary>
    /// Resets every now-playing field on the node and removes it from the stream set. Bumping the
    /// album-art version invalidates any load still running for this node. Removing the request key
    /// lets the same art load again when playback resumes.
    /// </summary>
    private void ClearNowPlayingState(DeviceNodeViewModel node)
    {
        _valsaNiaStreamTargetIds.Remove(node.DeviceId);
        node.IsPlaying = false;
        node.NowPlayingTrack = "";
        node.NowPlayingArtist = "";
        node.NowPlayingSource = "";
        node.NowPlayingSourceTransport = AudioSourceTransport.Unknown;
        node.IsPlaybackSourceRouted = false;
        node.NowPlayingQualityLabel = "";
        node.IsLossless = false;
        node.AlbumArtBitmap = null!;
        _albumArtRequestKeys.Remove(node.DeviceId);
        _albumArtRequestVersions[node.DeviceId] = _albumArtRequestVersions.GetValueOrDefault(node.DeviceId) + 1;
    }

    /// <summary>
    /// Builds a short quality label from whatever fields are present, joined with " · ". When
    /// nothing is known, the result is an empty string.
    /// </summary>
    private static string BuildQualityLabel(CurrentTrackInfo info)
    {
        var parts = new List<string>();

        // The codec takes precedence over the lossless flag. The flag supplies a label only when
        // no codec is known, and a null flag adds nothing.
        if (!string.IsNullOrEmpty(info.Codec))
            parts.Add(info.Codec.ToUpperInvariant());
        else if (info.IsLossless == true)
            parts.Add("LOSSLESS");
        else if (info.IsLossless == false)
            parts.Add("LOSSY");

        if (info.SampleRateHz != null)
        {
            // Hz to kHz: 48000 gives 48.0, a whole number, formatted as "48 kHz". 44100 gives
            // 44.1, formatted with one decimal as "44.1 kHz".
            var kHz = info.SampleRateHz.Value / 1000.0;
            var kHzStr = kHz == Math.Floor(kHz)
                ? $"{kHz:0} kHz"
                : $"{kHz:0.#} kHz";
            if (info.BitDepth != null)
                parts.Add($"{kHzStr} / {info.BitDepth}-bit");
            else
                parts.Add(kHzStr);
        }
        else if (info.BitDepth != null)
            parts.Add($"{info.BitDepth}-bit");

        // Bitrate is added when it is the only information or when the track is not known to be
        // lossless. A FLAC track flagged lossless at 44100 Hz, 16-bit and 1411 kbps gives "FLAC ·
        // 44.1 kHz / 16-bit". An MP3 flagged lossy at 44100 Hz and 320 kbps gives "MP3 · 44.1 kHz
        // · 320 kbps".
        if (parts.Count == 0 && info.BitrateKbps != null)
            parts.Add($"{info.BitrateKbps} kbps");
        else if (info.BitrateKbps != null && info.IsLossless != true)
            parts.Add($"{info.BitrateKbps} kbps");

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The eight-second timeout bounds each candidate download separately, and the Accept header
    /// asks servers for images only.
    /// </summary>
    private static HttpClient CreateAlbumArtHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8),
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValsaNia/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("image/*");
        return client;
    }

    /// <summary>
    /// Builds a key that identifies where the art comes from, and starts a background load only
    /// when that key differs from the node's previous one. Inline bytes win over URLs. The inline
    /// key uses source, artists, track and byte length instead of the bytes themselves.
    /// </summary>
    private void QueueAlbumArtLoad(DeviceNodeViewModel node, CurrentTrackInfo info)
    {
        var data = info.AlbumArtData;
        // Candidate URLs: the primary first, then the fallbacks. Blanks are removed and
        // case-insensitive duplicates dropped, keeping first-seen order.
        var urls = new[] { info.AlbumArtUrl }
            .Concat(info.AlbumArtFallbackUrls)
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Fields are joined with the U+001F unit separator, so adjacent values cannot run together
        // into an equal key. With neither bytes nor URLs the key is null.
        var requestKey = data is { Length: > 0 }
            ? $"inline\u001f{info.Source}\u001f{info.Artists}\u001f{info.TrackName}\u001f{data.Length}"
            : urls.Length > 0
                ? "url\u001f" + string.Join('\u001f', urls)
                : null;

        // An ordinal match with the previous key means the art source is unchanged. The current
        // bitmap and any load in flight are then left alone.
        if (_albumArtRequestKeys.TryGetValue(node.DeviceId, out var existingKey) &&
            string.Equals(existingKey, requestKey, StringComparison.Ordinal))
        {
            return;
        }

        // A null key is stored too, so repeated info without art stays a no-op after the first
        // clear.
        _albumArtRequestKeys[node.DeviceId] = requestKey;
        var nodeId = node.DeviceId;
        // The version is bumped before any work starts, so a load started earlier for this node
        // can no longer apply its result.
        var requestVersion = _albumArtRequestVersions.GetValueOrDefault(nodeId) + 1;
        _albumArtRequestVersions[nodeId] = requestVersion;

        // No art source: the bitmap is cleared right away on the caller's thread, and the bumped
        // version keeps an earlier load from overwriting the cleared state.
        if (requestKey == null)
        {
            node.AlbumArtBitmap = null!;
            return;
        }

        // The remote album-art download and decode must run off the UI thread;
        // otherwise the whole application appears frozen until the request
        // completes or times out.
        _ = Task.Run(() => LoadAlbumArtAsync(node, data, urls, requestVersion));
    }

    /// <summary>
    /// Runs on the thread pool. Inline bytes are used if present; otherwise the candidates are
    /// downloaded. The result, possibly null, is applied through the dispatcher only if no newer
    /// request or clear has happened for this node. A null result leaves the card without art.
    /// </summary>
    private async Task LoadAlbumArtAsync(
        DeviceNodeViewModel node,
        byte[]? data,
        IReadOnlyList<string> urls,
        int requestVersion)
    {
        try
        {
            ImageData? bitmap = null;
            if (data is { Length: > 0 })
            {
                bitmap = DecodeImageBytes(data);
            }
            else if (urls.Count > 0)
            {
                bitmap = await DownloadAlbumArtAsync(urls).ConfigureAwait(false);
            }

            await _dispatcher.InvokeAsync(() =>
            {
                // A stream can be cleared or replaced while the transfer is in flight.
                if (_albumArtRequestVersions.TryGetValue(node.DeviceId, out var currentVersion) &&
                    currentVersion == requestVersion)
                {
                    node.AlbumArtBitmap = bitmap!;
                }
            }).ConfigureAwait(false);
        }
        catch
        {
            // Ignore failed album art loads; the card simply remains text-only.
        }
    }

    /// <summary>
    /// Tries each candidate in order and returns the first one that downloads; any failure moves on
    /// to the next. Returns null when every candidate fails or the list is empty.
    /// </summary>
    private static async Task<ImageData?> DownloadAlbumArtAsync(IReadOnlyList<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            try
            {
                var bytes = await _albumArtHttpClient.GetByteArrayAsync(candidate).ConfigureAwait(false);
                return DecodeImageBytes(bytes);
            }
            catch
            {
                // Try the next availability fallback until one returns decodable bytes.
            }
        }

        return null;
    }

    /// <summary>
    /// No pixel decoding happens here. The bytes are only Base64-encoded into ImageData.
    /// </summary>
    private static ImageData DecodeImageBytes(byte[] bytes)
    {
        return new ImageData(System.Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Re-derives each connection's activity reason from the set of components that are
    /// currently playing. For playback streamed from this computer, the network path from
    /// the local PC to the player is lit. Otherwise the walk goes upstream from the player;
    /// networking gear (router/switch) is a pass-through. Downstream receivers that have
    /// selected a connection as their input are lit as well.
    /// </summary>
    private void UpdateConnectionFlowStates()
    {
        // Ids of playing nodes, compared case-insensitively. When nothing is playing, every
        // connection's activity is cleared and no walk runs.
        var playingIds = Nodes
            .Where(n => n.IsPlaying)
            .Select(n => n.DeviceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A snapshot taken once, so the local walk functions all iterate the same stable list.
        var connections = Connections.ToList();

        if (playingIds.Count == 0)
        {
            foreach (var connection in connections)
            {
                connection.SetActivityReason(null);
            }
            return;
        }

        // Reasons are collected as a set per connection. The same sentence produced by several
        // walks appears once, while different playing devices each add their own line.
        var reasons = new Dictionary<ConnectionViewModel, HashSet<string>>();

        foreach (var id in playingIds)
        {
            // First always finds a node here, because each id was just taken from Nodes.
            var playingNode = Nodes.First(n => n.DeviceId == id);
            var playingDeviceName = playingNode.DeviceName;
            var playingSourceName = ConnectionActivitySourceMatcher.GetSourceDisplayName(playingNode);

            // Stream targets light the network route from the local PC. Other playing nodes walk
            // upstream along edges that match their source. Both kinds then walk downstream to
            // receivers that have selected the connection.
            if (_valsaNiaStreamTargetIds.Contains(id))
            {
                var localPcNode = FindLocalPcNode();
                if (localPcNode != null)
                {
                    foreach (var connection in FindPathFromLocalPc(localPcNode.DeviceId, id))
                    {
                        RecordReason(connection,
                            localPcNode.DeviceName + " is streaming local files to " + playingDeviceName +
                            "; this connection carries that local stream.");
                    }
                }
            }
            else
            {
                // Each walk gets a fresh visited set, so a device already visited for one playing
                // node can still be visited for another.
                AddDeviceUpstreamFlow(id, playingDeviceName, playingSourceName,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase), matchDeviceSource: true);
            }

            AddPassiveReceiverStreamFlow(id, playingDeviceName, playingSourceName,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        // Every connection is updated. Several reasons are joined with line breaks, and a
        // connection with no reason gets null, which clears earlier activity.
        foreach (var connection in connections)
        {
            connection.SetActivityReason(reasons.TryGetValue(connection, out var connectionReasons)
                ? string.Join(Environment.NewLine, connectionReasons)
                : null);
        }

        // Adds a reason to the connection's set of activity reasons.
        void RecordReason(ConnectionViewModel connection, string reason)
        {
            // Creates the connection's reason set on first use, using ordinal comparison.
            if (!reasons.TryGetValue(connection, out var existing))
            {
                existing = new HashSet<string>(StringComparer.Ordinal);
                reasons[connection] = existing;
            }
            existing.Add(reason);
        }

        // Walks upstream from a playing device, lighting incoming edges that carry the audio.
        // For audio devices, an edge is lit only if it matches the device's current playing
        // source. Behind a router/switch, any wired or wireless edge is forwarded blindly.
        void AddDeviceUpstreamFlow(
            string deviceId, string playingDeviceName, string playingSourceName,
            HashSet<string> walked, bool matchDeviceSource)
        {
            // The visited set stops cycles: a device that has already been walked is not entered
            // again in this walk.
            if (!walked.Add(deviceId)) return;

            var device = Nodes.FirstOrDefault(n => n.DeviceId == deviceId);
            foreach (var conn in connections.Where(c => c.TargetDeviceId == deviceId))
            {
                // At the playing device, and at upstream devices that are playing themselves, only
                // incoming edges that match that device's playing source light up. Past a router
                // or switch, every incoming Network or Wireless edge lights up, because the
                // matchDeviceSource flag is false there.
                bool lightThis = matchDeviceSource
                    ? device != null && ConnectionActivitySourceMatcher.MatchesPlayingSource(conn.Type, device)
                    : conn.Type is ConnectionType.Network or ConnectionType.Wireless;

                if (lightThis)
                {
                    RecordReason(conn,
                        $"{playingDeviceName} is playing from {playingSourceName}; " +
                        "this connection feeds that signal path.");

                    var source = Nodes.FirstOrDefault(n => n.DeviceId == conn.SourceDeviceId);
                    if (source != null)
                    {
                        // Walking continues only through forwarders or through sources that are
                        // playing themselves; a source that is not playing ends the walk on that
                        // branch. Example: amp A matches edge T→A, which lights. If T is a switch,
                        // all of T's incoming network edges light next. If T is a streamer that is
                        // not playing, the walk stops at T.
                        var isForwarder = source.NodeType is RouterNodeType or NetworkSwitchNodeType;
                        if (isForwarder)
                        {
                            AddDeviceUpstreamFlow(source.DeviceId, playingDeviceName, playingSourceName,
                                walked, matchDeviceSource: false);
                        }
                        else if (source.IsPlaying)
                        {
                            AddDeviceUpstreamFlow(source.DeviceId, playingDeviceName, playingSourceName,
                                walked, matchDeviceSource: true);
                        }
                    }
                }
            }
        }

        // Walks downstream from a playing device and lights every connection that the
        // downstream device has selected as its input.
        void AddPassiveReceiverStreamFlow(
            string deviceId, string playingDeviceName, string playingSourceName,
            HashSet<string> walked)
        {
            // Same cycle guard as the upstream walk, using this walk's own visited set.
            if (!walked.Add(deviceId)) return;

            foreach (var conn in connections.Where(c => c.SourceDeviceId == deviceId))
            {
                var downstream = Nodes.FirstOrDefault(n => n.DeviceId == conn.TargetDeviceId);
                if (downstream is null) continue;

                // Only connections the downstream device has selected as its input light up. The
                // walk then continues past that device, so a chain of receivers all light.
                if (!ConnectionActivitySourceMatcher.MatchesReceivingSource(conn.Type, downstream))
                    continue;

                RecordReason(conn,
                    $"{playingDeviceName} is playing from {playingSourceName}; " +
                    $"{downstream.DeviceName} has selected this connection as its input.");

                AddPassiveReceiverStreamFlow(conn.TargetDeviceId, playingDeviceName, playingSourceName, walked);
            }
        }

        // Breadth-first search over Network and Wireless edges, treated as undirected, giving a
        // shortest route by hop count. Example: with edges PC–Switch and Switch–Player, the path
        // is [PC–Switch, Switch–Player]. An unreachable target yields an empty list, and so does a
        // target equal to the local PC, since the backtrack loop never runs.
        IReadOnlyList<ConnectionViewModel> FindPathFromLocalPc(string localPcId, string targetDeviceId)
        {
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { localPcId };
            // For each reached device, the device it was reached from and the edge used, which the
            // backtrack below follows.
            var previous = new Dictionary<string, (string DeviceId, ConnectionViewModel Connection)>(StringComparer.OrdinalIgnoreCase);
            queue.Enqueue(localPcId);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                // Stops expanding once the target is dequeued; its parent entry is already
                // recorded.
                if (currentId.Equals(targetDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                var connectedEdges = connections.Where(connection =>
                    connection.Type is ConnectionType.Network or ConnectionType.Wireless &&
                    (connection.SourceDeviceId.Equals(currentId, StringComparison.OrdinalIgnoreCase) ||
                     connection.TargetDeviceId.Equals(currentId, StringComparison.OrdinalIgnoreCase)));

                foreach (var connection in connectedEdges)
                {
                    var nextId = connection.SourceDeviceId.Equals(currentId, StringComparison.OrdinalIgnoreCase)
                        ? connection.TargetDeviceId
                        : connection.SourceDeviceId;
                    // visited.Add fails for a device already seen, so each device keeps the first
                    // parent found. In breadth-first order, that parent lies on a route with the
                    // fewest hops.
                    if (!visited.Add(nextId))
                    {
                        continue;
                    }

                    previous[nextId] = (currentId, connection);
                    queue.Enqueue(nextId);
                }
            }

            if (!visited.Contains(targetDeviceId))
            {
                return Array.Empty<ConnectionViewModel>();
            }

            var path = new List<ConnectionViewModel>();
            var cursor = targetDeviceId;
            // Follows parent entries back from the target to the local PC, then reverses the list
            // so it runs from PC to target.
            while (!cursor.Equals(localPcId, StringComparison.OrdinalIgnoreCase))
            {
                var step = previous[cursor];
                path.Add(step.Connection);
                cursor = step.DeviceId;
            }
            path.Reverse();
            return path;
        }
    }

    /// <summary>
    /// One-time fetch of an amp's active input source on connect, so the
    /// source-column display reflects the hardware's current state even if
    /// it was already set before this app session started.
    /// </summary>
    private async Task InitializeNodeInputSourceAsync(DeviceNodeViewModel node, IAudioComponent component)
    {
        try
        {
            var cap = _capabilitiesResolver.GetCapability<IInputSelectionCapability>(component);
            // A component without input selection leaves the node as it is.
            if (cap == null) return;

            var activeId = await cap.GetActiveInputSourceId().ConfigureAwait(false);
            // An empty active id leaves the node's current input untouched rather than clearing
            // it.
            if (string.IsNullOrEmpty(activeId)) return;

            var sources = await cap.GetInputSources().ConfigureAwait(false);
            // If the active id is missing from the source list, the name stays empty and the
            // transport Unknown. This differs from ResolveInputSourceNameAsync, which falls back
            // to the id.
            var active = sources.FirstOrDefault(s => s.Id == activeId);
            var name = active?.Name ?? "";

            // Assigned through the dispatcher, followed by a flow update, because the input source
            // decides which connections match.
            _dispatcher.Invoke(() =>
            {
                node.ActiveInputSourceId = activeId;
                node.ActiveInputSourceName = name;
                node.ActiveInputSourceTransport = active?.Transport ?? AudioSourceTransport.Unknown;
                UpdateConnectionFlowStates();
            });
        }
        catch { }
    }

    /// <summary>
    /// Resolves the human-readable name for a freshly-set active input source
    /// (the notification only carries the ID), falling back to the ID itself.
    /// </summary>
    private async Task ResolveInputSourceNameAsync(DeviceNodeViewModel node, string newSourceId)
    {
        try
        {
            // Looks up the live component by node id. A node whose component is not active gets no
            // name and keeps the empty name the handler set.
            var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == node.DeviceId);
            if (component == null) return;

            var cap = _capabilitiesResolver.GetCapability<IInputSelectionCapability>(component);
            if (cap == null) return;

            var sources = await cap.GetInputSources().ConfigureAwait(false);
            var source = sources.FirstOrDefault(s => s.Id == newSourceId);
            // An id missing from the source list is shown as the id itself; a source id "in3" that
            // the device does not list displays as "in3".
            var name = source?.Name ?? newSourceId;

            _dispatcher.Invoke(() =>
            {
                // The hardware may have been changed multiple times in rapid
                // succession; only apply the name if this resolution is still the latest.
                if (!string.Equals(node.ActiveInputSourceId, newSourceId, StringComparison.OrdinalIgnoreCase))
                    return;
                node.ActiveInputSourceName = name;
                node.ActiveInputSourceTransport = source?.Transport ?? AudioSourceTransport.Unknown;
                UpdateConnectionFlowStates();
            });
        }
        catch { }
    }

    /// <summary>
    /// One-time fetch of a connected audio component's current volume so the
    /// volume-column thumb reflects the hardware's actual level rather than
    /// staying at the 0 dB position from the constructor default.
    /// </summary>
    private async Task InitializeNodeVolumeAsync(DeviceNodeViewModel node, IAudioComponent component)
    {
        try
        {
            var cap = _capabilitiesResolver.GetCapability<IVolumeControlCapability>(component);
            // No volume capability: the node keeps its existing volume display.
            if (cap == null) return;

            var vol = await cap.GetVolume().ConfigureAwait(false);
            // Passes vol?.IsMuted, so a null volume records the node as not muted.
            _dispatcher.Invoke(() => UpdateNodeVolume(node, vol, vol?.IsMuted ?? false));
        }
        catch { }
    }

    /// <summary>
    /// Fetches state for every connected component one after another, awaiting each fetch. Local
    /// software goes through InitializeLocalSoftwareStateAsync, and other components without a node
    /// are skipped. The local PC status is recomputed at the end, using the node captured at the
    /// start.
    /// </summary>
    private async Task InitializeConnectedComponentStateAsync()
    {
        var connectedComponents = _audioComponentManager.ActiveComponents
            .Where(component => component.Status == AudioComponentStatus.Connected)
            .ToList();
        // Case-insensitive lookup, so components match nodes regardless of id casing.
        var nodesById = Nodes.ToDictionary(node => node.DeviceId, StringComparer.OrdinalIgnoreCase);
        var localPcNode = FindLocalPcNode();

        foreach (var component in connectedComponents)
        {
            var registration = _registry.FindRegistrationById(component.Id);
            if (registration is { IsLocalSoftware: true })
            {
                await InitializeLocalSoftwareStateAsync(component).ConfigureAwait(false);
                continue;
            }

            // A connected component that is not on the canvas gets no fetches.
            if (!nodesById.TryGetValue(component.Id, out var node))
            {
                continue;
            }

            await InitializeNodeVolumeAsync(node, component).ConfigureAwait(false);
            await InitializeNodeInputSourceAsync(node, component).ConfigureAwait(false);
            await InitializeNodeNowPlayingAsync(node, component).ConfigureAwait(false);
        }

        _dispatcher.Invoke(() => UpdateLocalPcConnectionState(localPcNode));
    }

    /// <summary>
    /// Resolves a local software component's current playback target and
    /// fetches its current playback state.
    /// </summary>
    private async Task InitializeLocalSoftwareStateAsync(IAudioComponent component)
    {
        try
        {
            var selectionCapability = _capabilitiesResolver.GetCapability<IPlaybackDeviceSelectionCapability>(component);
            if (selectionCapability is not null)
            {
                var activeDevices = await selectionCapability.GetAvailablePlaybackDevices().ConfigureAwait(false);
                // The target is updated before the now-playing fetch, so
                // RouteLocalSoftwarePlaybackState already sees the current target when the track
                // arrives.
                _dispatcher.Invoke(() => UpdateLocalSoftwarePlaybackTarget(component.Id, activeDevices));
            }
        }
        catch
        {
        }

        DeviceNodeViewModel? initializationNode = null;
        _dispatcher.Invoke(() =>
        {
            var localPcNode = FindLocalPcNode();
            // The node passed on is not where the info lands: for local software,
            // InitializeNodeNowPlayingAsync routes by registration and ignores the node. Falling
            // back to the first node lets the fetch run without a local PC node; on an empty
            // canvas nothing is fetched.
            initializationNode = localPcNode ?? Nodes.FirstOrDefault();
        });

        if (initializationNode is not null)
        {
            await InitializeNodeNowPlayingAsync(initializationNode, component).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One-time fetch of what a freshly-connected amp / streamer is currently
    /// playing, so the now-playing column reflects any track that was already
    /// in progress when the connection came up.
    /// </summary>
    private async Task InitializeNodeNowPlayingAsync(DeviceNodeViewModel node, IAudioComponent component)
    {
        try
        {
            var cap = _capabilitiesResolver.GetCapability<INowPlayingUpdatesCapability>(component);
            if (cap == null) return;

            var info = await cap.GetWhatsNowPlaying().ConfigureAwait(false);
            // A null result leaves the node's now-playing display as it was.
            if (info == null) return;

            // The registration is read before the dispatcher call and decides whether the info is
            // routed or applied to the node directly.
            var registration = _registry.FindRegistrationById(component.Id);

            _dispatcher.Invoke(() =>
            {
                if (registration is { IsLocalSoftware: true })
                {
                    RouteLocalSoftwarePlaybackState(component.Id, info);
                }
                else
                {
                    ApplyNowPlayingInfo(node, info);
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// A null volume only updates the mute flag, using the isMuted argument. Otherwise vol.IsMuted
    /// is used and the argument is ignored. Decibels map linearly from -80..0 onto 0..100 percent:
    /// -20 dB gives 75, -90 dB gives -12.5 clamped to 0, and +5 dB gives 106.25 clamped to 100.
    /// </summary>
    private static void UpdateNodeVolume(DeviceNodeViewModel node, Volume? vol, bool isMuted)
    {
        if (vol == null)
        {
            node.IsMuted = isMuted;
            return;
        }

        // VolumeSlider thumb maps Decibel==0 → fraction 1.0 across the declared
        // -80 dB range. Convert back so externally-driven changes (e.g. another
        // app changing the amp's volume) animate the thumb to the correct spot.
        var pct = (vol.Decibel - -80d) /
                  80d * 100d;
        node.VolumePercent = Math.Clamp(pct, 0, 100);
        // One decimal place, so -20 dB is shown as "-20.0 dB".
        node.VolumeDecibelText = $"{vol.Decibel:F1} dB";
        node.VolumeNativeText = vol.NativeVolume;
        node.IsMuted = vol.IsMuted;
    }

    // MARK: - Selection

    public void SelectNode(DeviceNodeViewModel node, bool addToSelection = false)
    {
        // Without addToSelection this is a single select: every other node is deselected, and the
        // node is selected if it was not already. A plain select on an already selected node keeps
        // it selected.
        if (!addToSelection)
        {
            foreach (var n in SelectedNodes.Where(n => n != node).ToList())
            {
                n.IsSelected = false;
                SelectedNodes.Remove(n);
            }
        }

        if (!SelectedNodes.Contains(node))
        {
            node.IsSelected = true;
            SelectedNodes.Add(node);
        }
        else if (addToSelection)
        {
            node.IsSelected = false;
            SelectedNodes.Remove(node);
        }

        SelectionPanel.UpdateSelection(SelectedNodes);
    }

    public void SelectNodesInRect(double x, double y, double w, double h)
    {
        // A node counts as inside when its reference point lies in the rectangle, edges included.
        // That point is 80 units right of its left edge and half its content height below its top:
        // left 100, top 50 and content height 120 give (180, 110).
        var inRect = new HashSet<DeviceNodeViewModel>();
        foreach (var node in Nodes)
        {
            var nx = node.CanvasLeft + 80;
            var ny = node.CanvasTop + node.CardContentHeight / 2;
            if (nx >= x && nx <= x + w && ny >= y && ny <= y + h)
                inRect.Add(node);
        }

        // The selection becomes exactly the nodes inside, and the panel is updated only when
        // something was added or removed.
        bool changed = false;

        // Remove nodes that are no longer in the selection area
        foreach (var n in SelectedNodes.Where(n => !inRect.Contains(n)).ToList())
        {
            n.IsSelected = false;
            SelectedNodes.Remove(n);
            changed = true;
        }

        // Add all nodes that are now in the selection area
        foreach (var n in inRect)
        {
            if (!SelectedNodes.Contains(n))
            {
                n.IsSelected = true;
                SelectedNodes.Add(n);
                changed = true;
            }
        }

        if (changed)
            SelectionPanel.UpdateSelection(SelectedNodes);
    }

    public void ClearSelection(bool updatePanel = true)
    {
        ClearSelectionInternal();
        // updatePanel false lets a caller clear the flags and update the panel itself later.
        if (updatePanel)
            SelectionPanel.UpdateSelection(SelectedNodes);
    }

    /// <summary>Clears canvas selection flags without notifying SelectionPanel (safe to call from its constructor).</summary>
    private void ClearSelectionInternal()
    {
        foreach (var n in SelectedNodes)
            n.IsSelected = false;
        SelectedNodes.Clear();
    }

    /// <summary>
    /// Makes the set of held components match the canvas. Every node id that has a registration is
    /// held. When a local PC node exists, every local software registration is held as well. Stale
    /// ids are released before new ones are acquired.
    /// </summary>
    private void SyncComponentAcquisitions()
    {
        if (_disposed)
        {
            return;
        }

        // Ids without a registration are left out, since AcquireAsync needs one.
        var desired = Nodes
            .Select(n => n.DeviceId)
            .Where(id => _registry.FindRegistrationById(id) != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The local PC is a required reachability endpoint for ordinary audio nodes, not only for
        // local-software nodes. Maintain its ownership whenever the computer exists on the canvas.
        if (FindLocalPcNode() != null)
        {
            foreach (var localSoftwareRegistration in _registry
                         .GetAllRegistrations()
                         .Where(registration => registration.IsLocalSoftware))
            {
                desired.Add(localSoftwareRegistration.Id);
            }
        }

        // Release stale acquisitions
        foreach (var id in _acquiredComponentIds.ToList())
        {
            // Released under the same owner tag used when acquiring.
            if (!desired.Contains(id))
            {
                _acquiredComponentIds.Remove(id);
                _audioComponentManager.Release(id, "SystemOverviewViewModel");
            }
        }

        // Acquire new ones (fire-and-forget — the manager handles async connection)
        foreach (var id in desired)
        {
            // Add returns false for an id already held, so each id is acquired once until it is
            // released.
            if (_acquiredComponentIds.Add(id))
            {
                var registration = _registry.FindRegistrationById(id);
                // If the registration has gone by now, the id is taken back out so a later sync
                // can try again.
                if (registration == null) { _acquiredComponentIds.Remove(id); continue; }
                _audioComponentManager.AcquireAsync(registration, "SystemOverviewViewModel");
            }
        }
    }

    /// <summary>
    /// The selection is emptied and the panel updated before any node leaves Nodes, so the panel
    /// has already dropped them. Each node's connections and its stored entry, manual or canvas
    /// device, are then removed. Leftover orphans are purged and acquisitions synced, so removed
    /// devices are released.
    /// </summary>
    public void RemoveSelectedNodes()
    {
        var toRemove = SelectedNodes.ToList();
        if (toRemove.Count > 0)
        {
            // Tracked before the removal, with the count bucketed by CountBucket.
            _usageTelemetry?.Track(
                "system-overview",
                "nodes-removed",
                "count:" + CountBucket(toRemove.Count));
        }
        ClearSelectionInternal();
        SelectionPanel.UpdateSelection(SelectedNodes);

        foreach (var node in toRemove)
        {
            RemoveConnectionsForNode(node.DeviceId);

            if (node.IsManualNode)
                _topologyState.RemoveManualNode(node.DeviceId);
            else
                _topologyState.RemoveCanvasDevice(node.DeviceId);

            Nodes.Remove(node);
        }

        // Eliminate any connections that were left behind by a race condition
        // or an orphaned link (source or target no longer exists on the canvas).
        PurgeOrphanedConnections();

        SyncComponentAcquisitions();
    }

    private void RemoveConnectionsForNode(string deviceId)
    {
        // Matches ids exactly and removes each connection from both the view and the stored state.
        var toRemove = Connections.Where(c => c.SourceDeviceId == deviceId || c.TargetDeviceId == deviceId).ToList();
        foreach (var conn in toRemove)
        {
            Connections.Remove(conn);
            _topologyState.RemoveConnection(conn.Id);
        }
    }

    /// <summary>
    /// Removes any connections whose source or target node is no longer present
    /// in Nodes. This guards against orphaned connections produced by race
    /// conditions or partial removal paths.
    /// </summary>
    private void PurgeOrphanedConnections()
    {
        // Uses the default comparer, so ids that differ only in case count as different here.
        var liveDeviceIds = Nodes.Select(n => n.DeviceId).ToHashSet();
        var orphans = Connections.Where(c =>
            !liveDeviceIds.Contains(c.SourceDeviceId) ||
            !liveDeviceIds.Contains(c.TargetDeviceId)).ToList();

        foreach (var conn in orphans)
        {
            Connections.Remove(conn);
            _topologyState.RemoveConnection(conn.Id);
        }
    }

    // MARK: - Node movement

    public void OnNodeMoved(DeviceNodeViewModel node)
    {
        _topologyState.SavePosition(node.DeviceId, new NodePosition(node.CanvasLeft, node.CanvasTop));
        // Room membership is recomputed because moving a card can carry it into or out of a room.
        UpdateRoomMembership();
    }

    // MARK: - Auto layout

    private void AutoLayout()
    {
        // Every node id is passed, not only those without a saved position, and the returned
        // positions are applied to the view. Nothing is saved here, unlike TypeAwareAutoLayout.
        var ids = Nodes.Select(n => n.DeviceId).ToList();
        var positions = _topologyState.ComputeAutoLayout(ids);
        foreach (var node in Nodes)
        {
            if (positions.TryGetValue(node.DeviceId, out var pos))
            {
                node.CanvasLeft = pos.X;
                node.CanvasTop = pos.Y;
            }
        }
    }

    /// <summary>
    /// Layout used after auto-detect: registered components are placed in rows by
    /// NodePlacementStrategy.GetRow, manual nodes by their node type, each row filling
    /// positions in order.
    /// </summary>
    public void TypeAwareAutoLayout()
    {
        // ToDictionary requires registration ids to be unique in the registry.
        var regById = _registry
            .GetAllRegistrations()
            .ToDictionary(r => r.Id);

        // Next free slot per row. Registered nodes fill slots first, and manual nodes in the same
        // row continue after them. Example: two registered nodes in row 1 take slots 0 and 1, and
        // a manual node whose type maps to row 1 takes slot 2.
        var rowY = new Dictionary<int, int>();

        // Nodes that correspond to a registered component
        foreach (var node in Nodes
                     .Where(n => !n.IsManualNode && regById.ContainsKey(n.DeviceId))
                     .OrderBy(n =>
                     {
                         var reg = regById[n.DeviceId];
                         return NodePlacementStrategy.GetRow(reg);
                     })
                     .ToList())
        {
            var reg = regById[node.DeviceId];
            var row = NodePlacementStrategy.GetRow(reg);
            rowY.TryGetValue(row, out var y);
            rowY[row] = y + 1;
            // The slot index is read before the counter is advanced, so the first node in a row
            // gets slot 0.
            var pos = NodePlacementStrategy.PositionFor(row, y);
            node.CanvasLeft = pos.X;
            node.CanvasTop = pos.Y;
            _topologyState.SavePosition(node.DeviceId, pos);
        }

        // Manual / fallback nodes
        foreach (var node in Nodes.Where(n => n.IsManualNode).ToList())
        {
            // A manual node without a node type goes to the passive row.
            var row = node.NodeType != null
                ? NodePlacementStrategy.GetRowForManualNode(node.NodeType)
                : NodePlacementStrategy.GetRowForPassive();
            rowY.TryGetValue(row, out var y);
            rowY[row] = y + 1;
            var pos = NodePlacementStrategy.PositionFor(row, y);
            node.CanvasLeft = pos.X;
            node.CanvasTop = pos.Y;
            _topologyState.SavePosition(node.DeviceId, pos);
        }
    }

    // MARK: - Connections

    public void AddConnection(ConnectionViewModel conn)
    {
        Connections.Add(conn);
        _topologyState.AddConnection(conn.ToModel());
        // Activity is recomputed so that a connection added to an already playing path lights up
        // immediately.
        UpdateConnectionFlowStates();
        // The type is tracked lowercased: a Network connection is recorded as "network".
        _usageTelemetry?.Track("system-overview", "connection-added", conn.Type.ToString().ToLowerInvariant());
    }

    public void RemoveConnection(ConnectionViewModel conn)
    {
        Connections.Remove(conn);
        _topologyState.RemoveConnection(conn.Id);
        _usageTelemetry?.Track("system-overview", "connection-removed", conn.Type.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Coalesces requests so at most one inference loop is active per instance. A call made during
    /// a run only sets the queued flag and returns; the active loop then runs once more after its
    /// current pass. The in-progress flag is cleared only when the loop finds nothing queued, or on
    /// failure.
    /// </summary>
    private async Task InferConnectionsAsync()
    {
        lock (_inferenceLock)
        {
            if (_inferenceInProgress)
            {
                _inferenceQueued = true;
                return;
            }

            _inferenceInProgress = true;
        }

        try
        {
            while (true)
            {
                await RunConnectionInferenceCoreAsync().ConfigureAwait(false);

                lock (_inferenceLock)
                {
                    if (!_inferenceQueued)
                    {
                        _inferenceInProgress = false;
                        return;
                    }

                    // The flag is consumed before the next pass, so a call arriving during that
                    // pass queues yet another one.
                    _inferenceQueued = false;
                }
            }
        }
        catch
        {
            lock (_inferenceLock)
            {
                // Cleared on failure so that a later call can start a new loop. A queued flag left
                // set makes that later loop do one extra pass.
                _inferenceInProgress = false;
            }

            throw;
        }
    }

    private async Task RunConnectionInferenceCoreAsync()
    {
        // Three phases: snapshot the inputs through the dispatcher, infer off it, then apply the
        // results through the dispatcher. Only registrations for nodes currently on the canvas are
        // passed in. Any failure is swallowed.
        try
        {
            // Snapshot inputs on the UI thread before the async call returns to the thread pool
            var (registrations, manualNodes, knownConnections) = _dispatcher.Invoke(() =>
            {
                var canvasDeviceIds = Nodes.Select(n => n.DeviceId).ToHashSet();
                var regs = _registry.GetAllRegistrations()
                    .Where(r => canvasDeviceIds.Contains(r.Id))
                    .ToList();
                var manual = _topologyState.GetManualNodes();
                var known = _topologyState.GetConnections();
                return (regs, manual, known);
            });

            // Run on the thread pool — no UI thread involvement
            var inferred = await _connectionInferenceService.InferConnectionsAsync(
                registrations, manualNodes, knownConnections, CancellationToken.None)
                .ConfigureAwait(false);

            // Nothing inferred: the dispatcher is not used and activity stays as it is.
            if (inferred.Count == 0) return;

            _dispatcher.Invoke(() =>
            {
                // Canvas ids are read again here, because nodes may have changed while inference
                // was running.
                var canvasIds = Nodes.Select(n => n.DeviceId).ToHashSet();
                bool anyAdded = false;

                foreach (var conn in inferred)
                {
                    // Skip if either endpoint isn't currently on the canvas; nodes may
                    // have been removed while the background inference was running.
                    if (!canvasIds.Contains(conn.SourceDeviceId) ||
                        !canvasIds.Contains(conn.TargetDeviceId))
                    {
                        continue;
                    }

                    // Exact duplicates (same source, target and type) are skipped, using ordinal
                    // id comparison.
                    bool exists = Connections.Any(c =>
                        c.SourceDeviceId == conn.SourceDeviceId &&
                        c.TargetDeviceId == conn.TargetDeviceId &&
                        c.Type == conn.Type);

                    if (!exists)
                    {
                        // Replace any reverse connection of the same type.
                        var reverse = Connections.FirstOrDefault(c =>
                            c.SourceDeviceId == conn.TargetDeviceId &&
                            c.TargetDeviceId == conn.SourceDeviceId &&
                            c.Type == conn.Type);
                        // A reverse edge of the same type is replaced. Inferring A→B over an
                        // existing B→A of that type leaves only A→B, both in the view and in
                        // stored state.
                        if (reverse != null)
                        {
                            Connections.Remove(reverse);
                            _topologyState.RemoveConnection(reverse.Id);
                        }

                        Connections.Add(new ConnectionViewModel(conn));
                        _topologyState.AddConnection(conn);
                        anyAdded = true;
                    }
                }

                // Activity is recomputed only when at least one connection was added.
                if (anyAdded)
                    UpdateConnectionFlowStates();
            });
        }
        catch
        {
            // Inference is best-effort — don't disrupt the UI
        }
    }

    private HashSet<string> GetOnlineServiceIds()
    {
        // Online service ids are the union of registrations flagged IsOnlineMusicService and
        // active components implementing IOnlineMusicService, compared case-insensitively.
        var serviceIds = new HashSet<string>(
            _registry.GetAllRegistrations()
                .Where(r => r.IsOnlineMusicService)
                .Select(r => r.Id),
            StringComparer.OrdinalIgnoreCase);

        foreach (var service in _audioComponentManager.ActiveComponents.OfType<IOnlineMusicService>())
        {
            serviceIds.Add(service.Id);
        }

        return serviceIds;
    }

    /// <summary>
    /// Keeps online music services off the canvas by removing their stored connections, their
    /// on-screen connections and their canvas-device entries. It runs first in every RefreshNodes,
    /// so their nodes are then dropped by the reconciliation.
    /// </summary>
    private void PurgeOnlineServiceTopology(IReadOnlyCollection<string> onlineServiceIds)
    {
        if (onlineServiceIds.Count == 0)
        {
            return;
        }

        foreach (var connection in _topologyState.GetConnections())
        {
            if (IsOnlineServiceConnection(connection.SourceDeviceId, connection.TargetDeviceId, onlineServiceIds))
            {
                _topologyState.RemoveConnection(connection.Id);
            }
        }

        // Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        for (var i = Connections.Count - 1; i >= 0; i--)
        {
            if (IsOnlineServiceConnection(Connections[i].SourceDeviceId, Connections[i].TargetDeviceId, onlineServiceIds))
            {
                Connections.RemoveAt(i);
            }
        }

        foreach (var onlineServiceId in onlineServiceIds)
        {
            _topologyState.RemoveCanvasDevice(onlineServiceId);
        }
    }

    /// <summary>
    /// Contains uses the collection's own comparer; for the set built by GetOnlineServiceIds, that
    /// comparison is case-insensitive.
    /// </summary>
    private static bool IsOnlineServiceConnection(
        string sourceId,
        string targetId,
        IReadOnlyCollection<string> onlineServiceIds) =>
        onlineServiceIds.Contains(sourceId) || onlineServiceIds.Contains(targetId);

    // MARK: - Online service badges

    private async Task UpdateOnlineServiceBadgesAsync()
    {
        IReadOnlyList<OnlineServiceAttribution> attributions;
        // Any attribution failure abandons the update and leaves the existing badges in place.
        try
        {
            var registrations = _registry.GetAllRegistrations();
            var manualNodes = _topologyState.GetManualNodes();
            attributions = await _onlineServiceAttributionService
                .AttributeAsync(registrations, manualNodes, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        _dispatcher.Invoke(() =>
        {
            // Attributions are grouped per device node. Service ids without a registration are
            // dropped, and services sharing a BrandName collapse into one badge, keeping the
            // first.
            var byDevice = attributions
                .GroupBy(a => a.DeviceNodeId)
                .ToDictionary(
                    g => g.Key,
                    g => g
                        .Select(a => _registry.FindRegistrationById(a.ServiceComponentId))
                        .Where(r => r != null)
                        .Select(r => r!)
                        .GroupBy(r => r.BrandName, StringComparer.OrdinalIgnoreCase)
                        .Select(rg => rg.First())
                        .ToList());

            // Reconciles each node's AvailableServices in place. Badges whose name is not among
            // the valid brands are removed, iterating backwards, and missing brands are then
            // appended. A node with no attributions loses all its badges.
            foreach (var node in Nodes)
            {
                byDevice.TryGetValue(node.DeviceId, out var regs);
                var validRegs = regs ?? [];
                var validBrands = validRegs
                    .Select(r => r.BrandName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                for (var i = node.AvailableServices.Count - 1; i >= 0; i--)
                {
                    if (!validBrands.Contains(node.AvailableServices[i].Name))
                        node.AvailableServices.RemoveAt(i);
                }

                foreach (var reg in validRegs)
                {
                    if (!node.AvailableServices.Any(s =>
                        s.Name.Equals(reg.BrandName, StringComparison.OrdinalIgnoreCase)))
                    {
                        node.AvailableServices.Add(new NodeServiceViewModel(reg.BrandName, reg.Icon));
                    }
                }
            }
        });
    }

    // MARK: - Nodes

    private void RefreshNodes()
    {
        // Returns at once after Dispose, so no acquisitions happen for a disposed view model.
        if (_disposed)
        {
            return;
        }

        var onlineServiceIds = GetOnlineServiceIds();
        // Purged before the canvas ids are read, so online services are neither rendered nor kept
        // in stored state.
        PurgeOnlineServiceTopology(onlineServiceIds);

        var canvasDeviceIds = _topologyState.GetCanvasDeviceIds()
            .Where(id => !onlineServiceIds.Contains(id))
            .ToHashSet();
        // Stored canvas devices may repeat an id; the first one for each id supplies the port
        // overrides.
        var canvasDevices = _topologyState.GetCanvasDevices()
            .GroupBy(device => device.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var manualNodes = _topologyState.GetManualNodes();
        var positions = _topologyState.GetPositions();

        var allCurrentIds = canvasDeviceIds
            .Concat(manualNodes.Select(m => m.Id))
            .ToHashSet();

        // Remove nodes no longer in state
        for (int i = Nodes.Count - 1; i >= 0; i--)
        {
            // Iterates backwards so removing a node does not skip the one after it.
            if (!allCurrentIds.Contains(Nodes[i].DeviceId))
                Nodes.RemoveAt(i);
        }

        // Read after the removals, so only nodes that survived count as already rendered.
        var existingIds = Nodes.Select(n => n.DeviceId).ToHashSet();
        // ToDictionary requires active component ids to be unique.
        var activeComponents = _audioComponentManager.ActiveComponents.ToDictionary(c => c.Id);
        bool needsAutoLayout = false;

        // Refresh each existing canvas node's thumbnail from its current registration,
        // so artwork that arrives after the node was rendered is picked up.
        foreach (var node in Nodes.Where(n => canvasDeviceIds.Contains(n.DeviceId)))
        {
            var reg = _registry.FindRegistrationById(node.DeviceId);
            node.UpdateThumbnail(reg?.Icon);
        }

        // Add CanvasDevice nodes not yet rendered
        foreach (var deviceId in canvasDeviceIds)
        {
            if (existingIds.Contains(deviceId)) continue;
            var reg = _registry.FindRegistrationById(deviceId);
            // A stored canvas device without a live registration gets no node.
            // RecreateCanvasDeviceRegistrations, which OnActivated runs before this, is what
            // supplies those registrations.
            if (reg == null) continue;

            // Only a catalog entry whose SpeakerLayout is exactly "active-speaker" marks the node
            // as an active powered speaker; a missing entry gives false.
            var isActivePowered = _productInfoCatalog.FindProductInformation(reg.BrandName, reg.ModelName)?.SpeakerLayout == "active-speaker";
            IReadOnlyList<PortDefinition>? portOverrides = null;
            if (canvasDevices.TryGetValue(reg.Id, out var canvasDevice) &&
                canvasDevice.PortOverrides != null)
            {
                portOverrides = CustomPort.ToPortDefinitions(canvasDevice.PortOverrides);
            }

            // User port overrides stored on the canvas device take precedence; only without them
            // are the ports derived from the catalog and the current connections.
            portOverrides ??= NodeTypeCatalog.GetPortsForRegistration(
                new NodeTypeTopologyContext(reg, _topologyState.GetConnections(), _productInfoCatalog));
            var nodeVm = new DeviceNodeViewModel(reg.Id, reg.DisplayName,
                reg.BrandName, reg.ModelName, reg.Icon, _ecosystemRegistry, false, portOverrides, false, null, reg.ComponentTypes, isActivePowered);

            // Initial status comes from the live component. A registration with no active
            // component keeps the node's constructor defaults.
            if (activeComponents.TryGetValue(reg.Id, out var comp))
            {
                nodeVm.IsConnected = comp.Status == AudioComponentStatus.Connected;
                nodeVm.IsConnecting = comp.Status == AudioComponentStatus.Connecting;
                nodeVm.StatusText = comp.Status switch
                {
                    AudioComponentStatus.Connecting => "Connecting...",
                    AudioComponentStatus.Connected => "Connected",
                    _ => "Disconnected",
                };
                // The volume fetch is not awaited; that method swallows its own errors and applies
                // the result through the dispatcher.
                if (comp.Status == AudioComponentStatus.Connected)
                    _ = InitializeNodeVolumeAsync(nodeVm, comp);
            }

            if (positions.TryGetValue(reg.Id, out var pos))
            {
                nodeVm.CanvasLeft = pos.X;
                nodeVm.CanvasTop = pos.Y;
            }
            else
            {
                // Any new node without a saved position triggers a single AutoLayout over all
                // nodes after both loops.
                needsAutoLayout = true;
            }

            Nodes.Add(nodeVm);
        }

        // Add ManualNode nodes not yet rendered
        foreach (var manual in manualNodes)
        {
            if (existingIds.Contains(manual.Id)) continue;
            var nodeVm = CreateManualNodeViewModel(manual);
            if (positions.TryGetValue(manual.Id, out var pos))
            {
                nodeVm.CanvasLeft = pos.X;
                nodeVm.CanvasTop = pos.Y;
            }
            else
            {
                needsAutoLayout = true;
            }

            Nodes.Add(nodeVm);
        }

        if (needsAutoLayout)
            AutoLayout();

        // View-only flags are recomputed for every node, new and existing.
        UpdateViewOnlyStates();

        // Runs last so that components for added nodes are acquired and components for removed
        // nodes are released.
        SyncComponentAcquisitions();
    }

    private void UpdateViewOnlyStates()
    {
        foreach (var node in Nodes)
        {
            // Manual nodes are never view-only. A registered node is view-only when the
            // entitlement service does not allow control of its device id.
            node.IsViewOnly = !node.IsManualNode
                              && !_controlEntitlement.CanControl(node.DeviceId);
        }
    }

    private void RefreshControlEntitlements()
    {
        UpdateViewOnlyStates();
        // The panel is refreshed only when something is selected, so it can reflect the new
        // control state.
        if (SelectedNodes.Count > 0)
        {
            SelectionPanel.UpdateSelection(SelectedNodes);
        }
    }

    public Task HandleNotification(EntitlementsChangedNotification notification)
    {
        RefreshControlEntitlements();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Persists a view-only node's backing device as a favorite so it can be
    /// controlled like any other favorite. Reads the live registration metadata
    /// and stores it as-is, after giving the registered add interceptors a
    /// chance to cancel.
    /// </summary>
    internal async Task StoreDeviceAsFavoriteAsync(DeviceNodeViewModel node)
    {
        // A second call while one is running returns at once without reporting anything.
        if (_storeDeviceInProgress)
        {
            return;
        }

        _storeDeviceInProgress = true;
        try
        {
            // The license check comes first; at the device limit nothing is looked up or stored.
            if (!_controlEntitlement.CanStoreAdditionalDevice)
            {
                _usageTelemetry?.Track("system-overview", "view-only-device-stored", result: "license-limit");
                SelectionPanel.ReportStoreDeviceFailure(
                    "Your license's device limit has been reached. Remove a stored device first or upgrade your license.");
                return;
            }

            var registration = _registry.FindRegistrationById(node.DeviceId);
            if (registration is null)
            {
                _usageTelemetry?.Track("system-overview", "view-only-device-stored", result: "unavailable");
                SelectionPanel.ReportStoreDeviceFailure("The device is no longer available.");
                return;
            }

            // Built from the live registration. A missing icon becomes an empty string. The volume
            // step comes from the connected device, or is 0.5 dB when it cannot be read.
            var favorite = new FavoriteDevice(
                registration.Id,
                registration.Provider.ProviderId,
                registration.DisplayName,
                registration.ComponentTypes,
                registration.BrandName,
                registration.ModelName,
                registration.Icon?.Base64 ?? string.Empty,
                registration.MacAddress,
                registration.HostName,
                await ResolveVolumeStepDbAsync(registration.Id));

            // Interceptors run in order. The first one returning false cancels the store;
            // telemetry records it, but the panel shows no message.
            foreach (var interceptor in _favoriteAddInterceptors.GetInterceptors())
            {
                if (!await interceptor.BeforeAddAsync(favorite, CancellationToken.None))
                {
                    _usageTelemetry?.Track("system-overview", "view-only-device-stored", result: "cancelled");
                    return;
                }
            }

            await _favoriteDevicesService.AddFavoriteDevice(favorite);
            _usageTelemetry?.Track("system-overview", "view-only-device-stored", result: "succeeded");
        }
        catch (Exception ex)
        {
            // Any exception, from an interceptor or from the favorites service, is reported to the
            // panel with its message.
            _usageTelemetry?.Track("system-overview", "view-only-device-stored", result: "failed");
            SelectionPanel.ReportStoreDeviceFailure(ex.Message);
        }
        finally
        {
            _storeDeviceInProgress = false;
        }
    }

    /// <summary>
    /// Returns 0.5 dB when the component is not active, not connected, lacks volume control, or the
    /// query throws; otherwise it returns the device's minimum step.
    /// </summary>
    private async Task<double> ResolveVolumeStepDbAsync(string componentId)
    {
        try
        {
            var component = _audioComponentManager.ActiveComponents.FirstOrDefault(c => c.Id == componentId);
            if (component == null || component.Status != AudioComponentStatus.Connected)
            {
                return 0.5;
            }

            var volumeCapability = _capabilitiesResolver
                .GetCapabilitiesFor(component)
                .FindCapability<IVolumeControlCapability>();
            return volumeCapability == null ? 0.5 : await volumeCapability.GetMinimumVolumeStepDb();
        }
        catch
        {
            return 0.5;
        }
    }

    // MARK: - Connections

    private void RefreshConnections()
    {
        // Rebuilt from stored state, so every connection view model is new and starts without
        // activity until the flow update below.
        Connections.Clear();
        foreach (var model in _topologyState.GetConnections())
            Connections.Add(new ConnectionViewModel(model));
        UpdateConnectionFlowStates();
    }

    /// <summary>
    /// Public and awaitable. If fetching links fails, Links is left unchanged. Reconciliation by
    /// Key keeps existing view models for unchanged links, removes stale ones backwards and appends
    /// new ones.
    /// </summary>
    public async Task RefreshLinksAsync()
    {
        IReadOnlyList<DeviceLinkInfo> infos;
        try
        {
            infos = await _deviceLinkService.GetLinksAsync().ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        _dispatcher.Invoke(() =>
        {
            var desired = infos
                .Select(i => new DeviceLinkViewModel(i.LeaderDeviceId, i.MemberDeviceId, i.TechnologyName))
                .ToList();
            var desiredKeys = desired.Select(d => d.Key).ToHashSet();

            for (int i = Links.Count - 1; i >= 0; i--)
            {
                if (!desiredKeys.Contains(Links[i].Key))
                    Links.RemoveAt(i);
            }

            var existingKeys = Links.Select(l => l.Key).ToHashSet();
            foreach (var link in desired)
            {
                if (!existingKeys.Contains(link.Key))
                    Links.Add(link);
            }
        });
    }

    private void AddFavoriteToCanvas(string favoriteId)
    {
        // Checked before adding, case-insensitively, to decide whether this is a first add.
        // Re-adding a favorite that is already on the canvas refreshes its stored snapshot and
        // nodes but skips telemetry and zoom-to-fit.
        var wasOnCanvas = _topologyState.GetCanvasDeviceIds()
            .Contains(favoriteId, StringComparer.OrdinalIgnoreCase);
        _topologyState.AddCanvasDevice(favoriteId);
        var favoriteRegistration = _registry.FindRegistrationById(favoriteId);
        // Without a live registration only the id is stored, so no snapshot exists for recreating
        // the registration later.
        if (favoriteRegistration != null)
        {
            _topologyState.SaveCanvasDevice(BuildCanvasDeviceSnapshot(favoriteRegistration));
        }
        RefreshNodes();

        if (!wasOnCanvas)
        {
            _usageTelemetry?.Track("system-overview", "favorite-added-to-canvas");
            RequestZoomToFit?.Invoke(this, EventArgs.Empty);
        }
    }

    // MARK: - ApplyDevelopmentConfigurationNotification handler

    public Task HandleNotification(ApplyDevelopmentConfigurationNotification notification)
    {
        // Clears every collection, so RefreshNodes below rebuilds all nodes from the newly applied
        // state instead of reconciling with old ones.
        ClearSelection();
        Connections.Clear();
        Links.Clear();
        Rooms.Clear();
        Nodes.Clear();

        // Same rebuild sequence as OnActivated. The zoom request fires right away, before the
        // background link, badge and state fetches finish.
        RecreateCanvasDeviceRegistrations();
        RefreshNodes();
        RefreshConnections();
        RefreshRooms();
        _ = RefreshLinksAsync();
        _ = UpdateOnlineServiceBadgesAsync();
        _ = InitializeConnectedComponentStateAsync();
        RequestZoomToFit?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    // MARK: - Canvas device registration recycling

    private AudioComponentRegistration ResolveCanonicalRegistration(AudioComponentRegistration reg)
    {
        // Finds another registration for the same physical device: the first in registry order
        // whose normalized MAC equals this one's, or whose trimmed host name matches
        // case-insensitively. Falls back to reg itself, which the caller detects with
        // ReferenceEquals.
        var mac = NormalizeMac(reg.MacAddress);
        var host = reg.HostName?.Trim();

        return _registry.GetAllRegistrations()
            .FirstOrDefault(other =>
            {
                // A registration never matches itself, so a component already in the registry is
                // not remapped to its own entry.
                if (other.Id == reg.Id)
                {
                    return false;
                }

                // Skipped when this MAC is blank, so two registrations without MACs never match
                // through this test.
                if (mac is not null && NormalizeMac(other.MacAddress) == mac)
                {
                    return true;
                }

                // An empty or missing host name never matches.
                return !string.IsNullOrEmpty(host) &&
                       string.Equals(other.HostName?.Trim(), host, StringComparison.OrdinalIgnoreCase);
            }) ?? reg;
    }

    private static string? NormalizeMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return null;
        }

        // Keeps only letters and digits and lowercases them: "A1:B2" and "a1-b2" both become
        // "a1b2". Null or whitespace-only input gives null.
        return new string(mac.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    private CanvasDeviceModel BuildCanvasDeviceSnapshot(AudioComponentRegistration reg)
    {
        // Port overrides from an existing stored entry with the same id are carried over, so
        // refreshing a snapshot keeps the user's port edits.
        var existing = _topologyState.GetCanvasDevices()
            .FirstOrDefault(device => device.Id == reg.Id);
        var portOverrides = existing?.PortOverrides;

        // In this snapshot VolumeStepDb is always 0.5 and MaxVolume is always null, whatever the
        // device reports.
        return new CanvasDeviceModel(
            reg.Id,
            reg.Provider.ProviderId,
            reg.DisplayName,
            reg.ComponentTypes,
            reg.BrandName,
            reg.ModelName,
            reg.Icon?.Base64,
            reg.MacAddress,
            reg.HostName,
            VolumeStepDb: 0.5,
            MaxVolume: null,
            PortOverrides: portOverrides);
    }

    private void RecreateCanvasDeviceRegistrations()
    {
        // Rebuilds live registrations for stored canvas devices that have none, so RefreshNodes
        // can give them nodes again. Devices whose provider is not among the active features are
        // skipped, and any failure while recreating one device leaves only that device without a
        // registration.
        var canvasDevices = _topologyState.GetCanvasDevices();
        if (canvasDevices.Count == 0)
        {
            return;
        }

        // Only active features that provide audio components count. Providers are keyed
        // case-insensitively, and the first wins when several share an id.
        var providersById = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideAudioComponents>()
            .GroupBy(p => p.ProviderId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var device in canvasDevices)
        {
            // A device that already has a live registration is left as it is.
            if (_registry.FindRegistrationById(device.Id) != null)
            {
                continue;
            }

            if (!providersById.TryGetValue(device.ProviderId, out var provider))
            {
                continue;
            }

            try
            {
                // Rebuilt from the stored fields; a null image becomes an empty string.
                var favorite = new FavoriteDevice(
                    device.Id,
                    device.ProviderId,
                    device.DisplayName,
                    device.ComponentTypes,
                    device.Brand,
                    device.ProductName,
                    device.ProductImageData ?? string.Empty,
                    device.MacAddress,
                    device.HostName,
                    device.VolumeStepDb,
                    device.MaxVolume);

                var recreated = provider.CreateDeviceRegistration(favorite);
                _registry.Register(recreated);
            }
            catch
            {
                // A failed recreation just leaves this canvas device without a live registration.
            }
        }
    }

    // MARK: - Add nodes

    private void AddManualNode(NodeType nodeType)
    {
        // The id is "manual-" followed by the 32 hex digits of a new Guid in "N" format, so every
        // added node gets a distinct id.
        var manualNode = new ManualNodeModel(
            $"manual-{Guid.NewGuid():N}", nodeType, nodeType.DisplayName);
        _topologyState.AddManualNode(manualNode);

        // Place at a sensible default position (visible area, auto-layout will arrange later)
        var defaultY = 80d + Nodes.Count * 160;
        // The default Y grows by 160 per existing node, starting at 80: with three nodes present,
        // the new one goes to (200, 560). The position is saved too, so RefreshNodes does not
        // request auto layout for it.
        _topologyState.SavePosition(manualNode.Id, new NodePosition(200, defaultY));

        var nodeVm = CreateManualNodeViewModel(manualNode);
        nodeVm.CanvasLeft = 200;
        nodeVm.CanvasTop = defaultY;
        Nodes.Add(nodeVm);

        // The type name is tracked with "NodeType" removed and lowercased: RouterNodeType is
        // recorded as "router".
        _usageTelemetry?.Track("system-overview", "manual-node-added", nodeType.GetType().Name.Replace("NodeType", string.Empty, StringComparison.Ordinal).ToLowerInvariant());
        // Selects only the new node, replacing any previous selection.
        SelectNode(nodeVm, false);
        ManualNodeAdded?.Invoke(this, nodeVm);
    }

    private DeviceNodeViewModel CreateManualNodeViewModel(ManualNodeModel manual)
    {
        // Manual nodes have no brand and no icon. Their model text is the type's display name and
        // their ports come from the type.
        return new DeviceNodeViewModel(
            deviceId: manual.Id,
            deviceName: manual.DisplayName,
            brandName: "",
            modelName: manual.Type.DisplayName,
            icon: null,
            ecosystemRegistry: _ecosystemRegistry,
            ports: manual.Type.Ports,
            isManualNode: true,
            nodeType: manual.Type);
    }

    // MARK: - Edit node

    private void ApplyNodeEdit(DeviceNodeViewModel node, CustomNodeType newType)
    {
        // Connections that no longer fit the new type's ports are removed before the type is
        // stored and applied.
        RemoveConnectionsInvalidatedByPortEdit(node, newType.Ports);

        var updated = new ManualNodeModel(node.DeviceId, newType, newType.DisplayName);

        // AddManualNode is given the node's existing id, so the stored model for this node is
        // written with the new type and display name.
        _topologyState.AddManualNode(updated);
        node.UpdateNode(newType.DisplayName, newType);
    }

    private void ApplyPortEdit(DeviceNodeViewModel node, IReadOnlyList<PortDefinition> ports)
    {
        // Port edits on a manual node become a type edit built from the current type, so they go
        // through the same connection cleanup and storage as ApplyNodeEdit.
        if (node.IsManualNode && node.NodeType is not null)
        {
            // Preserve NodeType metadata (network role etc.) and only replace the port list.
            var updated = CustomNodeType.FromTemplate(node.NodeType);
            updated.UserPorts = ports.Select(CustomPort.FromPortDefinition).ToList();
            ApplyNodeEdit(node, updated);
            return;
        }

        // Registered device: invalid connections are removed, the node's ports are replaced and
        // the overrides are stored on its canvas-device entry.
        RemoveConnectionsInvalidatedByPortEdit(node, ports);
        node.UpdatePorts(ports);
        var serializableOverrides = ports.Select(CustomPort.FromPortDefinition).ToList();
        var existingCanvasDevice = _topologyState.GetCanvasDevices()
            .FirstOrDefault(device => device.Id == node.DeviceId);
        // An existing stored canvas device is copied with only PortOverrides replaced. Otherwise a
        // snapshot is built from the registration. If neither exists, only the in-memory node
        // changes.
        if (existingCanvasDevice != null)
        {
            _topologyState.SaveCanvasDevice(existingCanvasDevice with { PortOverrides = serializableOverrides });
            return;
        }

        var registration = _registry.FindRegistrationById(node.DeviceId);
        if (registration != null)
        {
            var snapshot = BuildCanvasDeviceSnapshot(registration) with { PortOverrides = serializableOverrides };
            _topologyState.SaveCanvasDevice(snapshot);
        }
    }

    private void RemoveConnectionsInvalidatedByPortEdit(
        DeviceNodeViewModel node,
        IReadOnlyList<PortDefinition> ports)
    {
        // Ports are keyed by id with ordinal comparison; when ids repeat, the first port wins.
        var portsById = ports
            .GroupBy(port => port.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // A connection end without a port id is always kept. Otherwise it is invalid when its port
        // is gone, faces the wrong way (a source end needs an output, a target end an input), or
        // accepts a different connection type. A source end on "out1" is dropped if "out1" becomes
        // an input.
        bool ConnectionReferencesMissingPort(
            string? portId,
            bool requiresOutput,
            ConnectionType type)
        {
            if (portId is null)
            {
                return false;
            }

            return !portsById.TryGetValue(portId, out var port) ||
                   port.IsOutput != requiresOutput ||
                   port.CompatibleConnectionType != type;
        }

        // Each end is checked only when this node is that end. A self-connection is therefore
        // checked on both ends.
        foreach (var connection in Connections.Where(connection =>
                     (connection.SourceDeviceId == node.DeviceId &&
                      ConnectionReferencesMissingPort(connection.SourcePortId, true, connection.Type)) ||
                     (connection.TargetDeviceId == node.DeviceId &&
                      ConnectionReferencesMissingPort(connection.TargetPortId, false, connection.Type))).ToList())
        {
            Connections.Remove(connection);
            _topologyState.RemoveConnection(connection.Id);
        }
    }

    private void AddDetectedManualNode(ManualNodeModel node)
    {
        // A node already on the canvas is ignored, so repeated detection or related-node creation
        // does not duplicate it.
        if (Nodes.Any(n => n.DeviceId == node.Id)) return;

        _topologyState.AddManualNode(node);

        // Same default placement as AddManualNode: 200 across, 80 plus 160 per existing node down.
        var defaultY = 80d + Nodes.Count * 160;
        _topologyState.SavePosition(node.Id, new NodePosition(200, defaultY));

        var nodeVm = CreateManualNodeViewModel(node);
        nodeVm.CanvasLeft = 200;
        nodeVm.CanvasTop = defaultY;
        Nodes.Add(nodeVm);
    }

    /// <summary>
    /// Node types are chosen from the detected registration, while the context is built around the
    /// canonical registration, the one placed on the canvas. The context is rebuilt for each type
    /// with the current stored connections, so a later type sees connections an earlier one added.
    /// Returns true if any connection was added.
    /// </summary>
    private bool AddRelatedNodes(
        AudioComponentRegistration detectedRegistration,
        AudioComponentRegistration canonicalRegistration)
    {
        var addedConnection = false;

        foreach (var nodeType in NodeTypeCatalog.GetAutomaticTopologyTypes(detectedRegistration))
        {
            var context = new NodeTypeTopologyContext(
                canonicalRegistration,
                _topologyState.GetConnections(),
                _productInfoCatalog);

            foreach (var relatedNode in nodeType.CreateRelatedNodes(context))
            {
                AddDetectedManualNode(relatedNode.Node);
                // Added to the view and to stored state without a flow update; the auto-detect
                // callback recomputes activity once at the end.
                Connections.Add(new ConnectionViewModel(relatedNode.Connection));
                _topologyState.AddConnection(relatedNode.Connection);
                addedConnection = true;
            }
        }

        return addedConnection;
    }

    // MARK: - Rooms

    private void RefreshRooms()
    {
        // The panel's room selection is cleared first, because every RoomViewModel is about to be
        // replaced and the panel would otherwise keep a discarded one.
        SelectionPanel.UpdateRoomSelection(null);
        Rooms.Clear();
        foreach (var model in _topologyState.GetRooms())
            Rooms.Add(new RoomViewModel(model));
        // Membership is recomputed so the nodes' room badges point at the new room view models.
        UpdateRoomMembership();
    }

    public void AddRoom(string name)
    {
        var id = $"room-{Guid.NewGuid():N}";
        // Colors rotate by count: the room added when k rooms exist gets palette index k mod
        // palette length, so colors can repeat after rooms are deleted.
        var color = RoomPalette[Rooms.Count % RoomPalette.Length];
        // A new room starts at (120, 80) and measures 400 by 280.
        var model = new RoomModel(id, name, 120, 80, 400, 280, color);
        _topologyState.AddRoom(model);
        Rooms.Add(new RoomViewModel(model));
        _usageTelemetry?.Track("system-overview", "room-added");
        UpdateRoomMembership();
    }

    public void OnRoomChanged(RoomViewModel room)
    {
        // The whole room model is stored again, covering name, bounds and color changes alike.
        _topologyState.UpdateRoom(room.ToModel());
        UpdateRoomMembership();
    }

    /// <summary>
    /// Without addToSelection, other rooms and all nodes are deselected first. The room is always
    /// selected, never toggled. Nodes inside it are added to the selection, and the panel gets both
    /// the room and the node selection.
    /// </summary>
    public void SelectRoom(RoomViewModel room, bool addToSelection = false)
    {
        if (!addToSelection)
        {
            // Deselect other rooms
            foreach (var r in Rooms.Where(r => r != room))
                r.IsSelected = false;

            // Deselect devices (but don't notify panel yet)
            ClearSelectionInternal();
        }

        room.IsSelected = true;

        // Select all devices within the room
        foreach (var node in Nodes.Where(n => room.ContainsNode(n, 160, 130)))
        {
            // Nodes already selected are not added twice, which matters when addToSelection keeps
            // an earlier selection.
            if (!SelectedNodes.Contains(node))
            {
                node.IsSelected = true;
                SelectedNodes.Add(node);
            }
        }

        SelectionPanel.UpdateRoomSelection(room);
        SelectionPanel.UpdateSelection(SelectedNodes);
    }

    public void OnRoomBoundsChanging()
    {
        // Membership is recomputed on every bounds change, whether or not any room is selected.
        UpdateRoomMembership();

        // Dragging a room also moves the device cards it contains. The cards move
        // every mouse tick, after the mouse-up selection event, so keep the
        // movement-stable device selection synchronized with the moving room.
        var selectedRooms = Rooms.Where(room => room.IsSelected).ToList();
        if (selectedRooms.Count == 0)
        {
            return;
        }

        // When rooms are selected, the node selection is made to match exactly the nodes inside
        // any selected room: nodes outside are dropped and nodes inside are added.
        var nodesInSelectedRooms = GetNodesInsideRooms(selectedRooms, Nodes);
        var selectionChanged = false;

        foreach (var node in SelectedNodes.Where(node => !nodesInSelectedRooms.Contains(node)).ToList())
        {
            node.IsSelected = false;
            SelectedNodes.Remove(node);
            selectionChanged = true;
        }

        foreach (var node in nodesInSelectedRooms)
        {
            if (!SelectedNodes.Contains(node))
            {
                node.IsSelected = true;
                SelectedNodes.Add(node);
                selectionChanged = true;
            }
        }

        if (selectionChanged)
        {
            SelectionPanel.UpdateSelection(SelectedNodes);
        }
    }

    /// <summary>
    /// A node is included when it lies inside any of the rooms, using the same 160 by 130 extent
    /// passed to ContainsNode throughout this class.
    /// </summary>
    internal static HashSet<DeviceNodeViewModel> GetNodesInsideRooms(
        IEnumerable<RoomViewModel> rooms,
        IEnumerable<DeviceNodeViewModel> nodes)
    {
        // Materialized once, so the rooms sequence is not enumerated again for every node.
        var roomList = rooms.ToList();
        return nodes
            .Where(node => roomList.Any(room => room.ContainsNode(node, 160, 130)))
            .ToHashSet();
    }

    /// <summary>
    /// Deselects rooms only; the node selection is left as it is.
    /// </summary>
    public void DeselectAllRooms()
    {
        foreach (var r in Rooms)
            r.IsSelected = false;
        SelectionPanel.UpdateRoomSelection(null);
    }

    public void RemoveSelectedRooms()
    {
        // Nodes inside the removed rooms stay on the canvas; only the rooms are removed from the
        // view and from stored state.
        var toRemove = Rooms.Where(r => r.IsSelected).ToList();
        if (toRemove.Count > 0)
        {
            _usageTelemetry?.Track(
                "system-overview",
                "rooms-removed",
                "count:" + CountBucket(toRemove.Count));
        }

        foreach (var room in toRemove)
        {
            _topologyState.RemoveRoom(room.Id);
            Rooms.Remove(room);
        }

        // All selected rooms have just been removed, so this normally passes null to the panel.
        SelectionPanel.UpdateRoomSelection(Rooms.FirstOrDefault(r => r.IsSelected));
        UpdateRoomMembership();
    }

    public void RemoveRoom(RoomViewModel room)
    {
        _topologyState.RemoveRoom(room.Id);
        Rooms.Remove(room);
        _usageTelemetry?.Track("system-overview", "room-removed");
        // The panel's room changes only when it was showing the removed room; it then falls back
        // to the first room still selected, or null.
        if (SelectionPanel.SelectedRoom == room)
            SelectionPanel.UpdateRoomSelection(Rooms.FirstOrDefault(r => r.IsSelected));
        UpdateRoomMembership();
    }

    /// <summary>
    /// Buckets counts for telemetry: zero or negative gives "0", 1 gives "1", 3 gives "2-4", 7
    /// gives "5-9" and 25 gives "10+".
    /// </summary>
    private static string CountBucket(int count) => count switch
    {
        <= 0 => "0",
        1 => "1",
        <= 4 => "2-4",
        <= 9 => "5-9",
        _ => "10+",
    };

    public void UpdateRoomMembership()
    {
        // A device belongs to a single room. When rooms overlap, the first
        // room in collection order (insertion order, not movement-dependent)
        // wins; otherwise membership and the card's room badge flip-flop as
        // tiny drags reorder equally-overlapping rooms.
        var assigned = new Dictionary<string, RoomViewModel>();
        // Each room-node pair is checked with ContainsNode, so the cost grows with rooms times
        // nodes on every call, including every drag tick that reaches here.
        foreach (var room in Rooms)
            foreach (var node in Nodes)
                if (!assigned.ContainsKey(node.DeviceId) && room.ContainsNode(node, 160, 130))
                    assigned[node.DeviceId] = room;

        // Nodes outside every room have their room id, name and color cleared to null, which
        // removes their badge.
        foreach (var node in Nodes)
        {
            if (assigned.TryGetValue(node.DeviceId, out var room))
            {
                node.RoomId = room.Id;
                node.RoomName = room.Name;
                node.RoomColorHex = room.ColorHex;
            }
            else
            {
                node.RoomId = null;
                node.RoomName = null;
                node.RoomColorHex = null;
            }
        }
    }
}
