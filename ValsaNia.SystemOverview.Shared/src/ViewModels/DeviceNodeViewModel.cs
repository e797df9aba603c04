/*
 * Holds the bindable state of one canvas card. Identity values are fixed in the constructor, and
 * display state is held in properties whose setters raise change notifications through SetField.
 * Derived values such as VolumeNormalized, HasNowPlayingInfo, SourceDisplayName and
 * CardContentHeight have no backing field. For that reason the setters of their inputs, and the
 * services collection handler, raise their notifications explicitly through the private helpers.
 * Ports come from the constructor or the node type and change only through UpdateNode or
 * UpdatePorts, which also raise PortsChanged for listeners outside data binding.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Presentation;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// One card on the canvas: a registered audio component or a manual node, with its live state.
/// </summary>
public sealed class DeviceNodeViewModel : OverviewViewModel
{
    private string _deviceName;
    private NodeType? _nodeType;
    private IReadOnlyList<PortDefinition> _ports;
    private bool _isSelected, _isViewOnly, _isConnected, _isConnecting, _isMuted, _isPlaying, _isLossless, _isPlaybackSourceRouted;
    private double _canvasLeft, _canvasTop, _volumePercent;
    /// <summary>
    /// Shown until connection state is first set.
    /// </summary>
    private string _statusText = "Disconnected";
    private string _volumeDecibelText = "", _volumeNativeText = "";
    private string _nowPlayingTrack = "", _nowPlayingArtist = "", _nowPlayingSource = "", _nowPlayingQualityLabel = "";
    private AudioSourceTransport _nowPlayingSourceTransport, _activeInputSourceTransport;
    private ImageData? _albumArtBitmap, _thumbnail;
    private string? _roomId, _roomName, _roomColorHex, _activeInputSourceId, _activeInputSourceName;

    public DeviceNodeViewModel(string deviceId, string deviceName, string brandName, string modelName, ImageData? icon,
        IEcosystemRegistry ecosystemRegistry, bool isViewOnly = false, IReadOnlyList<PortDefinition>? ports = null,
        bool isManualNode = false, NodeType? nodeType = null, AudioComponentType[]? componentTypes = null, bool isActivePowered = false)
    {
        DeviceId = deviceId;
        _deviceName = deviceName;
        Brand = brandName;
        ModelName = modelName;
        _thumbnail = icon;
        _isViewOnly = isViewOnly;
        IsManualNode = isManualNode;
        _nodeType = nodeType;
        // Never null, so IsAmplifier can call Contains without a guard.
        ComponentTypes = componentTypes ?? [];
        IsActivePowered = isActivePowered;
        // Explicitly passed ports take precedence over the node type's defaults; with neither, the
        // list is empty rather than null.
        _ports = ports ?? nodeType?.Ports ?? [];
        // A blank brand skips the lookup, and a null registry also yields null through ?., so
        // Ecosystem may be null.
        Ecosystem = string.IsNullOrWhiteSpace(brandName) ? null : ecosystemRegistry?.ResolveByBrand(brandName);
        // Both dependent properties read AvailableServices.Count and have no backing field, so any
        // add, remove or reset of the collection must raise them here.
        AvailableServices.CollectionChanged += (_, _) => { OnPropertyChanged(nameof(HasAvailableServices)); OnPropertyChanged(nameof(CardContentHeight)); };
    }

    public event EventHandler? PortsChanged;

    public string DeviceId { get; }
    public string DeviceName { get => _deviceName; private set => SetField(ref _deviceName, value); }
    public string Brand { get; }
    public string ModelName { get; }
    public ImageData? Thumbnail => _thumbnail;
    public EcosystemInfo? Ecosystem { get; }
    public bool IsManualNode { get; }
    public NodeType? NodeType => _nodeType;
    public AudioComponentType[] ComponentTypes { get; }
    public bool IsActivePowered { get; }
    public IReadOnlyList<PortDefinition> Ports => _ports;

    /// <summary>
    /// True for a node of amplifier type, such as a manual amplifier, or for a registered component
    /// whose types include Amplifier.
    /// </summary>
    public bool IsAmplifier => NodeType is AmplifierNodeType || ComponentTypes.Contains(AudioComponentType.Amplifier);
    /// <summary>
    /// A passive speaker makes no sound of its own and only receives audio.
    /// </summary>
    public bool IsPassive => NodeType is SpeakerNodeType && !IsActivePowered;

    /// <summary>
    /// The node type's icon, or for a registered component the icon of its main component type.
    /// </summary>
    public string IconPathData => NodeType?.IconPathData
        ?? (IsAmplifier ? new AmplifierNodeType().IconPathData : new MusicPlayerNodeType().IconPathData);

    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
    public bool IsViewOnly { get => _isViewOnly; set => SetField(ref _isViewOnly, value); }
    public double CanvasLeft { get => _canvasLeft; set => SetField(ref _canvasLeft, value); }
    public double CanvasTop { get => _canvasTop; set => SetField(ref _canvasTop, value); }

    public bool IsConnected { get => _isConnected; set => SetField(ref _isConnected, value); }
    public bool IsConnecting { get => _isConnecting; set => SetField(ref _isConnecting, value); }
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }
    /// <summary>
    /// Manual nodes have no connection of their own, so they show their brand line instead.
    /// </summary>
    public bool HasStatusIndicators => !IsManualNode;

    /// <summary>
    /// The VolumeNormalized change is raised only when SetField reports that the percentage
    /// actually changed.
    /// </summary>
    public double VolumePercent { get => _volumePercent; set { if (SetField(ref _volumePercent, value)) OnPropertyChanged(nameof(VolumeNormalized)); } }
    /// <summary>
    /// Example: 45 gives 0.45, while 120 clamps to 1 and -5 clamps to 0.
    /// </summary>
    public double VolumeNormalized => Math.Clamp(VolumePercent / 100.0, 0, 1);
    public string VolumeDecibelText { get => _volumeDecibelText; set => SetField(ref _volumeDecibelText, value); }
    public string VolumeNativeText { get => _volumeNativeText; set => SetField(ref _volumeNativeText, value); }
    public bool IsMuted { get => _isMuted; set => SetField(ref _isMuted, value); }

    /// <summary>
    /// Playing state and track both feed HasNowPlayingInfo and CardContentHeight, so a change to
    /// either refreshes them; a change to the artist alone does not.
    /// </summary>
    public bool IsPlaying { get => _isPlaying; set { if (SetField(ref _isPlaying, value)) NowPlayingChanged(); } }
    public string NowPlayingTrack { get => _nowPlayingTrack; set { if (SetField(ref _nowPlayingTrack, value)) NowPlayingChanged(); } }
    public string NowPlayingArtist { get => _nowPlayingArtist; set => SetField(ref _nowPlayingArtist, value); }
    /// <summary>
    /// NowPlayingSource and ActiveInputSourceName both feed SourceDisplayName, so both setters call
    /// SourceChanged.
    /// </summary>
    public string NowPlayingSource { get => _nowPlayingSource; set { if (SetField(ref _nowPlayingSource, value)) SourceChanged(); } }
    public AudioSourceTransport NowPlayingSourceTransport { get => _nowPlayingSourceTransport; set => SetField(ref _nowPlayingSourceTransport, value); }
    public bool IsPlaybackSourceRouted { get => _isPlaybackSourceRouted; set => SetField(ref _isPlaybackSourceRouted, value); }
    public string NowPlayingQualityLabel { get => _nowPlayingQualityLabel; set => SetField(ref _nowPlayingQualityLabel, value); }
    public bool IsLossless { get => _isLossless; set => SetField(ref _isLossless, value); }
    public ImageData? AlbumArtBitmap { get => _albumArtBitmap; set => SetField(ref _albumArtBitmap, value); }
    /// <summary>
    /// False while paused even when a track name is set, which drops the card back to a smaller
    /// height.
    /// </summary>
    public bool HasNowPlayingInfo => IsPlaying && !string.IsNullOrWhiteSpace(NowPlayingTrack);

    public string? ActiveInputSourceId { get => _activeInputSourceId; set => SetField(ref _activeInputSourceId, value); }
    public string? ActiveInputSourceName { get => _activeInputSourceName; set { if (SetField(ref _activeInputSourceName, value)) SourceChanged(); } }
    public AudioSourceTransport ActiveInputSourceTransport { get => _activeInputSourceTransport; set => SetField(ref _activeInputSourceTransport, value); }

    /// <summary>
    /// The selected input, or else the source of what is playing.
    /// </summary>
    public string SourceDisplayName => !string.IsNullOrWhiteSpace(ActiveInputSourceName) ? ActiveInputSourceName! : NowPlayingSource;
    /// <summary>
    /// Example: a blank input name with a now-playing source of Radio gives Radio and true; with
    /// both blank it gives false.
    /// </summary>
    public bool HasSourceDisplayName => !string.IsNullOrWhiteSpace(SourceDisplayName);

    public ObservableCollection<NodeServiceViewModel> AvailableServices { get; } = [];
    public bool HasAvailableServices => AvailableServices.Count > 0;

    public string? RoomId { get => _roomId; set => SetField(ref _roomId, value); }
    public string? RoomName { get => _roomName; set => SetField(ref _roomName, value); }
    public string? RoomColorHex { get => _roomColorHex; set => SetField(ref _roomColorHex, value); }

    /// <summary>
    /// Height of the card, growing with the rows it shows (source, volume, now playing, services).
    /// </summary>
    public double CardContentHeight
    {
        get
        {
            // The checks run in priority order: now-playing info gives 168, otherwise a registered
            // (non-manual) amplifier gives 106, otherwise a source line gives 80, otherwise 62.
            // Example: a registered amplifier with nothing playing and two services gives 106 + 22
            // = 128.
            double height = HasNowPlayingInfo ? 168 : IsAmplifier && !IsManualNode ? 106 : HasSourceDisplayName ? 80 : 62;
            return HasAvailableServices ? height + 22 : height;
        }
    }

    /// <summary>
    /// A missing icon keeps the current one.
    /// </summary>
    public void UpdateThumbnail(ImageData? icon)
    {
        // Thumbnail has no setter, so the property name is passed explicitly for the change
        // notification.
        if (icon is not null) SetField(ref _thumbnail, icon, nameof(Thumbnail));
    }

    /// <summary>
    /// DeviceName raises its own change. NodeType and IconPathData are computed from the field, so
    /// they are raised by hand before the ports are replaced with the new type's defaults, which
    /// drops any ports set earlier.
    /// </summary>
    public void UpdateNode(string displayName, NodeType nodeType)
    {
        DeviceName = displayName;
        _nodeType = nodeType;
        OnPropertyChanged(nameof(NodeType));
        OnPropertyChanged(nameof(IconPathData));
        UpdatePorts(nodeType.Ports);
    }

    public void UpdatePorts(IReadOnlyList<PortDefinition> ports)
    {
        // The list is replaced wholesale, and Ports is raised before PortsChanged so event
        // handlers already read the new list.
        _ports = ports;
        OnPropertyChanged(nameof(Ports));
        PortsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NowPlayingChanged()
    {
        OnPropertyChanged(nameof(HasNowPlayingInfo));
        OnPropertyChanged(nameof(CardContentHeight));
    }

    private void SourceChanged()
    {
        OnPropertyChanged(nameof(SourceDisplayName));
        OnPropertyChanged(nameof(HasSourceDisplayName));
        OnPropertyChanged(nameof(CardContentHeight));
    }
}
