using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.Controls.Commands;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Dacs;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>One favourite-device picker item in the add-node dialog.</summary>
public sealed class FavoriteDeviceItem
{
    /// <summary>Stable favourite id.</summary>
    public string Id { get; }
    /// <summary>Display name shown in the picker tile.</summary>
    public string DisplayName { get; }
    /// <summary>Brand for the subtitle line.</summary>
    public string? Brand { get; }
    /// <summary>Product name for the subtitle line.</summary>
    public string? ProductName { get; }
    /// <summary>Image data for the favourite product, or <c>null</c> when none.</summary>
    public string? ImageData { get; }
    /// <summary>Instantiates a new card when invoked.</summary>
    public ICommand SelectCommand { get; }

    internal FavoriteDeviceItem(FavoriteDevice favorite, AddNodeViewModel owner)
    {
        Id = favorite.Id;
        DisplayName = favorite.DisplayName;
        Brand = favorite.Brand;
        ProductName = favorite.ProductName;
        // Blank image data is stored as null so bindings see a single "no image" value.
        ImageData = string.IsNullOrWhiteSpace(favorite.ProductImageData) ? null : favorite.ProductImageData;
        // Captures only the id; the owner resolves the favourite again when the event is handled.
        SelectCommand = new RelayCommand(_ => owner.ChooseFavoriteDevice(favorite.Id));
    }
}

/// <summary>View-model for the add-node dialog (template-driven or favourite-device-driven).</summary>
public sealed class AddNodeViewModel : Controls.BaseViewModel
{
    /// <summary>Fired when the host should open the dialog window.</summary>
    public event EventHandler? ShowDialogRequested;
    /// <summary>Fired with the chosen node type when the user picks a tile.</summary>
    public event EventHandler<NodeType>? NodeTypeChosen;
    /// <summary>Fired with the chosen favourite-device id.</summary>
    public event EventHandler<string>? FavoriteDeviceChosen;

    private readonly IFavoriteDevicesService? _favoriteDevicesService;

    /// <summary>
    /// Shared by every dialog instance; each tile wraps one of these objects, and non-custom
    /// entries are converted to a custom type when picked.
    /// </summary>
    private static readonly IReadOnlyList<NodeType> Catalog =
    [
        new NetworkSwitchNodeType(),
        new AmplifierNodeType(),
        new DacNodeType(),
        new MusicPlayerNodeType(),
        new SpeakerNodeType(SpeakerChannel.Unspecified),
        new CustomNodeType
        {
            UserDisplayName = "Gaming Console",
            UserDescription = "Game console with network connectivity and HDMI or optical output",
            UserIconPathData = NodeIconCatalog.GetPathData("Gaming Console"),
            UserPorts =
            [
                new CustomPort { Id = "in-net",  Label = "NET",  IsOutput = false, ConnectionType = ConnectionType.Network  },
                new CustomPort { Id = "out-hdmi", Label = "HDMI", IsOutput = true,  ConnectionType = ConnectionType.HDMI     },
                new CustomPort { Id = "out-opt",  Label = "OPT",  IsOutput = true,  ConnectionType = ConnectionType.Optical  },
            ],
        },
        new CustomNodeType
        {
            UserDisplayName      = "Custom",
            UserDescription      = "Blank node — configure name, icon and ports after adding",
            UserIconPathData     = "M12 7C12.4142 7 12.75 7.33579 12.75 7.75V11.25H16.25C16.6642 11.25 17 11.5858 17 12C17 12.4142 16.6642 12.75 16.25 12.75H12.75V16.25C12.75 16.6642 12.4142 17 12 17C11.5858 17 11.25 16.6642 11.25 16.25V12.75H7.75C7.33579 12.75 7 12.4142 7 12C7 11.5858 7.33579 11.25 7.75 11.25H11.25V7.75C11.25 7.33579 11.5858 7 12 7ZM3 6.25C3 4.45507 4.45507 3 6.25 3H17.75C19.5449 3 21 4.45507 21 6.25V17.75C21 19.5449 19.5449 21 17.75 21H6.25C4.45507 21 3 19.5449 3 17.75V6.25ZM6.25 4.5C5.2835 4.5 4.5 5.2835 4.5 6.25V17.75C4.5 18.7165 5.2835 19.5 6.25 19.5H17.75C18.7165 19.5 19.5 18.7165 19.5 17.75V6.25C19.5 5.2835 18.7165 4.5 17.75 4.5H6.25Z",
            UserPorts            = [],
        },
    ];

    /// <summary>Favourite-device picker items.</summary>
    public ObservableCollection<FavoriteDeviceItem> FavoriteDeviceItems { get; } = [];
    /// <summary>Gets the available node-type tiles.</summary>
    public IReadOnlyList<NodeTypeItemViewModel> NodeTypeItems { get; }
    /// <summary>Dialog-local search over node types and favourite devices.</summary>
    public AddNodeItemsFilter Filter { get; }

