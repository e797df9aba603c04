/*
 * View models for the add-node dialog. A fixed catalog of node types and the user's favorite
 * devices are wrapped as selectable items, and a shared filter exposes them. Open refreshes the
 * favorites, resets the filter and marks the dialog open. Selecting an item calls back into the
 * owner, which closes the dialog and raises an event. A chosen node type is delivered as a
 * CustomNodeType and a chosen favorite as its Id.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ValsaNia.Contracts.Features.FavoriteDevices;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Amplifiers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Custom;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Dacs;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.MusicPlayers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Networking;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Components.Speakers;
using ValsaNia.SystemOverviewPlugin.Features.SystemOverview.Models;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>
/// A catalog entry for the add-node list. Its text and icon are read from the wrapped NodeType.
/// </summary>
public sealed class NodeTypeItemViewModel : OverviewViewModel
{
    internal NodeTypeItemViewModel(NodeType nodeType, AddNodeViewModel owner)
    {
        NodeType = nodeType;
        // Selecting the entry hands its NodeType back to the owning dialog.
        SelectCommand = CreateCommand(_ => owner.ChooseNodeType(nodeType));
    }

    public NodeType NodeType { get; }
    public string DisplayName => NodeType.DisplayName;
    public string? Description => NodeType.Description;
    public string? IconPathData => NodeType.IconPathData;
    public ICommand SelectCommand { get; }
}

/// <summary>
/// Takes a snapshot of a favorite device's fields when it is created, so later changes to the
/// favorite do not update this item.
/// </summary>
public sealed class FavoriteDeviceItem : OverviewViewModel
{
    internal FavoriteDeviceItem(FavoriteDevice favorite, AddNodeViewModel owner)
    {
        Id = favorite.Id;
        DisplayName = favorite.DisplayName;
        Brand = favorite.Brand;
        ProductName = favorite.ProductName;
        // Image data that is blank or whitespace is stored as null, so the view sees only null or
        // a real value.
        ImageData = string.IsNullOrWhiteSpace(favorite.ProductImageData)
            ? null
            : favorite.ProductImageData;
        // Only the favorite's Id is passed on, which is also the value FavoriteDeviceChosen
        // carries.
        SelectCommand = CreateCommand(_ => owner.ChooseFavoriteDevice(favorite.Id));
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Brand { get; }
    public string ProductName { get; }
    public string? ImageData { get; }
    public ICommand SelectCommand { get; }
}

public sealed class AddNodeViewModel : OverviewViewModel
{
    public IReadOnlyList<NodeTypeItemViewModel> NodeTypeItems { get; }
    public AddNodeItemsFilter Filter { get; }
    public ObservableCollection<FavoriteDeviceItem> FavoriteDeviceItems { get; } = new();
    private readonly IFavoriteDevicesService? _favoriteDevicesService;

    public AddNodeViewModel()
        : this(null)
    {
    }

    public AddNodeViewModel(IFavoriteDevicesService? favoriteDevicesService)
    {
        _favoriteDevicesService = favoriteDevicesService;
        // The items are built once per dialog instance from the static catalog, and they keep the
        // catalog's order. Each item holds a reference back to this instance for selection.
        NodeTypeItems = Catalog.Select(t => new NodeTypeItemViewModel(t, this)).ToList();
        // The filter shares these same item objects, so a filtered entry's SelectCommand still
        // calls this owner.
        Filter = new AddNodeItemsFilter(NodeTypeItems);
        CancelCommand = CreateCommand(_ => IsOpen = false);
    }

    public void Open(IEnumerable<string>? currentNodeIds = null)
    {
        // The Ids passed in are nodes already present; favorites with those Ids are left out of
        // the list.
        RefreshFavorites(currentNodeIds ?? Array.Empty<string>());
        // Reset runs after the favorites are refreshed, so the cleared search starts on the new
        // favorite list.
        Filter.Reset();
        IsOpen = true;
        ShowDialogRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshFavorites(IEnumerable<string> currentNodeIds)
    {
        FavoriteDeviceItems.Clear();
        // Without a favorites service, the filter still gets an empty favorites list so that no
        // earlier matches remain.
        if (_favoriteDevicesService is null)
        {
            HasFavoriteDevices = false;
            Filter.SetFavoriteDevices(Array.Empty<FavoriteDeviceItem>());
            return;
        }

        // Ids are compared ordinally, so they must match exactly, including case.
        HashSet<string> currentIds = currentNodeIds.ToHashSet(StringComparer.Ordinal);
        IEnumerable<FavoriteDevice> favorites = _favoriteDevicesService.GetFavoriteDevices()
            .Where(f => !currentIds.Contains(f.Id))
            .OrderBy(f => f.DisplayName);

        foreach (FavoriteDevice favorite in favorites)
            FavoriteDeviceItems.Add(new FavoriteDeviceItem(favorite, this));
        HasFavoriteDevices = FavoriteDeviceItems.Count > 0;
        // The filter copies this list into its own collection, so later edits to
        // FavoriteDeviceItems only reach it through another call like this.
        Filter.SetFavoriteDevices(FavoriteDeviceItems);
    }

    public bool HasFavoriteDevices
    {
        get => _hasFavoriteDevices;
        private set => SetField(ref _hasFavoriteDevices, value);
    }
    private bool _hasFavoriteDevices;

    public bool IsOpen
    {
        get => _isOpen;
        set => SetField(ref _isOpen, value);
    }
    private bool _isOpen;

    public ICommand CancelCommand { get; }

    public event EventHandler? ShowDialogRequested;
    public event EventHandler<NodeType>? NodeTypeChosen;
    public event EventHandler<string>? FavoriteDeviceChosen;

    internal void ChooseNodeType(NodeType nodeType)
    {
        IsOpen = false;
        // Catalog entries that are already CustomNodeType are passed on as they are. Every other
        // type is converted from its template, so subscribers always receive a CustomNodeType.
        CustomNodeType custom = nodeType as CustomNodeType ?? CustomNodeType.FromTemplate(nodeType);
        NodeTypeChosen?.Invoke(this, custom);
    }

    internal void ChooseFavoriteDevice(string favoriteId)
    {
        IsOpen = false;
        FavoriteDeviceChosen?.Invoke(this, favoriteId);
    }

    /// <summary>
    /// Static and shared by all dialog instances. The order here is the order of the add-node list.
    /// The last entry has no ports, to be configured after adding.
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
                new CustomPort { Id = "in-net", Label = "NET", IsOutput = false, ConnectionType = ConnectionType.Network },
                new CustomPort { Id = "out-hdmi", Label = "HDMI", IsOutput = true, ConnectionType = ConnectionType.HDMI },
                new CustomPort { Id = "out-opt", Label = "OPT", IsOutput = true, ConnectionType = ConnectionType.Optical }
            ]
        },
        new CustomNodeType
        {
            UserDisplayName = "Custom",
            UserDescription = "Blank node — configure name, icon and ports after adding",
            UserIconPathData =
                "M12 7C12.4142 7 12.75 7.33579 12.75 7.75V11.25H16.25C16.6642 11.25 17 11.5858 17 12C17 12.4142 16.6642 12.75 16.25 12.75H12.75V16.25C12.75 16.6642 12.4142 17 12 17C11.5858 17 11.25 16.6642 11.25 16.25V12.75H7.75C7.33579 12.75 7 12.4142 7 12C7 11.5858 7.33579 11.25 7.75 11.25H11.25V7.75C11.25 7.33579 11.5858 7 12 7ZM3 6.25C3 4.45507 4.45507 3 6.25 3H17.75C19.5449 3 21 4.45507 21 6.25V17.75C21 19.5449 19.5449 21 17.75 21H6.25C4.45507 21 3 19.5449 3 17.75V6.25ZM6.25 4.5C5.2835 4.5 4.5 5.2835 4.5 6.25V17.75C4.5 18.7165 5.2835 19.5 6.25 19.5H17.75C18.7165 19.5 19.5 18.7165 19.5 17.75V6.25C19.5 5.2835 18.7165 4.5 17.75 4.5H6.25Z",
            UserPorts = new List<CustomPort>()
        }
    ];
}
