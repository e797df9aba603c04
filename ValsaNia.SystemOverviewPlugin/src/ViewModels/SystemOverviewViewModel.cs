/*
 * Drives the system overview canvas. It keeps the Nodes, Connections, Rooms and Links collections
 * in step with the persisted topology and the live component registry. It also turns registry,
 * status, volume, input, now-playing, playback-device, entitlement and configuration notifications
 * into node state. Most refresh methods read the topology, diff it against the bound collections,
 * then reapply derived state such as view-only flags, room membership and highlighted signal
 * paths. Capability queries, album art downloads, connection inference and service attribution run
 * off the UI thread and write back through the dispatcher, where version or id checks drop late
 * results. Playback reported by local software that has no node is routed onto the node of its
 * output device or the local PC node.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.InputSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.LocalFilePlayback;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.NowPlayingUpdates;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;
using ValsaNia.Contracts.Features.AudioComponents.Notifications;
using ValsaNia.Contracts.Features.DevelopmentTools.Notifications;
using ValsaNia.Contracts.Features.Entitlement.Notifications;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.ProductInformationCatalog.Services;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Telemetry;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Controls;
using ValsaNia.Controls.Commands;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Computers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Services.Detection;
using Microsoft.Win32;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public sealed class SystemOverviewViewModel
    : BaseViewModel,
        INotificationListner<AudioComponentRegistryUpdateNotification>,
        INotificationListner<AudioComponentStatusChangedNotification>,
        INotificationListner<VolumeChangedNotification>,
        INotificationListner<NowPlayingChangedNotification>,
        INotificationListner<ValsaNiaStreamPlaybackEndedNotification>,
        INotificationListner<PlaybackDevicesChangedNotification>,
        INotificationListner<InputSelectionChangedNotification>,
        INotificationListner<EntitlementsChangedNotification>,
        INotificationListner<ApplyDevelopmentConfigurationNotification>
{
    /// <summary>
    /// One client is shared by every instance and every album art download. Its 8-second timeout
    /// and image Accept header are set once in CreateAlbumArtHttpClient, so loads reuse it instead
    /// of creating a client per request.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _albumArtHttpClient = CreateAlbumArtHttpClient();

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
    private readonly IUsageTelemetry? _usageTelemetry;
    /// <summary>
    /// _inferenceInProgress and _inferenceQueued, guarded by _inferenceLock, coalesce inference
    /// requests. While one pass runs, any number of further calls only set the queued flag, and the
    /// running loop then performs one more pass for all of them.
    /// </summary>
    private bool _inferenceInProgress;
    private bool _inferenceQueued;
    /// <summary>
    /// Ids this view model has acquired through the component manager under its own owner name.
    /// SyncComponentAcquisitions compares this set with the ids currently needed, so each acquire
    /// is paired with one release.
    /// </summary>
    private readonly HashSet<string> _acquiredComponentIds = [];
    private readonly object _inferenceLock = new();
    /// <summary>
    /// Latest now-playing info per local software component id. It is kept so the playback can be
    /// rerouted when the playback target changes, without querying the component again.
    /// </summary>
    private readonly Dictionary<string, CurrentTrackInfo> _localSoftwarePlaybackStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Target node id per local software component, set from its active playback device. A present
    /// entry holding null means no matching node; a missing entry makes routing fall back to the
    /// local PC node.
    /// </summary>
    private readonly Dictionary<string, string?> _localSoftwarePlaybackTargetIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The node on which each local software component's playback is currently shown, so a retarget
    /// or a stop clears that node first.
    /// </summary>
    private readonly Dictionary<string, string> _appliedLocalSoftwareNodeIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Node ids currently playing a stream with the stream playback origin. Their highlight path is
    /// traced from the local PC instead of upstream, and the playback-ended notification is only
    /// acted on for ids in this set.
    /// </summary>
    private readonly HashSet<string> _valsaNiaStreamTargetIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per node, the key of the album art currently requested: an inline data fingerprint or a URL
    /// list. An identical key skips reloading.
    /// </summary>
    private readonly Dictionary<string, string?> _albumArtRequestKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per node, a counter bumped on every new request or clear. A finished load applies its bitmap
    /// only if the version it captured is still the current one.
    /// </summary>
    private readonly Dictionary<string, int> _albumArtRequestVersions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Makes the welcome overlay open at most once per instance, even if the topology is still
    /// empty on later activations.
    /// </summary>
    private bool _welcomeShownOnce;

    private double _canvasOffsetX;
    private double _canvasOffsetY;

    public SelectionPanelViewModel SelectionPanel { get; }
    public AddNodeViewModel AddNodePanel { get; }
    public AutoDetectViewModel AutoDetectPanel { get; private set; }

    /// <summary>
    /// RequestZoomToFit is raised after auto-detect additions, after a favorite is first added to
    /// the canvas and after a development configuration is applied. ManualNodeAdded follows each
    /// node created from the add-node panel.
    /// </summary>
    public event EventHandler? RequestZoomToFit;
    public event EventHandler<DeviceNodeViewModel>? ManualNodeAdded;

    public ObservableCollection<DeviceNodeViewModel> Nodes { get; } = [];
    public ObservableCollection<ConnectionViewModel> Connections { get; } = [];
    public ObservableCollection<DeviceNodeViewModel> SelectedNodes { get; } = [];
    public ObservableCollection<RoomViewModel> Rooms { get; } = [];
    public ObservableCollection<DeviceLinkViewModel> Links { get; } = [];
    public AddRoomViewModel AddRoomPanel { get; } = new();
    public EditNodeViewModel EditNodePanel { get; } = new();
    public WelcomeViewModel WelcomePanel { get; } = new();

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

    private double _zoomLevel = 1.0;

    public double ZoomLevel
    {
        get => _zoomLevel;
        // Values outside 0.4 to 2.5 are clamped before storing, so the stored value can differ
        // from the one assigned. Setting 3.0 stores 2.5, and setting 0.1 stores 0.4.
        set => SetField(ref _zoomLevel, Math.Clamp(value, 0.4, 2.5), nameof(ZoomLevel));
    }

    private bool _isLegendVisible = true;

    /// <summary>Whether the legend overlay is shown on the canvas.</summary>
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
        IUsageTelemetry? usageTelemetry = null)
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

        // The panels are built before the handlers below are attached, because those handlers
        // subscribe to the panels' events.
        AddNodePanel = new AddNodeViewModel(favoriteDevicesService);
        SelectionPanel = new SelectionPanelViewModel(featureManager, audioComponentManager, dispatcher, deviceLinkService, userSettings, controlEntitlement, externalUrlService, usageTelemetry);

        // The refresh goes through the dispatcher because it touches Nodes and the selection
        // panel.
        favoriteDevicesService.FavoriteDevicesChanged += (_, _) =>
        {
            _dispatcher.Invoke(RefreshControlEntitlements);
        };
        // The returned task is discarded because StoreDeviceAsFavoriteAsync reports its own
        // failures through the selection panel.
        SelectionPanel.StoreDeviceRequested += (_, node) => _ = StoreDeviceAsFavoriteAsync(node);
        SelectionPanel.DeviceRemoveRequested += (_, device) =>
        {
            // Route through SelectNode so the panel highlight and selection stay in sync.
            SelectNode(device, addToSelection: true);
        };
        SelectionPanel.LinksChanged += (_, _) => _ = RefreshLinksAsync();
        SelectionPanel.RoomChanged += (_, room) => OnRoomChanged(room);
        SelectionPanel.RoomDeleteRequested += (_, room) => RemoveRoom(room);
        SelectionPanel.SelectedComponentsRemoveRequested += (_, _) => RemoveSelectedNodes();
        // The inline manual-node editor and EditNodePanel both end in ApplyNodeEdit, so connection
        // pruning and persistence follow one path for both.
        SelectionPanel.ManualNodeProperties.Changed += (_, r) => ApplyNodeEdit(r.Node, r.NewNodeType);
        SelectionPanel.PortProperties.Changed += (_, r) => ApplyPortEdit(r.Node, r.Ports);

        ClearSelectionCommand = new RelayCommand(_ => ClearSelection());
        // The add-node and auto-detect dialogs are given a lazily evaluated sequence of the ids
        // currently on the canvas.
        OpenAddNodeDialogCommand = new RelayCommand(_ => AddNodePanel.Open(Nodes.Select(n => n.DeviceId)));
        OpenAddRoomDialogCommand = new RelayCommand(_ => AddRoomPanel.Open());
        OpenAutoDetectCommand = new RelayCommand(_ => AutoDetectPanel.Open(Nodes.Select(n => n.DeviceId)));
        // The node and room removal commands are enabled only while something of that kind is
        // selected.
        RemoveSelectedNodesCommand = new RelayCommand(_ => RemoveSelectedNodes(), _ => SelectedNodes.Count > 0);
        RemoveSelectedRoomsCommand = new RelayCommand(_ => RemoveSelectedRooms(), _ => Rooms.Any(r => r.IsSelected));

        AddNodePanel.NodeTypeChosen += (_, nodeType) => AddManualNode(nodeType);
        AddNodePanel.FavoriteDeviceChosen += (_, favoriteId) => AddFavoriteToCanvas(favoriteId);
        AddRoomPanel.Confirmed += (_, name) => AddRoom(name);
        EditNodePanel.Confirmed += (_, result) => ApplyNodeEdit(result.Node, result.NewNodeType);

        AutoDetectPanel = new AutoDetectViewModel(autoDetectService, dispatcher);
        // Order matters in this handler. Detected registrations are first folded into any existing
        // registration with the same MAC or host name, then registered and saved to the canvas.
        // RefreshNodes then creates their nodes, so network nodes and related nodes can be added
        // and laid out beside them. Inference, badges and state initialization need those nodes in
        // place. At the end, connections are rebuilt from the topology.
        AutoDetectPanel.AddRequested = async (components, networkNodes) =>
        {
            _usageTelemetry?.Track(
                "system-overview",
                "auto-detect-added",
                $"audio:{CountBucket(components.Count)};network:{CountBucket(networkNodes.Count)}");
            // Maps each detected id to the registration actually used. AddRelatedNodes can then
            // pair the detected registration, which picks the node types, with the canonical one,
            // which gives the topology context.
            var canonicalByDetectedId = new Dictionary<string, AudioComponentRegistration>();
            foreach (var reg in components)
            {
                var canonical = ResolveCanonicalRegistration(reg);
                canonicalByDetectedId[reg.Id] = canonical;
                // Only a registration that matched no existing one is registered. For a matched
                // duplicate, the existing device is put on the canvas instead.
                if (ReferenceEquals(canonical, reg))
                    _registry.Register(reg);
                _topologyState.AddCanvasDevice(canonical.Id);
                _topologyState.SaveCanvasDevice(BuildCanvasDeviceSnapshot(canonical));
            }
            RefreshNodes();
            foreach (var node in networkNodes)
                AddDetectedManualNode(node);
            var relatedNodesAdded = false;
            foreach (var reg in components)
                relatedNodesAdded |= AddRelatedNodes(reg, canonicalByDetectedId[reg.Id]);
            if (relatedNodesAdded)
                UpdateConnectionFlowStates();
            TypeAwareAutoLayout();
            await InferConnectionsAsync();
            await UpdateOnlineServiceBadgesAsync();
            await InitializeConnectedComponentStateAsync();
            _dispatcher.Invoke(RefreshConnections);
            _dispatcher.Invoke(() => RequestZoomToFit?.Invoke(this, EventArgs.Empty));
        };

        // Registration happens last, after every panel and handler exists, so a notification
        // delivered right away finds a fully built instance.
        notificationService.RegisterListener(this, true);
        WelcomePanel.AutoDetectRequested += (_, _) => OpenAutoDetectCommand.Execute(null);
    }

    /// <summary>
    /// Called each time this plugin is displayed. Opens the welcome overlay on the first
    /// activation when the user has no devices and no manual nodes (i.e. a fresh topology).
    /// </summary>
    public void OnActivated()
    {
        _usageTelemetry?.Track("system-overview", "opened");
        // Evaluated before the refresh calls below so it reflects the stored topology. Setting the
        // flag here means later activations never reopen the overlay, even when the canvas is
        // still empty.
        var isEmptyTopology = !_welcomeShownOnce
            && _topologyState.GetCanvasDeviceIds().Count == 0
            && _topologyState.GetManualNodes().Count == 0;
        if (isEmptyTopology) _welcomeShownOnce = true;
        // Registrations are recreated first so RefreshNodes can find stored devices that are
        // missing from the registry. The async refreshes that follow are started without being
        // awaited, so the welcome overlay can open before they finish.
        RecreateCanvasDeviceRegistrations();
        RefreshNodes();
        RefreshConnections();
        RefreshRooms();
        RefreshLinksAsync();
        UpdateOnlineServiceBadgesAsync();
        InitializeConnectedComponentStateAsync();
        if (isEmptyTopology)
            WelcomePanel.Open();
    }

    public Task HandleNotification(AudioComponentRegistryUpdateNotification notification)
    {
        // A registry change can add or remove devices and online services. Nodes are therefore
        // rebuilt, and service badges are recomputed in the background.
        RefreshNodes();
        UpdateOnlineServiceBadgesAsync();
        return Task.CompletedTask;
    }

    public Task HandleNotification(AudioComponentStatusChangedNotification notification)
    {
        // A status change for a component without a node matters only when it is local software.
        // Its state feeds the local PC node and the routed playback targets.
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponent.Id);
        if (node is null)
        {
            var reg = _registry.FindRegistrationById(notification.AudioComponent.Id);
            if (reg is { IsLocalSoftware: true })
            {
                // On connect, the playback target and now-playing state are fetched in the
                // background. On any other status, the routed playback is cleared and the cached
                // state and target are dropped, so a reconnect starts fresh.
                if (notification.NewStatus == AudioComponentStatus.Connected)
                    RunBestEffortInBackground(() => InitializeLocalSoftwareStateAsync(notification.AudioComponent));
                else
                {
                    ClearRoutedLocalSoftwareState(notification.AudioComponent.Id);
                    _localSoftwarePlaybackStates.Remove(notification.AudioComponent.Id);
                    _localSoftwarePlaybackTargetIds.Remove(notification.AudioComponent.Id);
                }
                UpdateLocalPcConnectionState();
            }
            return Task.CompletedTask;
        }

        // Connecting and Connected are mutually exclusive here, and every other status maps to the
        // Disconnected text.
        node.IsConnected = notification.NewStatus == AudioComponentStatus.Connected;
        node.IsConnecting = notification.NewStatus == AudioComponentStatus.Connecting;
        node.StatusText = notification.NewStatus switch
        {
            AudioComponentStatus.Connecting => "Connecting...",
            AudioComponentStatus.Connected => "Connected",
            _ => "Disconnected"
        };

        // The active input is cleared whenever the component is not connected, so a stale input
        // does not keep highlighting connections.
        if (notification.NewStatus != AudioComponentStatus.Connected)
        {
            node.ActiveInputSourceId = "";
            node.ActiveInputSourceName = "";
            node.ActiveInputSourceTransport = AudioSourceTransport.Unknown;
        }

        // Each capability query runs separately, so one slow or failing query does not delay the
        // others. Their results come back through the dispatcher.
        if (notification.NewStatus == AudioComponentStatus.Connected)
        {
            RunBestEffortInBackground(() => InitializeNodeVolumeAsync(node, notification.AudioComponent));
            RunBestEffortInBackground(() => InitializeNodeInputSourceAsync(node, notification.AudioComponent));
            RunBestEffortInBackground(() => InitializeNodeNowPlayingAsync(node, notification.AudioComponent));
        }

        // Connection drawing must never depend on component lifecycle notifications.
        RunBestEffortInBackground(RefreshLinksAsync);
        RunBestEffortInBackground(UpdateOnlineServiceBadgesAsync);

        // Only a transition to Connected triggers inference. InferConnectionsAsync coalesces
        // overlapping requests.
        if (notification.NewStatus == AudioComponentStatus.Connected)
            RunBestEffortInBackground(InferConnectionsAsync);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the operation on the thread pool and swallows any exception, so a failing query never
    /// surfaces through a notification handler. No task is returned, so callers cannot observe
    /// completion.
    /// </summary>
    private static void RunBestEffortInBackground(Func<Task> operation) =>
        Task.Run(async () =>
        {
            try { await operation().ConfigureAwait(false); }
            catch { /* async metadata initialization must not disturb notification delivery */ }
        });

    public Task HandleNotification(VolumeChangedNotification notification)
    {
        // Volume changes for components that have no node are ignored.
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponent.Id);
        if (node is null)
            return Task.CompletedTask;

        UpdateNodeVolume(node, notification.Volume, notification.IsMuted);
        return Task.CompletedTask;
    }

    public Task HandleNotification(InputSelectionChangedNotification notification)
    {
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponentId);
        if (node is null)
            return Task.CompletedTask;

        // Name and transport are reset before the new id is set. Until the name lookup returns,
        // the node shows the new id with no stale name. Flow states are recomputed at once from
        // the id alone.
        node.ActiveInputSourceName = "";
        node.ActiveInputSourceTransport = AudioSourceTransport.Unknown;
        node.ActiveInputSourceId = notification.NewInputSourceId;
        UpdateConnectionFlowStates();
        // The name is resolved asynchronously. The lookup discards its result if another input
        // change arrived in the meantime.
        _ = ResolveInputSourceNameAsync(node, notification.NewInputSourceId);
        return Task.CompletedTask;
    }

    public Task HandleNotification(NowPlayingChangedNotification notification)
    {
        var node = Nodes.FirstOrDefault(n => n.DeviceId == notification.AudioComponentId);
        if (node is not null)
        {
            // Info for a component with its own node is applied directly and marked as not routed.
            ApplyNowPlayingInfo(node, notification.CurrentTrackInfo, isRoutedPlayback: false);
            return Task.CompletedTask;
        }

        // For a component without a node, only local software playback is used, routed to the node
        // of its output device.
        var registration = _registry.FindRegistrationById(notification.AudioComponentId);
        if (registration is { IsLocalSoftware: true })
            RouteLocalSoftwarePlaybackState(notification.AudioComponentId, notification.CurrentTrackInfo);

        return Task.CompletedTask;
    }

    public Task HandleNotification(ValsaNiaStreamPlaybackEndedNotification notification)
    {
        // Ignored unless the node was recorded as playing a stream with the stream origin, so an
        // unrelated playback-ended notification cannot clear other playback info.
        if (!_valsaNiaStreamTargetIds.Contains(notification.AudioComponentId))
            return Task.CompletedTask;

        var node = Nodes.FirstOrDefault(candidate =>
            candidate.DeviceId.Equals(notification.AudioComponentId, StringComparison.OrdinalIgnoreCase));
        // If the node is gone, only the tracked id is dropped. Otherwise ClearNowPlayingState
        // removes the id along with the rest of the node's playback state.
        if (node is not null)
            ClearNowPlayingState(node);
        else
            _valsaNiaStreamTargetIds.Remove(notification.AudioComponentId);

        UpdateConnectionFlowStates();
        return Task.CompletedTask;
    }

    public Task HandleNotification(PlaybackDevicesChangedNotification notification)
    {
        var registration = _registry.FindRegistrationById(notification.AudioComponentId);
        // Playback device lists matter only for local software, whose output device decides which
        // node shows its playback.
        if (registration is not { IsLocalSoftware: true })
            return Task.CompletedTask;

        UpdateLocalSoftwarePlaybackTarget(
            notification.AudioComponentId,
            notification.Devices);
        return Task.CompletedTask;
    }

    private void UpdateLocalSoftwarePlaybackTarget(
        string audioComponentId,
        IReadOnlyCollection<PlaybackDeviceInfo> devices)
    {
        // Only the first device flagged active is matched. With no active device the target
        // becomes null, which hides routed playback instead of falling back to the local PC.
        var activeDevice = devices.FirstOrDefault(device => device.IsActive);
        var targetNode = activeDevice is null
            ? null
            : PlaybackDeviceNodeMatcher.FindTarget(activeDevice, Nodes, FindLocalPcNode());
        // Storing null still creates an entry. RouteLocalSoftwarePlaybackState treats that entry
        // as "no target", not as the local PC default.
        _localSoftwarePlaybackTargetIds[audioComponentId] = targetNode?.DeviceId;

        // The last known playback is rerouted at once, so the highlight follows the device change
        // without waiting for a new now-playing update.
        if (_localSoftwarePlaybackStates.TryGetValue(audioComponentId, out var currentState))
            RouteLocalSoftwarePlaybackState(audioComponentId, currentState);
    }

    private void ApplyNowPlayingInfo(DeviceNodeViewModel node, CurrentTrackInfo info, bool isRoutedPlayback = false)
    {
        node.IsPlaying = info.IsPlaying;
        node.NowPlayingTrack = info.TrackName ?? "";
        node.NowPlayingArtist = info.Artists ?? "";
        node.NowPlayingSource = info.Source ?? "";
        node.NowPlayingSourceTransport = info.SourceTransport;
        node.IsPlaybackSourceRouted = isRoutedPlayback;
        // Only playing info with the stream origin keeps the node in _valsaNiaStreamTargetIds. Any
        // other info, including paused info with that origin, removes it.
        if (info.IsPlaying &&
            info.PlaybackOrigin == PlaybackOrigin.ValsaNiaStream)
        {
            _valsaNiaStreamTargetIds.Add(node.DeviceId);
        }
        else
        {
            _valsaNiaStreamTargetIds.Remove(node.DeviceId);
        }
        // IsLossless is nullable, and an unknown value counts as not lossless.
        node.IsLossless = info.IsLossless == true;
        node.NowPlayingQualityLabel = BuildQualityLabel(info);
        // Album art is queued before flows are recomputed. QueueAlbumArtLoad returns early when
        // the art key is unchanged, so repeated updates for one track do not reload it.
        QueueAlbumArtLoad(node, info);
        UpdateConnectionFlowStates();
    }

    private void RouteLocalSoftwarePlaybackState(string audioComponentId, CurrentTrackInfo info)
    {
        var registration = _registry.FindRegistrationById(audioComponentId);
        if (registration is not { IsLocalSoftware: true })
            return;

        _localSoftwarePlaybackStates[audioComponentId] = info;
        // The target node is chosen in three ways. With no target entry, the local PC node is
        // used. An entry of null or whitespace yields no node, so nothing is shown. Otherwise it
        // is the node with that id, compared case-insensitively, if that node is still on the
        // canvas.
        var targetNode = _localSoftwarePlaybackTargetIds.TryGetValue(audioComponentId, out var targetId)
            ? string.IsNullOrWhiteSpace(targetId)
                ? null
                : Nodes.FirstOrDefault(node => node.DeviceId.Equals(targetId, StringComparison.OrdinalIgnoreCase))
            : FindLocalPcNode();

        // Fast path: playback continues on the node it was last applied to, so that node's info is
        // updated in place. Clearing it first would drop the album art and force a reload.
        if (info.IsPlaying
            && targetNode is not null
            && _appliedLocalSoftwareNodeIds.TryGetValue(audioComponentId, out var appliedNodeId)
            && appliedNodeId.Equals(targetNode.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            ApplyNowPlayingInfo(targetNode, info, isRoutedPlayback: true);
            return;
        }

        // In every other case the previously used node loses the routed info first, whether the
        // target changed, vanished or playback stopped.
        ClearRoutedLocalSoftwareState(audioComponentId);
        if (!info.IsPlaying || targetNode is null)
        {
            UpdateConnectionFlowStates();
            return;
        }

        ApplyNowPlayingInfo(targetNode, info, isRoutedPlayback: true);
        // The node is recorded only after applying, so a stopped or untargeted state leaves no
        // entry and the next playing update takes the full path.
        _appliedLocalSoftwareNodeIds[audioComponentId] = targetNode.DeviceId;
    }

    private void ClearRoutedLocalSoftwareState(string audioComponentId)
    {
        // Nothing to clear when this component's playback was never applied to a node.
        if (!_appliedLocalSoftwareNodeIds.Remove(audioComponentId, out var nodeId))
            return;

        var registration = _registry.FindRegistrationById(audioComponentId);
        var node = Nodes.FirstOrDefault(candidate =>
            candidate.DeviceId.Equals(nodeId, StringComparison.OrdinalIgnoreCase));
        // The node is cleared only if it still shows routed playback whose source equals this
        // registration's brand name. If the device's own update has replaced that info, or the
        // registration is gone, the node is left alone.
        if (node is not null
            && registration is not null
            && node.IsPlaybackSourceRouted
            && node.NowPlayingSource.Equals(registration.BrandName, StringComparison.OrdinalIgnoreCase))
        {
            ClearNowPlayingState(node);
        }
    }

    /// <summary>
    /// The local PC is the manual computer node marked as the local machine. If there are several,
    /// the first in Nodes wins.
    /// </summary>
    private DeviceNodeViewModel? FindLocalPcNode() =>
        Nodes.FirstOrDefault(n => n.IsManualNode && n.NodeType is ComputerNodeType { IsLocalMachine: true });

    private void UpdateLocalPcConnectionState(DeviceNodeViewModel? localPcNode = null)
    {
        localPcNode ??= FindLocalPcNode();
        if (localPcNode is null)
            return;

        // The local PC status aggregates every active local software component. It is connected if
        // any one is connected, connecting only if none is connected but one is connecting, and
        // disconnected otherwise.
        var localSoftwareIds = _registry.GetAllRegistrations()
            .Where(r => r.IsLocalSoftware)
            .Select(r => r.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var localSoftware = _audioComponentManager.ActiveComponents
            .Where(c => localSoftwareIds.Contains(c.Id))
            .ToList();
        var isConnected = localSoftware.Any(c => c.Status == AudioComponentStatus.Connected);
        var isConnecting = localSoftware.Any(c => c.Status == AudioComponentStatus.Connecting);

        localPcNode.IsConnected = isConnected;
        localPcNode.IsConnecting = !isConnected && isConnecting;
        localPcNode.StatusText = isConnected ? "Connected" : isConnecting ? "Connecting..." : "Disconnected";
    }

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
        node.AlbumArtBitmap = null;
        // The request key is dropped so the same art is loaded again if playback resumes with it.
        _albumArtRequestKeys.Remove(node.DeviceId);
        // Invalidate any in-flight download so a late-arriving image is discarded.
        _albumArtRequestVersions[node.DeviceId] =
            _albumArtRequestVersions.GetValueOrDefault(node.DeviceId) + 1;
    }

    /// <summary>
    /// Builds a label from codec, sample rate, bit depth and bitrate. The codec is preferred over a
    /// lossless or lossy word. Codec flac at 44100 Hz, 16-bit and lossless gives FLAC · 44.1 kHz /
    /// 16-bit, with no bitrate. No codec, IsLossless false and 320 kbps gives LOSSY · 320 kbps.
    /// With every field null the result is an empty string.
    /// </summary>
    private static string? BuildQualityLabel(CurrentTrackInfo info)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(info.Codec))
            parts.Add(info.Codec.ToUpperInvariant());
        else if (info.IsLossless == true)
            parts.Add("LOSSLESS");
        else if (info.IsLossless == false)
            parts.Add("LOSSY");

        if (info.SampleRateHz is { } hz)
        {
            var khz = hz / 1000.0;
            // Whole kHz values print without decimals and others with one. 48000 gives 48 kHz, and
            // 88200 gives 88.2 kHz.
            var khzStr = khz == Math.Floor(khz) ? $"{khz:0} kHz" : $"{khz:0.#} kHz";
            parts.Add(info.BitDepth is { } bd ? $"{khzStr} / {bd}-bit" : khzStr);
        }
        else if (info.BitDepth is { } bd)
        {
            parts.Add($"{bd}-bit");
        }

        // Only show bitrate for lossy streams where it's not redundant with sample rate/bit depth
        if (parts.Count == 0 && info.BitrateKbps is { } kbps)
            parts.Add($"{kbps} kbps");
        else if (info.BitrateKbps is { } kbps2 && info.IsLossless != true)
            parts.Add($"{kbps2} kbps");

        return string.Join(" · ", parts);
    }

    private static System.Net.Http.HttpClient CreateAlbumArtHttpClient()
    {
        var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValsaNia/1.0");
        client.DefaultRequestHeaders.Accept.ParseAdd("image/*");
        return client;
    }

    private void QueueAlbumArtLoad(DeviceNodeViewModel node, CurrentTrackInfo info)
    {
        // Inline bytes take precedence over URLs. The URL list is the primary URL followed by the
        // fallbacks, with blanks removed and case-insensitive duplicates dropped while keeping
        // order.
        var inlineData = info.AlbumArtData;
        var urls = new[] { info.AlbumArtUrl }
            .Concat(info.AlbumArtFallbackUrls)
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The key identifies what to load. For inline data it combines source, artists, track and
        // byte length, separated by the unit separator character. For URLs it is the ordered list.
        // With neither data nor URL the key is null. A new inline image for the same track with
        // the same byte length therefore yields the same key.
        var key = inlineData is { Length: > 0 }
            ? $"inline\u001F{info.Source}\u001F{info.Artists}\u001F{info.TrackName}\u001F{inlineData.Length}"
            : urls.Length > 0 ? "url\u001F" + string.Join('\u001F', urls) : null;
        // An unchanged key, including null after null, means the current bitmap or in-flight load
        // already matches, so nothing is restarted.
        if (_albumArtRequestKeys.TryGetValue(node.DeviceId, out var currentKey) &&
            string.Equals(currentKey, key, StringComparison.Ordinal))
            return;

        _albumArtRequestKeys[node.DeviceId] = key;
        // The version is bumped even when clearing, so an older load still in flight cannot later
        // overwrite the cleared image.
        var requestVersion = _albumArtRequestVersions.GetValueOrDefault(node.DeviceId) + 1;
        _albumArtRequestVersions[node.DeviceId] = requestVersion;
        if (key is null)
        {
            node.AlbumArtBitmap = null;
            return;
        }

        // Decode and fetch off the UI thread; only assign on the UI thread.
        _ = Task.Run(() => LoadAlbumArtAsync(node, inlineData, urls, requestVersion));
    }

    /// <summary>
    /// Every path ends on the UI thread. The bitmap, which is null when every download fails, is
    /// applied only if requestVersion is still the latest for the node, so results from superseded
    /// requests are discarded.
    /// </summary>
    private async Task LoadAlbumArtAsync(
        DeviceNodeViewModel node,
        byte[]? data,
        IReadOnlyList<string> urls,
        int requestVersion)
    {
        try
        {
            System.Windows.Media.Imaging.BitmapImage? bitmap = null;
            if (data is { Length: > 0 })
            {
                bitmap = DecodeImageBytes(data);
            }
            else if (urls.Count > 0)
            {
                // Download on the thread pool, never on the UI thread, trying
                // each candidate URL in turn.
                bitmap = await DownloadAlbumArtAsync(urls).ConfigureAwait(false);
            }
            // Apply on the UI thread.
            await _dispatcher.InvokeAsync(() =>
            {
                if (_albumArtRequestVersions.TryGetValue(node.DeviceId, out var currentVersion) &&
                    currentVersion == requestVersion)
                {
                    node.AlbumArtBitmap = bitmap;
                }
            }).ConfigureAwait(false);
        }
        catch
        {
            // Album art is optional; never let a load failure propagate.
        }
    }

    /// <summary>
    /// Tries each URL in order and returns the first one that downloads and decodes. A timeout, an
    /// HTTP error status or an undecodable image moves on to the next URL; null is returned when
    /// none succeeds.
    /// </summary>
    private static async Task<System.Windows.Media.Imaging.BitmapImage?> DownloadAlbumArtAsync(
        IReadOnlyList<string> candidates)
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
                // Try the next candidate.
            }
        }
        return null;
    }

    private static System.Windows.Media.Imaging.BitmapImage DecodeImageBytes(byte[] bytes)
    {
        // With the OnLoad cache option the stream is read fully at EndInit. The image is decoded
        // at 80 pixels wide. Freeze makes the bitmap usable on the UI thread even though it is
        // created on the thread pool.
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = new System.IO.MemoryStream(bytes);
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 80;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Marks the connections that carry the signal of each playing device with an activity reason:
    /// upstream along the links its active source uses (through routers and switches), downstream
    /// along devices that selected it as their input, and along the network path from the local PC
    /// for local file streams.
    /// </summary>
    private void UpdateConnectionFlowStates()
    {
        // Recomputed from scratch on every call: reasons are collected fresh, and each connection
        // gets its reason set or cleared, so stopped playback leaves no stale highlight.
        var playingDeviceIds = new HashSet<string>(
            Nodes.Where(n => n.IsPlaying).Select(n => n.DeviceId),
            StringComparer.OrdinalIgnoreCase);

        var connections = Connections.ToList();

        if (playingDeviceIds.Count == 0)
        {
            foreach (var conn in connections)
                conn.SetActivityReason(null);
            return;
        }

        // Collect causal reasons for each highlighted connection (multiple sources
        // can converge on the same link, e.g. hub→server + hub→speaker both carry
        // the stream to a speaker playing a server's music).
        var reasons = new Dictionary<ConnectionViewModel, HashSet<string>>();

        foreach (var id in playingDeviceIds)
        {
            var playing = Nodes.First(n => n.DeviceId == id);
            var device = playing.DeviceName;
            var source = ConnectionActivitySourceMatcher.GetSourceDisplayName(playing);
            // Stream targets are highlighted along the network path from the local PC. Other
            // playing devices walk upstream from the connections feeding their current source.
            // Both kinds then walk downstream to devices that take their signal.
            if (_valsaNiaStreamTargetIds.Contains(id))
            {
                var localPc = FindLocalPcNode();
                if (localPc is not null)
                {
                    foreach (var connection in FindPathConnections(localPc.DeviceId, id, connections))
                    {
                        AddReason(
                            connection,
                            $"{localPc.DeviceName} is streaming local files to {device}; this connection carries that local stream.");
                    }
                }
            }
            else
            {
                // Each walk gets its own visited set, so the paths of different playing devices
                // can share connections and each add their own reason.
                WalkUpstream(id, device, source, new HashSet<string>(StringComparer.OrdinalIgnoreCase), true);
            }

            WalkDownstreamPassThrough(id, device, source, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        foreach (var conn in connections)
            conn.SetActivityReason(reasons.TryGetValue(conn, out var r) ? string.Join(Environment.NewLine, r) : null);

        void AddReason(ConnectionViewModel connection, string reason)
        {
            if (!reasons.TryGetValue(connection, out var set))
            {
                // An ordinal set, so the same message produced by two walks is stored once.
                set = new HashSet<string>(StringComparer.Ordinal);
                reasons[connection] = set;
            }
            set.Add(reason);
        }

        // Walks incoming connections. On the first step, and when passing through a playing
        // source, a connection counts only if MatchesPlayingSource accepts its type for that
        // device. Past a router or switch, only network and wireless links count. The walk
        // continues only through routers, switches and playing sources, and the shared visited set
        // stops cycles.
        void WalkUpstream(
            string deviceId,
            string playingDeviceName,
            string playingSourceName,
            HashSet<string> walked,
            bool matchDeviceSource)
        {
            if (!walked.Add(deviceId))
                return;

            var device = Nodes.FirstOrDefault(n => n.DeviceId == deviceId);
            foreach (var conn in connections.Where(c => c.TargetDeviceId == deviceId))
            {
                if (matchDeviceSource
                    && (device is null || !ConnectionActivitySourceMatcher.MatchesPlayingSource(conn.Type, device)))
                    continue;
                if (!matchDeviceSource && conn.Type is not (ConnectionType.Network or ConnectionType.Wireless))
                    continue;
                AddReason(conn, $"{playingDeviceName} is playing from {playingSourceName}; this connection feeds that signal path.");

                var sourceNode = Nodes.FirstOrDefault(n => n.DeviceId == conn.SourceDeviceId);
                if (sourceNode?.NodeType is RouterNodeType or NetworkSwitchNodeType)
                {
                    WalkUpstream(
                        sourceNode.DeviceId,
                        playingDeviceName,
                        playingSourceName,
                        walked,
                        false);
                }
                else if (sourceNode?.IsPlaying == true)
                {
                    WalkUpstream(
                        sourceNode.DeviceId,
                        playingDeviceName,
                        playingSourceName,
                        walked,
                        true);
                }
            }
        }

        // Follows outgoing connections to nodes for which MatchesReceivingSource accepts the
        // connection type, and continues from those nodes. A chain such as player to amplifier to
        // speaker is highlighted as far as each device accepts that link.
        void WalkDownstreamPassThrough(
            string deviceId,
            string playingDeviceName,
            string playingSourceName,
            HashSet<string> walked)
        {
            if (!walked.Add(deviceId))
                return;

            foreach (var conn in connections.Where(c => c.SourceDeviceId == deviceId))
            {
                var node = Nodes.FirstOrDefault(n => n.DeviceId == conn.TargetDeviceId);
                if (node is not null
                    && ConnectionActivitySourceMatcher.MatchesReceivingSource(conn.Type, node))
                {
                    AddReason(conn, $"{playingDeviceName} is playing from {playingSourceName}; {node.DeviceName} has selected this connection as its input.");
                    WalkDownstreamPassThrough(
                        conn.TargetDeviceId,
                        playingDeviceName,
                        playingSourceName,
                        walked);
                }
            }
        }

        // Breadth-first search over network and wireless links in either direction, recording the
        // node and connection through which each node was reached. The path is rebuilt backwards
        // from the target and reversed, giving a shortest path by hop count. An unreachable target
        // gives an empty list. So does a target equal to the local PC, because the rebuild loop
        // never runs.
        IReadOnlyList<ConnectionViewModel> FindPathConnections(
            string localPcId,
            string targetDeviceId,
            List<ConnectionViewModel> allConnections)
        {
            var queue = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { localPcId };
            var previous = new Dictionary<string, (string PreviousId, ConnectionViewModel Connection)>(StringComparer.OrdinalIgnoreCase);
            queue.Enqueue(localPcId);

            while (queue.Count > 0)
            {
                var currentId = queue.Dequeue();
                // Stopping once the target is dequeued is enough, because its predecessor is
                // already recorded.
                if (currentId.Equals(targetDeviceId, StringComparison.OrdinalIgnoreCase))
                    break;

                foreach (var connection in allConnections.Where(c =>
                    c.Type is ConnectionType.Network or ConnectionType.Wireless
                    && (c.SourceDeviceId.Equals(currentId, StringComparison.OrdinalIgnoreCase)
                        || c.TargetDeviceId.Equals(currentId, StringComparison.OrdinalIgnoreCase))))
                {
                    var nextId = connection.SourceDeviceId.Equals(currentId, StringComparison.OrdinalIgnoreCase)
                        ? connection.TargetDeviceId
                        : connection.SourceDeviceId;
                    if (visited.Add(nextId))
                    {
                        previous[nextId] = (currentId, connection);
                        queue.Enqueue(nextId);
                    }
                }
            }

            if (!visited.Contains(targetDeviceId))
                return [];

            var path = new List<ConnectionViewModel>();
            var stepId = targetDeviceId;
            while (!stepId.Equals(localPcId, StringComparison.OrdinalIgnoreCase))
            {
                var step = previous[stepId];
                path.Add(step.Connection);
                stepId = step.PreviousId;
            }
            path.Reverse();
            return path;
        }
    }

    /// <summary>
    /// Fetches the active input id, then the source list, to resolve its name and transport. An
    /// empty id leaves the node unchanged. An id missing from the list sets an empty name and
    /// Unknown transport. Any failure is ignored.
    /// </summary>
    private async Task InitializeNodeInputSourceAsync(DeviceNodeViewModel node, IAudioComponent component)
    {
        try
        {
            var inputSelectionCapability = _capabilitiesResolver.GetCapability<IInputSelectionCapability>(component);
            if (inputSelectionCapability is null) return;

            var activeId = await inputSelectionCapability.GetActiveInputSourceId().ConfigureAwait(false);
            if (string.IsNullOrEmpty(activeId)) return;

            var sources = await inputSelectionCapability.GetInputSources().ConfigureAwait(false);
            var active = sources.FirstOrDefault(s => s.Id == activeId);
            var name = active?.Name ?? "";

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
    /// Unlike initialization, this lookup uses the raw source id as the name when the list lacks
    /// it. The result is dropped if the node's active input changed while the list was being
    /// fetched.
    /// </summary>
    private async Task ResolveInputSourceNameAsync(DeviceNodeViewModel node, string newSourceId)
    {
        try
        {
            var component = _audioComponentManager.ActiveComponents
                .FirstOrDefault(c => c.Id == node.DeviceId);
            if (component is null) return;

            var inputSelectionCapability = _capabilitiesResolver.GetCapability<IInputSelectionCapability>(component);
            if (inputSelectionCapability is null) return;

            var sources = await inputSelectionCapability.GetInputSources().ConfigureAwait(false);
            var source = sources.FirstOrDefault(s => s.Id == newSourceId);
            var name = source?.Name ?? newSourceId;

            _dispatcher.Invoke(() =>
            {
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
    /// A null volume from the capability only sets IsMuted to false and leaves the other volume
    /// fields as they were.
    /// </summary>
    private async Task InitializeNodeVolumeAsync(DeviceNodeViewModel node, IAudioComponent component)
    {
        try
        {
            var volumeCapability = _capabilitiesResolver.GetCapability<IVolumeControlCapability>(component);
            if (volumeCapability is null)
                return;

            var volume = await volumeCapability.GetVolume().ConfigureAwait(false);

            _dispatcher.Invoke(() => UpdateNodeVolume(node, volume, volume?.IsMuted ?? false));
        }
        catch { }
    }

    /// <summary>
    /// Queries run one connected component at a time, each awaited in turn. Local software is
    /// handled by its own routine even without a node. Other components without a node are skipped.
    /// </summary>
    private async Task InitializeConnectedComponentStateAsync()
    {
        var connectedComponents = _audioComponentManager.ActiveComponents
            .Where(c => c.Status == AudioComponentStatus.Connected)
            .ToList();
        var nodesById = Nodes.ToDictionary(n => n.DeviceId, StringComparer.OrdinalIgnoreCase);
        // The local PC node is captured before the awaits and updated at the end with the
        // aggregated local software status.
        var localPcNode = FindLocalPcNode();

        foreach (var component in connectedComponents)
        {
            var registration = _registry.FindRegistrationById(component.Id);
            if (registration is { IsLocalSoftware: true })
            {
                await InitializeLocalSoftwareStateAsync(component).ConfigureAwait(false);
                continue;
            }

            if (!nodesById.TryGetValue(component.Id, out var node))
                continue;

            await InitializeNodeVolumeAsync(node, component).ConfigureAwait(false);
            await InitializeNodeInputSourceAsync(node, component).ConfigureAwait(false);
            await InitializeNodeNowPlayingAsync(node, component).ConfigureAwait(false);
        }

        _dispatcher.Invoke(() => UpdateLocalPcConnectionState(localPcNode));
    }

    private async Task InitializeLocalSoftwareStateAsync(IAudioComponent component)
    {
        try
        {
            // The playback target is set first, so the now-playing info fetched next is routed to
            // the right node.
            if (_capabilitiesResolver.GetCapability<IPlaybackDeviceSelectionCapability>(component) is { } playbackDeviceSelection)
            {
                var devices = await playbackDeviceSelection.GetAvailablePlaybackDevices().ConfigureAwait(false);
                _dispatcher.Invoke(() => UpdateLocalSoftwarePlaybackTarget(component.Id, devices));
            }
        }
        catch { }

        // For local software, InitializeNodeNowPlayingAsync routes the info by component id rather
        // than writing to the node passed in. The node is looked up on the UI thread, and with an
        // empty canvas nothing is fetched.
        DeviceNodeViewModel? initializationNode = null;
        _dispatcher.Invoke(() => initializationNode = FindLocalPcNode() ?? Nodes.FirstOrDefault());
        if (initializationNode is not null)
            await InitializeNodeNowPlayingAsync(initializationNode, component).ConfigureAwait(false);
    }

    private async Task InitializeNodeNowPlayingAsync(DeviceNodeViewModel node, IAudioComponent component)
    {
        try
        {
            var nowPlayingCapability = _capabilitiesResolver.GetCapability<INowPlayingUpdatesCapability>(component);
            if (nowPlayingCapability is null)
                return;

            var info = await nowPlayingCapability.GetWhatsNowPlaying().ConfigureAwait(false);
            if (info is null) return;

            // The registration is read before dispatching, so the UI-thread callback only chooses
            // between routing and direct application.
            var registration = _registry.FindRegistrationById(component.Id);
            _dispatcher.Invoke(() =>
            {
                if (registration is { IsLocalSoftware: true })
                    RouteLocalSoftwarePlaybackState(component.Id, info);
                else
                    ApplyNowPlayingInfo(node, info, isRoutedPlayback: false);
            });
        }
        catch { }
    }

    /// <summary>
    /// Maps decibels linearly from −80 dB (0 %) to 0 dB (100 %), then clamps. −20 dB gives 60 / 80
    /// × 100 = 75 %. −90 dB gives −12.5 and shows 0 %. +5 dB gives 106.25 and shows 100 %. A null
    /// volume updates only the mute flag.
    /// </summary>
    private static void UpdateNodeVolume(DeviceNodeViewModel node, Volume? vol, bool isMuted)
    {
        if (vol is null)
        {
            node.IsMuted = isMuted;
            return;
        }

        var percent = (vol.Decibel - (-80.0)) / 80.0 * 100.0;
        node.VolumePercent = Math.Clamp(percent, 0, 100);
        node.VolumeDecibelText = $"{vol.Decibel:F1} dB";
        node.VolumeNativeText = vol.NativeVolume;
        node.IsMuted = vol.IsMuted;
    }

    /// <summary>
    /// Without addToSelection, the node becomes the only selection and stays selected if it already
    /// was. With addToSelection, the node is toggled: added if absent, removed if present. The
    /// panel is refreshed in both cases.
    /// </summary>
    public void SelectNode(DeviceNodeViewModel node, bool addToSelection)
    {
        if (!addToSelection)
        {
            foreach (var selected in SelectedNodes.Where(n => n != node).ToList())
            {
                selected.IsSelected = false;
                SelectedNodes.Remove(selected);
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

    /// <summary>
    /// Hit-tests node centers, not whole cards; the center is 80 units right of the left edge and
    /// half the card height down. A node at left 100, top 50 with height 60 has center (180, 80),
    /// inside a rectangle at (0, 0) sized 200 × 100. The selection becomes exactly the nodes
    /// inside, and the panel updates only on a change.
    /// </summary>
    public void SelectNodesInRect(double x, double y, double w, double h)
    {
        var inRect = new HashSet<DeviceNodeViewModel>();
        foreach (var node in Nodes)
        {
            var cx = node.CanvasLeft + 80;
            var cy = node.CanvasTop + node.CardContentHeight / 2;
            if (cx >= x && cx <= x + w && cy >= y && cy <= y + h)
                inRect.Add(node);
        }

        var changed = false;
        foreach (var node in SelectedNodes.Where(n => !inRect.Contains(n)).ToList())
        {
            node.IsSelected = false;
            SelectedNodes.Remove(node);
            changed = true;
        }

        foreach (var node in inRect)
        {
            if (!SelectedNodes.Contains(node))
            {
                node.IsSelected = true;
                SelectedNodes.Add(node);
                changed = true;
            }
        }

        if (changed)
        {
            SelectionPanel.UpdateSelection(SelectedNodes);
        }
    }

    public void ClearSelection(bool updatePanel = true)
    {
        ClearSelectionInternal();
        if (updatePanel)
        {
            SelectionPanel.UpdateSelection(SelectedNodes);
        }
    }

    /// <summary>
    /// Does not notify the panel; callers that need it update the panel themselves.
    /// </summary>
    private void ClearSelectionInternal()
    {
        foreach (var node in SelectedNodes)
            node.IsSelected = false;
        SelectedNodes.Clear();
    }

    /// <summary>
    /// Needed ids are the canvas nodes that have a registration, plus all local software while a
    /// local PC node exists. Ids no longer needed are released first, then new ones acquired. An id
    /// already held is skipped. An id whose registration vanished is taken back out so a later sync
    /// retries it. AcquireAsync is not awaited.
    /// </summary>
    private void SyncComponentAcquisitions()
    {
        var neededIds = Nodes.Select(n => n.DeviceId).Where(id => _registry.FindRegistrationById(id) is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Local software is kept acquired while the local PC is on the canvas.
        if (FindLocalPcNode() is not null)
        {
            foreach (var reg in _registry.GetAllRegistrations().Where(r => r.IsLocalSoftware))
                neededIds.Add(reg.Id);
        }

        foreach (var id in _acquiredComponentIds.ToList())
        {
            if (!neededIds.Contains(id))
            {
                _acquiredComponentIds.Remove(id);
                _audioComponentManager.Release(id, nameof(SystemOverviewViewModel));
            }
        }

        foreach (var id in neededIds)
        {
            if (!_acquiredComponentIds.Add(id))
                continue;

            var reg = _registry.FindRegistrationById(id);
            if (reg is null)
            {
                _acquiredComponentIds.Remove(id);
                continue;
            }

            _audioComponentManager.AcquireAsync(reg, nameof(SystemOverviewViewModel));
        }
    }

    /// <summary>
    /// Selection is cleared and the panel updated before anything is removed, so the panel no
    /// longer references removed nodes. Each node's connections leave the canvas and the topology
    /// before the node itself. Afterwards remaining orphans are purged, and components no longer on
    /// the canvas are released.
    /// </summary>
    public void RemoveSelectedNodes()
    {
        var toRemove = SelectedNodes.ToList();
        if (toRemove.Count > 0)
            _usageTelemetry?.Track("system-overview", "nodes-removed", $"count:{CountBucket(toRemove.Count)}");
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

        // Drop any leftover connection whose endpoints no longer exist
        // (e.g. orphans left behind by older behavior, or stale persisted state).
        PurgeOrphanedConnections();
        SyncComponentAcquisitions();
    }

    /// <summary>
    /// Removes each matching connection from both the canvas and the persisted topology, so no
    /// connection is left pointing at the node being removed.
    /// </summary>
    private void RemoveConnectionsForNode(string deviceId)
    {
        foreach (var conn in Connections.Where(c => c.SourceDeviceId == deviceId || c.TargetDeviceId == deviceId).ToList())
        {
            Connections.Remove(conn);
            _topologyState.RemoveConnection(conn.Id);
        }
    }

    private void PurgeOrphanedConnections()
    {
        var liveDeviceIds = Nodes.Select(n => n.DeviceId).ToHashSet();
        foreach (var conn in Connections.Where(c =>
            !liveDeviceIds.Contains(c.SourceDeviceId) || !liveDeviceIds.Contains(c.TargetDeviceId)).ToList())
        {
            Connections.Remove(conn);
            _topologyState.RemoveConnection(conn.Id);
        }
    }

    public void OnNodeMoved(DeviceNodeViewModel node)
    {
        // The position is saved immediately and room membership recomputed, since a move can
        // change which room contains the node.
        _topologyState.SavePosition(node.DeviceId, new NodePosition(node.CanvasLeft, node.CanvasTop));
        UpdateRoomMembership();
    }

    /// <summary>
    /// Applies the topology service's layout to every node it returns a position for. Nodes absent
    /// from the result keep their coordinates, and nothing is saved here.
    /// </summary>
    private void AutoLayout()
    {
        var deviceIds = Nodes.Select(n => n.DeviceId).ToList();
        var layout = _topologyState.ComputeAutoLayout(deviceIds);
        foreach (var node in Nodes)
        {
            if (layout.TryGetValue(node.DeviceId, out var pos))
            {
                node.CanvasLeft = pos.X;
                node.CanvasTop = pos.Y;
            }
        }
    }

    /// <summary>Places nodes using NodePlacementStrategy (row = source/physical hierarchy) and saves positions.</summary>
    public void TypeAwareAutoLayout()
    {
        // Registration ids must be unique, since ToDictionary throws on duplicates. Registered
        // nodes are sorted by row, and each row's column counter advances per node. Manual nodes
        // share those counters, so they continue after the registered nodes in the same row. Two
        // registered nodes in row 1 take columns 0 and 1, and a manual node mapped to row 1 takes
        // column 2. Non-manual nodes without a registration are not moved.
        var regById = _registry.GetAllRegistrations().ToDictionary(r => r.Id);
        var colPerRow = new Dictionary<int, int>();

        var sorted = Nodes
            .Where(n => !n.IsManualNode && regById.ContainsKey(n.DeviceId))
            .OrderBy(n => NodePlacementStrategy.GetRow(regById[n.DeviceId]))
            .ToList();

        foreach (var node in sorted)
        {
            var reg = regById[node.DeviceId];
            var row = NodePlacementStrategy.GetRow(reg);
            colPerRow.TryGetValue(row, out var col);
            colPerRow[row] = col + 1;

            var pos = NodePlacementStrategy.PositionFor(row, col);
            node.CanvasLeft = pos.X;
            node.CanvasTop = pos.Y;
            // Each placed position is saved, so this layout persists after a reload.
            _topologyState.SavePosition(node.DeviceId, pos);
        }

        // Place any manual nodes into their type's row
        foreach (var node in Nodes.Where(n => n.IsManualNode))
        {
            var row = node.NodeType is not null
                ? NodePlacementStrategy.GetRowForManualNode(node.NodeType)
                : NodePlacementStrategy.GetRowForPassive();

            colPerRow.TryGetValue(row, out var col);
            colPerRow[row] = col + 1;

            var pos = NodePlacementStrategy.PositionFor(row, col);
            node.CanvasLeft = pos.X;
            node.CanvasTop = pos.Y;
            _topologyState.SavePosition(node.DeviceId, pos);
        }
    }

    /// <summary>
    /// Adds the connection to both the canvas and the topology and recomputes highlights, so a new
    /// link on an active path lights up at once.
    /// </summary>
    public void AddConnection(ConnectionViewModel conn)
    {
        Connections.Add(conn);
        _topologyState.AddConnection(conn.ToModel());
        UpdateConnectionFlowStates();
        _usageTelemetry?.Track("system-overview", "connection-added", conn.Type.ToString().ToLowerInvariant());
    }

    public void RemoveConnection(ConnectionViewModel conn)
    {
        Connections.Remove(conn);
        _topologyState.RemoveConnection(conn.Id);
        _usageTelemetry?.Track("system-overview", "connection-removed", conn.Type.ToString().ToLowerInvariant());
    }
    /// <summary>
    /// Suppose calls A, B and C arrive while A's pass is running. B and C only set the queued flag,
    /// and A's loop runs one more pass that covers both. On an exception, the in-progress flag is
    /// reset before rethrowing, so later calls can start a new pass.
    /// </summary>
    private async Task InferConnectionsAsync()
    {
        lock (_inferenceLock)
        {
            if (_inferenceInProgress) { _inferenceQueued = true; return; }
            _inferenceInProgress = true;
        }
        try
        {
            while (true)
            {
                await RunConnectionInferenceCoreAsync().ConfigureAwait(false);
                lock (_inferenceLock)
                {
                    if (!_inferenceQueued) { _inferenceInProgress = false; break; }
                    _inferenceQueued = false;
                }
            }
        }
        catch
        {
            lock (_inferenceLock) { _inferenceInProgress = false; }
            throw;
        }
    }

    /// <summary>
    /// Invokes the rule-based connection inference service and adds any newly inferred
    /// <see cref="ConnectionViewModel"/>s that are not already on the canvas.
    /// Runs on a background thread; UI updates are dispatched.
    /// </summary>
    private async Task RunConnectionInferenceCoreAsync()
    {
        try
        {
            // A snapshot of the canvas registrations, manual nodes and connections is taken on the
            // UI thread; inference then runs outside it.
            var (components, manualNodes, connections) = _dispatcher.Invoke(() =>
            {
                var canvasDeviceIds = Nodes.Select(n => n.DeviceId).ToHashSet();
                var comps = _registry.GetAllRegistrations()
                    .Where(r => canvasDeviceIds.Contains(r.Id))
                    .ToList();
                var manual = _topologyState.GetManualNodes();
                var conns = _topologyState.GetConnections();
                return (comps, manual, conns);
            });

            var inferred = await _connectionInferenceService
                .InferConnectionsAsync(components, manualNodes, connections)
                .ConfigureAwait(false);

            if (inferred.Count == 0)
                return;

            // Applied on the UI thread. An inferred connection is skipped if an endpoint left the
            // canvas during inference or an identical link of the same type already exists.
            _dispatcher.Invoke(() =>
            {
                var liveDeviceIds = Nodes.Select(n => n.DeviceId).ToHashSet();
                var changed = false;
                foreach (var conn in inferred)
                {
                    if (!liveDeviceIds.Contains(conn.SourceDeviceId) || !liveDeviceIds.Contains(conn.TargetDeviceId))
                        continue;

                    var alreadyPresent = Connections.Any(c =>
                        c.SourceDeviceId == conn.SourceDeviceId &&
                        c.TargetDeviceId == conn.TargetDeviceId &&
                        c.Type == conn.Type);
                    if (!alreadyPresent)
                    {
                        // If the same link already exists in the reverse direction
                        // (e.g. both A→B and B→A discovered), drop the old reverse and
                        // add the new inference as the single authoritative direction.
                        var reverse = Connections.FirstOrDefault(c =>
                            c.SourceDeviceId == conn.TargetDeviceId &&
                            c.TargetDeviceId == conn.SourceDeviceId &&
                            c.Type == conn.Type);
                        if (reverse is not null)
                        {
                            Connections.Remove(reverse);
                            _topologyState.RemoveConnection(reverse.Id);
                        }

                        Connections.Add(new ConnectionViewModel(conn));
                        _topologyState.AddConnection(conn);
                        changed = true;
                    }
                }
                // Highlights are recomputed only when at least one connection was added.
                if (changed) UpdateConnectionFlowStates();
            });
        }
        catch
        {
            // Inference is best-effort; failures are silent.
        }
    }

    /// <summary>
    /// Online services are recognized by the registration flag and also by active components
    /// implementing IOnlineMusicService, with ids compared case-insensitively.
    /// </summary>
    private HashSet<string> GetOnlineServiceIds()
    {
        var serviceRegistrations = _registry.GetAllRegistrations()
            .Where(r => r.IsOnlineMusicService)
            .Select(r => r.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var service in _audioComponentManager.ActiveComponents.OfType<IOnlineMusicService>())
            serviceRegistrations.Add(service.Id);
        return serviceRegistrations;
    }

    /// <summary>
    /// Online services never become canvas nodes. Every persisted and displayed connection touching
    /// one is removed, and the service ids are taken off the canvas device list. With no services,
    /// nothing is touched.
    /// </summary>
    private void PurgeOnlineServiceTopology(IReadOnlyCollection<string> onlineServiceIds)
    {
        if (onlineServiceIds.Count == 0)
            return;

        bool ReferencesService(string sourceId, string targetId)
            => onlineServiceIds.Contains(sourceId) || onlineServiceIds.Contains(targetId);

        foreach (var connection in _topologyState.GetConnections())
        {
            if (ReferencesService(connection.SourceDeviceId, connection.TargetDeviceId))
                _topologyState.RemoveConnection(connection.Id);
        }

        // Iterating backwards keeps the remaining indexes valid while items are removed.
        for (var i = Connections.Count - 1; i >= 0; i--)
        {
            if (ReferencesService(Connections[i].SourceDeviceId, Connections[i].TargetDeviceId))
                Connections.RemoveAt(i);
        }

        foreach (var serviceId in onlineServiceIds)
            _topologyState.RemoveCanvasDevice(serviceId);
    }

    /// <summary>
    /// Attribution runs against the full registry. On failure, the badges keep their previous
    /// state.
    /// </summary>
    private async Task UpdateOnlineServiceBadgesAsync()
    {
        IReadOnlyList<OnlineServiceAttribution> attributions;
        try
        {
            var components = _registry.GetAllRegistrations();
            var manualNodes = _topologyState.GetManualNodes();
            attributions = await _onlineServiceAttributionService
                .AttributeAsync(components, manualNodes)
                .ConfigureAwait(false);
        }
        catch { return; }

        _dispatcher.Invoke(() =>
        {
            // For each device node, the attributed service ids are resolved to registrations,
            // unknown ones dropped, and duplicates by brand name collapsed to the first, so each
            // brand shows one badge.
            var byDevice = attributions
                .GroupBy(a => a.DeviceNodeId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(a => _registry.FindRegistrationById(a.ServiceComponentId))
                          .Where(r => r is not null)
                          .Select(r => r!)
                          .GroupBy(r => r.BrandName, StringComparer.OrdinalIgnoreCase)
                          .Select(rg => rg.First())
                          .ToList());

            // Badges are diffed by brand name instead of rebuilt, so unchanged badge view models
            // stay in place. A node with no attribution loses all its badges.
            foreach (var node in Nodes)
            {
                byDevice.TryGetValue(node.DeviceId, out var detected);
                detected ??= [];

                // Remove services no longer detected
                var detectedNames = detected
                    .Select(r => r.BrandName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                for (var i = node.AvailableServices.Count - 1; i >= 0; i--)
                {
                    if (!detectedNames.Contains(node.AvailableServices[i].Name))
                        node.AvailableServices.RemoveAt(i);
                }

                // Add newly detected
                foreach (var reg in detected)
                {
                    if (!node.AvailableServices.Any(s => s.Name.Equals(reg.BrandName, StringComparison.OrdinalIgnoreCase)))
                        node.AvailableServices.Add(new NodeServiceViewModel(reg.BrandName, reg.Icon));
                }
            }
        });
    }

    /// <summary>
    /// Reconciles Nodes with the topology. Online services are purged first so they never become
    /// nodes. Nodes no longer listed are removed, existing registered nodes get their icon
    /// refreshed, and new registered and manual nodes are created. A new registered node is skipped
    /// while its registration is missing.
    /// </summary>
    private void RefreshNodes()
    {
        var onlineServiceIds = GetOnlineServiceIds();
        PurgeOnlineServiceTopology(onlineServiceIds);
        var canvasDeviceIds = _topologyState.GetCanvasDeviceIds()
            .Where(id => !onlineServiceIds.Contains(id))
            .ToHashSet();
        // Duplicate snapshots for one id collapse to the first.
        var canvasDevicesById = _topologyState.GetCanvasDevices()
            .GroupBy(device => device.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var manualNodes = _topologyState.GetManualNodes();
        var savedPositions = _topologyState.GetPositions();
        var activeNodeIds = canvasDeviceIds.Concat(manualNodes.Select(m => m.Id)).ToHashSet();

        for (int i = Nodes.Count - 1; i >= 0; i--)
        {
            if (!activeNodeIds.Contains(Nodes[i].DeviceId))
                Nodes.RemoveAt(i);
        }

        var currentIds = Nodes.Select(n => n.DeviceId).ToHashSet();
        // Active component ids must be unique here, since ToDictionary throws on duplicates.
        var activeComponents = _audioComponentManager.ActiveComponents.ToDictionary(c => c.Id);
        var needsLayout = false;

        foreach (var node in Nodes.Where(node => canvasDeviceIds.Contains(node.DeviceId)))
        {
            var registration = _registry.FindRegistrationById(node.DeviceId);
            node.UpdateThumbnail(registration?.Icon);
        }

        foreach (var deviceId in canvasDeviceIds)
        {
            if (currentIds.Contains(deviceId)) continue;

            var reg = _registry.FindRegistrationById(deviceId);
            if (reg is null) continue;

            var productInfo = _productInfoCatalog.FindProductInformation(reg.BrandName, reg.ModelName);
            // A catalog speaker layout of active-speaker marks the node as an active speaker. A
            // missing catalog entry gives false.
            var activeSpeaker = productInfo?.SpeakerLayout == "active-speaker";

            IReadOnlyList<PortDefinition>? resolvedPorts = null;
            // Port overrides saved on the snapshot take priority over the ports the node type
            // catalog infers for the registration.
            if (canvasDevicesById.TryGetValue(reg.Id, out var snapshot) && snapshot.PortOverrides is not null)
                resolvedPorts = CustomPort.ToPortDefinitions(snapshot.PortOverrides);
            resolvedPorts ??= NodeTypeCatalog.GetPortsForRegistration(
                new NodeTypeTopologyContext(reg, _topologyState.GetConnections(), _productInfoCatalog));

            var node = new DeviceNodeViewModel(
                reg.Id,
                reg.DisplayName,
                reg.BrandName,
                reg.ModelName,
                reg.Icon,
                _ecosystemRegistry,
                isManualNode: false,
                ports: resolvedPorts,
                componentTypes: reg.ComponentTypes,
                isActiveSpeaker: activeSpeaker);

            if (activeComponents.TryGetValue(reg.Id, out var component))
            {
                node.IsConnected = component.Status == AudioComponentStatus.Connected;
                node.IsConnecting = component.Status == AudioComponentStatus.Connecting;
                node.StatusText = component.Status switch
                {
                    AudioComponentStatus.Connecting => "Connecting...",
                    AudioComponentStatus.Connected => "Connected",
                    _ => "Disconnected"
                };

                // Only volume is fetched while building the node. Input and now-playing state are
                // filled in by other paths.
                if (component.Status == AudioComponentStatus.Connected)
                {
                    _ = InitializeNodeVolumeAsync(node, component);
                }
            }

            if (savedPositions.TryGetValue(reg.Id, out var pos))
            {
                node.CanvasLeft = pos.X;
                node.CanvasTop = pos.Y;
            }
            else
            {
                // One new node without a saved position is enough to trigger AutoLayout for all
                // nodes once the loops finish.
                needsLayout = true;
            }

            Nodes.Add(node);
        }

        foreach (var manual in manualNodes)
        {
            if (currentIds.Contains(manual.Id)) continue;

            var node = CreateManualNodeViewModel(manual);

            if (savedPositions.TryGetValue(manual.Id, out var pos))
            {
                node.CanvasLeft = pos.X;
                node.CanvasTop = pos.Y;
            }
            else
            {
                needsLayout = true;
            }

            Nodes.Add(node);
        }

        if (needsLayout)
            AutoLayout();

        // View-only flags and acquisitions are updated after every rebuild, so new nodes get both.
        UpdateViewOnlyStates();
        SyncComponentAcquisitions();
    }

    private void UpdateViewOnlyStates()
    {
        foreach (var node in Nodes)
            node.IsViewOnly = !node.IsManualNode && !_controlEntitlement.CanControl(node.DeviceId);
    }

    private void RefreshControlEntitlements()
    {
        UpdateViewOnlyStates();
        // The panel is refreshed only while a selection exists.
        if (SelectedNodes.Count > 0)
            SelectionPanel.UpdateSelection(SelectedNodes);
    }

    public Task HandleNotification(EntitlementsChangedNotification notification)
    {
        RefreshControlEntitlements();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Guards against overlapping store requests. A second request while one is running is dropped,
    /// not queued.
    /// </summary>
    private bool _storeDeviceInProgress;

    internal async Task StoreDeviceAsFavoriteAsync(DeviceNodeViewModel node)
    {
        if (_storeDeviceInProgress)
            return;

        _storeDeviceInProgress = true;
        try
        {
            // Checks run in order: license limit first, then availability. Each failure reports a
            // message and a telemetry outcome before returning.
            if (!_controlEntitlement.CanStoreAdditionalDevice)
            {
                _usageTelemetry?.Track("system-overview", "view-only-device-stored", outcome: "license-limit");
                SelectionPanel.ReportStoreDeviceFailure("Your license's device limit has been reached. Remove a stored device first or upgrade your license.");
                return;
            }

            var current = _registry.FindRegistrationById(node.DeviceId);
            if (current is null)
            {
                _usageTelemetry?.Track("system-overview", "view-only-device-stored", outcome: "unavailable");
                SelectionPanel.ReportStoreDeviceFailure("The device is no longer available.");
                return;
            }

            var id = current.Id;
            var providerId = current.Provider.ProviderId;
            var displayName = current.DisplayName;
            var componentTypes = current.ComponentTypes;
            var brand = current.BrandName;
            var modelName = current.ModelName;
            // The icon is serialized to base64, and an empty string is used when conversion
            // returns null.
            var imageBase64 = ValsaNia.Contracts.Utilities.ImageHelper.ConvertBitmapSourceToBase64(current.Icon) ?? string.Empty;
            var macAddress = current.MacAddress;
            var hostName = current.HostName;
            var volumeStepDb = await ResolveVolumeStepDbAsync(current.Id);

            var favorite = new FavoriteDevice(
                id, providerId, displayName, componentTypes, brand, modelName, imageBase64, macAddress, hostName, volumeStepDb);

            // Every interceptor must approve. The first one that returns false cancels the store
            // without showing a failure message.
            foreach (var interceptor in _favoriteAddInterceptors.GetInterceptors())
            {
                if (!await interceptor.BeforeAddAsync(favorite, CancellationToken.None))
                {
                    _usageTelemetry?.Track("system-overview", "view-only-device-stored", outcome: "cancelled");
                    return;
                }
            }

            await _favoriteDevicesService.AddFavoriteDevice(favorite);
            _usageTelemetry?.Track("system-overview", "view-only-device-stored", outcome: "succeeded");
        }
        catch (Exception ex)
        {
            _usageTelemetry?.Track("system-overview", "view-only-device-stored", outcome: "failed");
            SelectionPanel.ReportStoreDeviceFailure(ex.Message);
        }
        finally
        {
            _storeDeviceInProgress = false;
        }
    }

    /// <summary>
    /// Falls back to 0.5 dB when the component is not active and connected, lacks volume control,
    /// or the query throws.
    /// </summary>
    private async Task<double> ResolveVolumeStepDbAsync(string componentId)
    {
        try
        {
            var component = _audioComponentManager.ActiveComponents
                .FirstOrDefault(c => c.Id == componentId);
            if (component is null || component.Status != AudioComponentStatus.Connected)
                return 0.5;

            var volumeCapability = _capabilitiesResolver.GetCapabilitiesFor(component).FindCapability<IVolumeControlCapability>();
            if (volumeCapability is null)
                return 0.5;

            return await volumeCapability.GetMinimumVolumeStepDb();
        }
        catch
        {
            return 0.5;
        }
    }

    private void RefreshConnections()
    {
        // Rebuilt from the persisted topology, so in-memory connection view models are replaced
        // and highlights recomputed.
        Connections.Clear();
        foreach (var conn in _topologyState.GetConnections())
            Connections.Add(new ConnectionViewModel(conn));
        UpdateConnectionFlowStates();
    }

    /// <summary>
    /// Refreshes the leader↔member link overlays from the device link service.
    /// Safe to call whenever nodes are added, selected or connection status changes.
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
            // Links are diffed by Key: missing ones are removed, new ones added, and existing view
            // models kept. A failing link query leaves the overlay unchanged.
            var desired = infos.Select(i =>
                    new DeviceLinkViewModel(i.LeaderDeviceId, i.MemberDeviceId, i.TechnologyName))
                .ToList();

            var desiredKeys = desired.Select(d => d.Key).ToHashSet();
            for (var i = Links.Count - 1; i >= 0; i--)
            {
                if (!desiredKeys.Contains(Links[i].Key))
                    Links.RemoveAt(i);
            }

            var currentKeys = Links.Select(l => l.Key).ToHashSet();
            foreach (var link in desired)
            {
                if (!currentKeys.Contains(link.Key))
                    Links.Add(link);
            }
        });
    }

    private void AddFavoriteToCanvas(string favoriteId)
    {
        // Checked before adding, so telemetry and zoom-to-fit happen only when the favorite was
        // not already on the canvas. The snapshot is saved whenever the registration exists.
        var added = !_topologyState.GetCanvasDeviceIds().Contains(favoriteId, StringComparer.OrdinalIgnoreCase);
        _topologyState.AddCanvasDevice(favoriteId);
        var reg = _registry.FindRegistrationById(favoriteId);
        if (reg is not null)
            _topologyState.SaveCanvasDevice(BuildCanvasDeviceSnapshot(reg));
        RefreshNodes();
        if (added)
        {
            _usageTelemetry?.Track("system-overview", "favorite-added-to-canvas");
            RequestZoomToFit?.Invoke(this, EventArgs.Empty);
        }
    }

    public Task HandleNotification(ApplyDevelopmentConfigurationNotification notification)
    {
        // Everything bound is cleared, then rebuilt from the newly applied topology in the same
        // order as activation, and the view zooms to fit.
        ClearSelection();
        Connections.Clear();
        Links.Clear();
        Rooms.Clear();
        Nodes.Clear();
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

    /// <summary>
    /// Returns the canonical registration to use for a detected device.
    /// If another registration already exists with the same MAC or hostname,
    /// that is returned so no duplicate is created on the canvas.
    /// </summary>
    private AudioComponentRegistration ResolveCanonicalRegistration(AudioComponentRegistration reg)
    {
        // Returns the first other registration with the same normalized MAC, or the same trimmed
        // host name ignoring case. A registration never matches itself. When neither value is
        // usable, the detected registration is returned unchanged.
        var mac = NormalizeMac(reg.MacAddress);
        var host = reg.HostName?.Trim();

        return _registry.GetAllRegistrations()
            .FirstOrDefault(other =>
            {
                if (other.Id == reg.Id) return false;
                if (mac is not null && NormalizeMac(other.MacAddress) == mac) return true;
                if (!string.IsNullOrEmpty(host) &&
                    string.Equals(other.HostName?.Trim(), host, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }) ?? reg;
    }

    /// <summary>
    /// Keeps only letters and digits, then lowercases, so Ab-C1 and ab:c1 both become abc1. Blank
    /// input gives null, which never matches.
    /// </summary>
    private static string? NormalizeMac(string? mac) =>
        string.IsNullOrWhiteSpace(mac)
            ? null
            : new string(mac.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    private CanvasDeviceModel BuildCanvasDeviceSnapshot(AudioComponentRegistration reg)
    {
        // Reuses any saved port overrides for this id, so re-saving a snapshot keeps the user's
        // port edits. The volume step is always 0.5 dB and the maximum volume is null.
        var existing = _topologyState.GetCanvasDevices()
            .FirstOrDefault(device => device.Id == reg.Id);
        return new CanvasDeviceModel(
            reg.Id,
            reg.Provider.ProviderId,
            reg.DisplayName,
            reg.ComponentTypes,
            reg.BrandName,
            reg.ModelName,
            ValsaNia.Contracts.Utilities.ImageHelper.ConvertBitmapSourceToBase64(reg.Icon),
            reg.MacAddress,
            reg.HostName,
            VolumeStepDb: 0.5,
            MaxVolume: null,
            PortOverrides: existing?.PortOverrides);
    }

    /// <summary>
    /// Re-registers components that are on the canvas but absent from the active registry.
    /// Uses the feature manager to find the right provider for each stored device.
    /// </summary>
    private void RecreateCanvasDeviceRegistrations()
    {
        var canvasDevices = _topologyState.GetCanvasDevices();
        if (canvasDevices.Count == 0) return;

        // Providers are keyed case-insensitively by ProviderId; when several share an id, the
        // first is kept.
        var providersById = _featureManager.GetAllActiveFeatures()
            .OfType<IProvideAudioComponents>()
            .GroupBy(p => p.ProviderId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var device in canvasDevices)
        {
            // Devices that are already registered, or whose provider is not active, are skipped.
            // RefreshNodes then skips the latter because their registration is missing.
            if (_registry.FindRegistrationById(device.Id) is not null) continue;
            if (!providersById.TryGetValue(device.ProviderId, out var provider)) continue;

            // A failing provider leaves that device unregistered without stopping the others.
            try
            {
                var info = new FavoriteDevice(
                    device.Id, device.ProviderId, device.DisplayName,
                    device.ComponentTypes, device.Brand, device.ProductName,
                    device.ProductImageData ?? string.Empty, device.MacAddress, device.HostName,
                    device.VolumeStepDb, device.MaxVolume);
                var registration = provider.CreateDeviceRegistration(info);
                _registry.Register(registration);
            }
            catch { }
        }
    }

    private void AddManualNode(NodeType nodeType)
    {
        // Ids combine a manual- prefix with a GUID in 32-digit hex form.
        var id = $"manual-{Guid.NewGuid():N}";
        var model = new ManualNodeModel(id, nodeType, nodeType.DisplayName);
        _topologyState.AddManualNode(model);
        // The node is shown with left 200 and a top that grows by 160 per node already on the
        // canvas. With three nodes the top is 80 + 3 × 160 = 560. The saved position receives 200
        // as its first coordinate and this offset as its second.
        var x = 80.0 + Nodes.Count * 160.0;
        _topologyState.SavePosition(id, new NodePosition(200, x));
        var vm = CreateManualNodeViewModel(model);
        vm.CanvasLeft = 200;
        vm.CanvasTop = x;
        Nodes.Add(vm);
        _usageTelemetry?.Track(
            "system-overview",
            "manual-node-added",
            nodeType.GetType().Name.Replace("NodeType", string.Empty, StringComparison.Ordinal).ToLowerInvariant());
        // The new node becomes the sole selection before ManualNodeAdded is raised.
        SelectNode(vm, addToSelection: false);
        ManualNodeAdded?.Invoke(this, vm);
    }

    /// <summary>
    /// Manual nodes have no brand, icon or component types. The type's display name fills the model
    /// line, and the type supplies the ports.
    /// </summary>
    private DeviceNodeViewModel CreateManualNodeViewModel(ManualNodeModel manual) =>
        new(
            deviceId: manual.Id,
            displayName: manual.DisplayName,
            brand: "",
            modelName: manual.Type.DisplayName,
            icon: null,
            ecosystemRegistry: _ecosystemRegistry,
            isManualNode: true,
            ports: manual.Type.Ports,
            nodeType: manual.Type,
            componentTypes: null,
            isActiveSpeaker: false);

    /// <summary>
    /// Connections that the new port list cannot carry are removed first; then the model is saved
    /// and the node updated.
    /// </summary>
    private void ApplyNodeEdit(DeviceNodeViewModel node, CustomNodeType newType)
    {
        RemoveConnectionsInvalidatedByPortEdit(node, newType.Ports);

        // Persist the port list so the node re-renders with the correct ports after restart.
        var updatedModel = new ManualNodeModel(node.DeviceId, newType, newType.DisplayName);
        _topologyState.AddManualNode(updatedModel); // AddManualNode overwrites existing

        node.UpdateNode(newType.DisplayName, newType);
    }

    private void ApplyPortEdit(DeviceNodeViewModel node, IReadOnlyList<PortDefinition> ports)
    {
        // A manual node's ports live in its type, so the current type becomes a custom template
        // carrying the new ports and goes through a node edit. A registered node instead gets its
        // ports stored as overrides on its canvas snapshot; if no snapshot exists, one is built
        // from the registration.
        if (node.IsManualNode && node.NodeType is not null)
        {
            var custom = CustomNodeType.FromTemplate(node.NodeType);
            custom.UserPorts = ports.Select(CustomPort.FromPortDefinition).ToList();
            ApplyNodeEdit(node, custom);
            return;
        }

        RemoveConnectionsInvalidatedByPortEdit(node, ports);
        node.UpdatePorts(ports);

        // User-specified physical interfaces override the inferred default layout, the same
        // way they do for custom nodes: persist them onto the canvas-device snapshot.
        var overrides = ports.Select(CustomPort.FromPortDefinition).ToList();
        var existing = _topologyState.GetCanvasDevices()
            .FirstOrDefault(device => device.Id == node.DeviceId);
        if (existing is not null)
        {
            _topologyState.SaveCanvasDevice(existing with { PortOverrides = overrides });
            return;
        }

        var reg = _registry.FindRegistrationById(node.DeviceId);
        if (reg is not null)
            _topologyState.SaveCanvasDevice(BuildCanvasDeviceSnapshot(reg) with { PortOverrides = overrides });
    }

    private void RemoveConnectionsInvalidatedByPortEdit(
        DeviceNodeViewModel node,
        IReadOnlyList<PortDefinition> ports)
    {
        // Ports are looked up by id, keeping the first of any duplicates. An endpoint on this node
        // is invalid when its port id is gone, faces the wrong way, or accepts another connection
        // type; source ports must be outputs and target ports inputs. Endpoints without a port id
        // are kept.
        var portsById = ports.GroupBy(port => port.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        bool Invalidates(string? portId, bool requiresOutput, ConnectionType type) =>
            portId is not null
            && (!portsById.TryGetValue(portId, out var port)
                || port.IsOutput != requiresOutput
                || port.CompatibleConnectionType != type);

        foreach (var connection in Connections.Where(connection =>
            connection.SourceDeviceId == node.DeviceId
                && Invalidates(connection.SourcePortId, true, connection.Type)
            || connection.TargetDeviceId == node.DeviceId
                && Invalidates(connection.TargetPortId, false, connection.Type)).ToList())
        {
            Connections.Remove(connection);
            _topologyState.RemoveConnection(connection.Id);
        }
    }

    /// <summary>
    /// Duplicate ids are ignored, so rerunning auto-detect does not add the same network node
    /// twice. Placement follows AddManualNode, but the node is not selected.
    /// </summary>
    private void AddDetectedManualNode(ManualNodeModel node)
    {
        if (Nodes.Any(n => n.DeviceId == node.Id)) return;
        _topologyState.AddManualNode(node);
        var x = 80.0 + Nodes.Count * 160.0;
        _topologyState.SavePosition(node.Id, new NodePosition(200, x));
        var vm = CreateManualNodeViewModel(node);
        vm.CanvasLeft = 200;
        vm.CanvasTop = x;
        Nodes.Add(vm);
    }

    /// <summary>
    /// Lets each node type add network/equipment nodes known from its own model data.
    /// Returns <c>true</c> when any new nodes or connections were added.
    /// </summary>
    private bool AddRelatedNodes(AudioComponentRegistration detectedRegistration, AudioComponentRegistration canonicalRegistration)
    {
        var added = false;

        // The detected registration chooses the node types, while the canonical registration,
        // which the canvas shows, builds the context. Each related item adds a manual node,
        // skipped if already present, plus its connection.
        foreach (var nodeType in NodeTypeCatalog.GetAutomaticTopologyTypes(detectedRegistration))
        {
            var context = new NodeTypeTopologyContext(
                canonicalRegistration,
                _topologyState.GetConnections(),
                _productInfoCatalog);

            foreach (var related in nodeType.CreateRelatedNodes(context))
            {
                AddDetectedManualNode(related.Node);
                Connections.Add(new ConnectionViewModel(related.Connection));
                _topologyState.AddConnection(related.Connection);
                added = true;
            }
        }

        return added;
    }

    private void RefreshRooms()
    {
        // The panel's room is cleared before Rooms is rebuilt, so the panel does not keep a
        // removed view model.
        SelectionPanel.UpdateRoomSelection(null);
        Rooms.Clear();
        foreach (var room in _topologyState.GetRooms())
            Rooms.Add(new RoomViewModel(room));
        UpdateRoomMembership();
    }

    /// <summary>Distinct colors for newly created rooms — see <see cref="RoomViewModel.Palette"/>.</summary>
    private static readonly string[] RoomPalette = RoomViewModel.Palette;

    public void AddRoom(string name)
    {
        var id = $"room-{Guid.NewGuid():N}";
        // Colors cycle through the palette by room count; with a six-color palette and seven rooms
        // present, the new room gets index 7 % 6 = 1. Bounds start at fixed values 120, 80, 400
        // and 280.
        var color = RoomPalette[Rooms.Count % RoomPalette.Length];
        var model = new RoomModel(id, name, 120, 80, 400, 280, color);
        _topologyState.AddRoom(model);
        Rooms.Add(new RoomViewModel(model));
        _usageTelemetry?.Track("system-overview", "room-added");
        UpdateRoomMembership();
    }

    /// <summary>Called when a room's bounds change (move/resize) — persists and refreshes node membership.</summary>
    public void OnRoomChanged(RoomViewModel room)
    {
        _topologyState.UpdateRoom(room.ToModel());
        UpdateRoomMembership();
    }

    /// <summary>
    /// Without addToSelection, the other rooms and all nodes are deselected first. The room's nodes
    /// are then added to the node selection without removing any others.
    /// </summary>
    public void SelectRoom(RoomViewModel room, bool addToSelection)
    {
        if (!addToSelection)
        {
            foreach (var r in Rooms.Where(r => r != room))
                r.IsSelected = false;
            ClearSelectionInternal();
        }
        room.IsSelected = true;

        foreach (var node in Nodes.Where(n => room.ContainsNode(n)))
        {
            if (!SelectedNodes.Contains(node))
            {
                node.IsSelected = true;
                SelectedNodes.Add(node);
            }
        }

        SelectionPanel.UpdateRoomSelection(room);
        SelectionPanel.UpdateSelection(SelectedNodes);
    }

    /// <summary>
    /// Membership is recomputed on every bounds change. While rooms are selected, the node
    /// selection becomes exactly the nodes inside any selected room.
    /// </summary>
    public void OnRoomBoundsChanging()
    {
        UpdateRoomMembership();

        var selectedRooms = Rooms.Where(room => room.IsSelected).ToList();
        if (selectedRooms.Count == 0)
            return;

        // The selected room is authoritative while it is being directly moved/resized:
        // nodes outside the selected rooms are dropped from the selection.
        var nodesInSelectedRooms = GetNodesInsideRooms(selectedRooms, Nodes);

        var changed = false;
        foreach (var node in SelectedNodes.Where(node => !nodesInSelectedRooms.Contains(node)).ToList())
        {
            node.IsSelected = false;
            SelectedNodes.Remove(node);
            changed = true;
        }

        foreach (var node in nodesInSelectedRooms)
        {
            if (!SelectedNodes.Contains(node))
            {
                node.IsSelected = true;
                SelectedNodes.Add(node);
                changed = true;
            }
        }

        if (changed)
            SelectionPanel.UpdateSelection(SelectedNodes);
    }

    internal static HashSet<DeviceNodeViewModel> GetNodesInsideRooms(
        IEnumerable<RoomViewModel> rooms,
        IEnumerable<DeviceNodeViewModel> nodes)
    {
        // The rooms are materialized once, so the sequence is not re-enumerated for every node.
        var roomList = rooms.ToList();
        return nodes.Where(node => roomList.Any(room => room.ContainsNode(node))).ToHashSet();
    }

    public void DeselectAllRooms()
    {
        foreach (var room in Rooms)
            room.IsSelected = false;
        SelectionPanel.UpdateRoomSelection(null);
    }

    public void RemoveSelectedRooms()
    {
        var toRemove = Rooms.Where(r => r.IsSelected).ToList();
        if (toRemove.Count > 0)
            _usageTelemetry?.Track("system-overview", "rooms-removed", $"count:{CountBucket(toRemove.Count)}");
        foreach (var room in toRemove)
        {
            _topologyState.RemoveRoom(room.Id);
            Rooms.Remove(room);
        }
        // After removal, the panel shows the first still-selected room, or none.
        SelectionPanel.UpdateRoomSelection(Rooms.FirstOrDefault(r => r.IsSelected));
        UpdateRoomMembership();
    }

    public void RemoveRoom(RoomViewModel room)
    {
        _topologyState.RemoveRoom(room.Id);
        Rooms.Remove(room);
        _usageTelemetry?.Track("system-overview", "room-removed");
        // The panel is re-pointed only when it was showing the removed room.
        if (SelectionPanel.SelectedRoom == room)
            SelectionPanel.UpdateRoomSelection(Rooms.FirstOrDefault(r => r.IsSelected));
        UpdateRoomMembership();
    }

    /// <summary>
    /// Buckets counts for telemetry: zero or negative gives 0, 1 gives 1, 3 gives 2-4, 7 gives 5-9,
    /// and 12 gives 10+.
    /// </summary>
    private static string CountBucket(int count) => count switch
    {
        <= 0 => "0",
        1 => "1",
        <= 4 => "2-4",
        <= 9 => "5-9",
        _ => "10+"
    };

    /// <summary>Re-evaluates which room each node falls inside and updates node
    /// room membership.</summary>
    public void UpdateRoomMembership()
    {
        // A node inside overlapping rooms belongs to the earliest room in Rooms. Nodes in no room
        // have their room id, name and brush cleared.
        var membership = new Dictionary<string, RoomViewModel>();
        foreach (var room in Rooms)
        {
            foreach (var node in Nodes)
            {
                if (!membership.ContainsKey(node.DeviceId) && room.ContainsNode(node))
                    membership[node.DeviceId] = room;
            }
        }

        foreach (var node in Nodes)
        {
            if (membership.TryGetValue(node.DeviceId, out var room))
            {
                node.RoomId = room.Id;
                node.RoomName = room.Name;
                node.RoomColorBrush = room.ColorBrush;
            }
            else
            {
                node.RoomId = null;
                node.RoomName = null;
                node.RoomColorBrush = null;
            }
        }
    }
}