    private bool _hasFavoriteDevices;
    /// <summary>True when at least one favourite device exists.</summary>
    public bool HasFavoriteDevices
    {
        get => _hasFavoriteDevices;
        private set => SetField(ref _hasFavoriteDevices, value);
    }

    private bool _isOpen;
    /// <summary>Gets or sets whether the dialog is currently shown.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }

    /// <summary>Closes the dialog.</summary>
    public ICommand CancelCommand { get; }

    /// <summary>Initializes node-type tiles and the cancel command without a favourite-devices service.</summary>
    public AddNodeViewModel() : this(null) { }

    /// <summary>Initializes node-type tiles, the cancel command, and the optional favourite-devices service.</summary>
    public AddNodeViewModel(IFavoriteDevicesService? favoriteDevicesService)
    {
        _favoriteDevicesService = favoriteDevicesService;
        NodeTypeItems  = Catalog.Select(t => new NodeTypeItemViewModel(t, this)).ToList();
        Filter         = new AddNodeItemsFilter(NodeTypeItems);
        CancelCommand  = new RelayCommand(_ => IsOpen = false);
    }

    /// <summary>Opens the dialog.</summary>
    /// <param name="currentNodeIds">
    /// Node ids currently on the canvas. Favourites already instantiated on
    /// the canvas are hidden from the picker so the user does not accidentally
    /// add a duplicate — favourites are unique by definition.
    /// </param>
    public void Open(IEnumerable<string>? currentNodeIds = null)
    {
        // Favourites must be rebuilt before the filter reset so the reset filters the fresh set.
        RefreshFavorites(currentNodeIds ?? []);
        Filter.Reset();
        IsOpen = true;
        ShowDialogRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshFavorites(IEnumerable<string> currentNodeIds)
    {
        // Cleared first so an earlier open never leaves stale items, even when no service exists.
        FavoriteDeviceItems.Clear();

        if (_favoriteDevicesService is null)
        {
            HasFavoriteDevices = false;
            // The filter keeps its own copy, so it must also be emptied or it would still show
            // favourites from an earlier open.
            Filter.SetFavoriteDevices([]);
            return;
        }

        // Ordinal comparison, so ids differing only in case are treated as distinct and not
        // hidden.
        var currentIds = currentNodeIds.ToHashSet(StringComparer.Ordinal);
        foreach (var favorite in _favoriteDevicesService.GetFavoriteDevices()
                                                        .Where(f => !currentIds.Contains(f.Id))
                                                        .OrderBy(f => f.DisplayName))
        {
            FavoriteDeviceItems.Add(new FavoriteDeviceItem(favorite, this));
        }

        // Counted after excluding favourites already on the canvas, so this is false when every
        // favourite is placed.
        HasFavoriteDevices = FavoriteDeviceItems.Count > 0;
        // Passes the live collection; the filter copies it, which matters because the next open
        // clears this one.
        Filter.SetFavoriteDevices(FavoriteDeviceItems);
    }

    internal void ChooseNodeType(NodeType nodeType)
    {
        // Closed before raising the event so handlers see the dialog already shut.
        IsOpen = false;
        // Listeners always receive a custom type; built-in types are converted with FromTemplate,
        // while custom catalog entries are sent as the shared catalog instance itself.
        var emit = nodeType as CustomNodeType ?? CustomNodeType.FromTemplate(nodeType);
        NodeTypeChosen?.Invoke(this, emit);
    }

    internal void ChooseFavoriteDevice(string favoriteId)
    {
        IsOpen = false;
        FavoriteDeviceChosen?.Invoke(this, favoriteId);
    }
}

/// <summary>One node-type tile in the add-node dialog.</summary>
public sealed class NodeTypeItemViewModel
{
    /// <summary>Underlying definition.</summary>
    public NodeType NodeType { get; }
    /// <summary>Display name for the tile's primary label.</summary>
    public string DisplayName => NodeType.DisplayName;
    /// <summary>Description for the tile's secondary label.</summary>
    public string Description => NodeType.Description;
    /// <summary>SVG icon path data forwarded from <see cref="NodeType.IconPathData"/>.</summary>
    public string IconPathData => NodeType.IconPathData;
    /// <summary>Adds the chosen node type to the canvas and closes the dialog.</summary>
    public ICommand SelectCommand { get; }

    internal NodeTypeItemViewModel(NodeType nodeType, AddNodeViewModel owner)
    {
        NodeType      = nodeType;
        SelectCommand = new RelayCommand(_ => owner.ChooseNodeType(nodeType));
    }
}
