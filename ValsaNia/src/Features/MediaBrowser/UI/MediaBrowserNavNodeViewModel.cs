/*
 * Holds one node of the MediaBrowser navigation tree: its display text, icon sources, device
 * status color, favorite and loading flags, and the browse context it stands for. Nodes form a
 * tree through Children plus a Parent back-reference, and depth-based layout such as the tree
 * indent converter relies on that back-reference. Display and state properties raise change
 * notices through SetField, while identity values fixed at creation are init-only.
 * CreatePlaceholder builds a temporary "Loading…" node.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Media;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Controls;

namespace ValsaNia.Features.MediaBrowser.UI;

internal class MediaBrowserNavNodeViewModel : BaseViewModel
{
    private string _displayName = string.Empty;
    private string _subTitle = string.Empty;
    private string _iconGlyph = "\uE7F4"; // default: device icon
    private string? _imageUrl;
    private System.Windows.Media.Imaging.BitmapImage? _registrationIcon;
    private ImageSource? _shellIcon;
    private SolidColorBrush? _deviceStatusColor;
    private bool _isFavorite;
    private bool _isLoading;
    private bool _isExpanded;
    private bool _isSelected;

    public string DisplayName { get => _displayName; set => SetField(ref _displayName, value); }

    public string SubTitle { get => _subTitle; set => SetField(ref _subTitle, value); }

    public bool HasSubTitle => !string.IsNullOrEmpty(SubTitle);
    public string IconGlyph { get => _iconGlyph; set => SetField(ref _iconGlyph, value); }
    public string? ImageUrl { get => _imageUrl; set => SetField(ref _imageUrl, value); }
    public bool HasImage => !string.IsNullOrEmpty(ImageUrl);

    /// <summary>Pre-rendered icon for this node, when available.</summary>
    public System.Windows.Media.Imaging.BitmapImage? RegistrationIcon
    {
        get => _registrationIcon;
        // Only an actual change raises HasRegistrationIcon, which is computed and has no notice of
        // its own.
        set { if (SetField(ref _registrationIcon, value)) OnPropertyChanged(nameof(HasRegistrationIcon)); }
    }

    public bool HasRegistrationIcon => RegistrationIcon is not null;

    /// <summary>Shell artwork for this node, when available.</summary>
    public ImageSource? ShellIcon { get => _shellIcon; set => SetField(ref _shellIcon, value); }

    public SolidColorBrush? DeviceStatusColor { get => _deviceStatusColor; set => SetField(ref _deviceStatusColor, value); }
    /// <summary>
    /// Kind is init-only, so this computed flag cannot change after construction and needs no
    /// change notice.
    /// </summary>
    public bool IsDeviceNode => Kind == MediaBrowserNavNodeKind.Device;
    public bool IsExpandable { get; init; }

    /// <summary>Whether this node may be bookmarked.</summary>
    public bool CanFavorite { get; init; }

    /// <summary>Whether this node may be opened in Explorer (a local file or folder path).</summary>
    public bool CanOpenInExplorer { get; init; }

    /// <summary>Whether this node can be streamed.</summary>
    public bool CanStream { get; init; }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            if (SetField(ref _isFavorite, value))
            {
                OnPropertyChanged(nameof(FavoriteMenuText));
            }
        }
    }

    /// <summary>Context menu label for the favorite toggle.</summary>
    public string FavoriteMenuText => IsFavorite ? "Remove from favorites" : "Add to favorites";

    /// <summary>
    /// Unlike IsLoading, this raises no change notice, so it is suited to bookkeeping in code
    /// rather than to bindings.
    /// </summary>
    public bool IsLoaded { get; set; }
    public bool IsLoading { get => _isLoading; set => SetField(ref _isLoading, value); }
    public bool IsExpanded { get => _isExpanded; set => SetField(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }

    public MediaBrowserNavNodeKind Kind { get; init; }
    public string AudioComponentId { get; init; } = string.Empty;
    public string BrowseStatusMessage { get; set; } = string.Empty;
    public string? ContainerId { get; set; }
    public BrowseCategory Category { get; set; }
    public BrowseItem? BrowseItem { get; set; }
    /// <summary>
    /// This is set by whoever builds the tree; adding a node to Children does not fill it in.
    /// </summary>
    public MediaBrowserNavNodeViewModel? Parent { get; set; }
    public ObservableCollection<MediaBrowserNavNodeViewModel> Children { get; } = new();
    public List<BrowseItem> AllBrowseItems { get; } = new();

    /// <summary>
    /// The parent defaults to null, so a placeholder created without one has depth 0 and no
    /// back-reference; pass the owning node to keep the Parent chain intact.
    /// </summary>
    public static MediaBrowserNavNodeViewModel CreatePlaceholder(MediaBrowserNavNodeViewModel? parent = null) =>
        new()
        {
            DisplayName = "Loading…",
            Kind = MediaBrowserNavNodeKind.Placeholder,
            IconGlyph = "\uE895",
            Parent = parent
        };
}
