using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Controls;
using System.Collections.ObjectModel;

namespace ValsaNia.Features.DevelopmentTools.ViewModels;

/// <summary>
/// View model for a single node in the browse capability tree.
/// </summary>
internal class BrowseTreeNodeViewModel : BaseViewModel
{
    /// <summary>
    /// DisplayName raises change notification because suffixes are appended after the node is
    /// already in the tree.
    /// </summary>
    private string _displayName = string.Empty;
    private bool _isLoading;

    /// <summary>
    /// The display name shown in the tree.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    /// <summary>
    /// Describes the type of this node (e.g., "BrowseCategory", "Track", "AudioComponent").
    /// </summary>
    public string NodeType { get; init; } = string.Empty;

    /// <summary>
    /// Segoe MDL2 Assets glyph used as the node icon.
    /// </summary>
    public string IconGlyph { get; init; } = "\uE8D6";

    /// <summary>
    /// Raw key-value pairs from the underlying browse item or component.
    /// Shown in the property grid when this node is selected.
    /// </summary>
    public List<(string Key, string Value)> RawDetails { get; init; } = [];

    /// <summary>
    /// Child nodes.
    /// </summary>
    public ObservableCollection<BrowseTreeNodeViewModel> Children { get; } = [];

    /// <summary>
    /// Whether this node has never-loaded children (triggers lazy load on expand).
    /// </summary>
    public bool IsExpandable { get; init; }

    /// <summary>
    /// Whether children are currently being loaded.
    /// </summary>
    public bool IsLoading
    {
        // Notifies the view because it changes while the node is displayed during a load.
        get => _isLoading;
        set => SetField(ref _isLoading, value);
    }

    /// <summary>
    /// Whether children have been loaded at least once.
    /// </summary>
    public bool IsLoaded { get; set; }

    /// <summary>
    /// The browse capability this node belongs to (used for lazy expansion).
    /// </summary>
    public IBrowseCapability? BrowseCapability { get; set; }

    /// <summary>
    /// The container ID to pass to BrowseAsync when expanding this node.
    /// </summary>
    public string? ContainerId { get; set; }

    /// <summary>
    /// Creates a placeholder node shown while children are loading.
    /// </summary>
    public static BrowseTreeNodeViewModel CreatePlaceholder() => new()
    {
        DisplayName = "Loading…",
        NodeType = "Placeholder",
        IconGlyph = "\uE895" // Sync/Loading glyph
    };
}
