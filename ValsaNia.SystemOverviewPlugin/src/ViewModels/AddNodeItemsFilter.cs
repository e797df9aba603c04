using ValsaNia.Controls.Commands;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>Separate search state for node types and favourite devices in the add-node dialog.</summary>
public sealed class AddNodeItemsFilter : Controls.BaseViewModel
{
    private readonly IReadOnlyList<NodeTypeItemViewModel> _allNodeTypes;
    private IReadOnlyList<FavoriteDeviceItem> _allFavoriteDevices = [];
    private string _searchText = string.Empty;

    /// <summary>Filtered node-type tiles.</summary>
    public ObservableCollection<NodeTypeItemViewModel> NodeTypeItems { get; } = [];
    /// <summary>Filtered favourite-device items.</summary>
    public ObservableCollection<FavoriteDeviceItem> FavoriteDeviceItems { get; } = [];
    /// <summary>Search text for both groups. Whitespace is treated as no filter.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null assignment is stored as empty, so the trim in Apply never sees null; Apply
            // runs only when the value actually changed.
            if (SetField(ref _searchText, value ?? string.Empty))
            {
                Apply();
            }
        }
    }
    /// <summary>True when the query is non-empty after trimming.</summary>
    public bool IsFiltering => !string.IsNullOrWhiteSpace(SearchText);
    /// <summary>True when node-type tiles match the query.</summary>
    public bool HasNodeTypeMatches => NodeTypeItems.Count > 0;
    /// <summary>True when favourite devices match the query.</summary>
    public bool HasFavoriteMatches => FavoriteDeviceItems.Count > 0;
    /// <summary>True when either group has matches.</summary>
    public bool HasMatches => HasNodeTypeMatches || HasFavoriteMatches;
    /// <summary>Clears the search query.</summary>
    public ICommand ClearCommand { get; }

    /// <summary>Initializes filter over complete node-type entries.</summary>
    public AddNodeItemsFilter(IReadOnlyList<NodeTypeItemViewModel> nodeTypes)
    {
        _allNodeTypes = nodeTypes;
        // Clearing goes through the setter so the groups and flags refresh like any typed edit.
        ClearCommand = new RelayCommand(_ => SearchText = string.Empty);
        // Fills both groups at once so the dialog shows every tile before any query is typed.
        Apply();
    }

    /// <summary>Replaces the full favourite-device set used by the filter.</summary>
    public void SetFavoriteDevices(IEnumerable<FavoriteDeviceItem> favoriteDevices)
    {
        // Copied to a list because callers may pass a live collection they later clear, as the
        // add-node view-model does on each open.
        _allFavoriteDevices = favoriteDevices.ToList();
        Apply();
    }

    /// <summary>Resets the query and revalidates both filtered groups.</summary>
    public void Reset()
    {
        // The setter would see no change here and skip Apply, so it is called directly to rebuild
        // the groups against the current full sets.
        if (string.IsNullOrEmpty(SearchText))
        {
            Apply();
            return;
        }

        SearchText = string.Empty;
    }

    private void Apply()
    {
        // Trimming turns a whitespace-only query into empty, which matches everything; "  amp "
        // searches for "amp".
        var query = SearchText.Trim();
        Replace(NodeTypeItems, _allNodeTypes.Where(item =>
            Matches(item.DisplayName, query)
            || Matches(item.Description, query)));
        Replace(FavoriteDeviceItems, _allFavoriteDevices.Where(item =>
            Matches(item.DisplayName, query)
            || Matches(item.Brand, query)
            || Matches(item.ProductName, query)));
        // The flags are computed from the collections, so they are raised by hand after every
        // rebuild.
        OnPropertyChanged(nameof(IsFiltering));
        OnPropertyChanged(nameof(HasNodeTypeMatches));
        OnPropertyChanged(nameof(HasFavoriteMatches));
        OnPropertyChanged(nameof(HasMatches));
    }

    /// <summary>
    /// An empty query matches even a null or blank field; otherwise null or blank fields never
    /// match.
    /// </summary>
    private static bool Matches(string? value, string query)
        => query.Length == 0
           || (!string.IsNullOrWhiteSpace(value)
               && value.Contains(query, StringComparison.OrdinalIgnoreCase));

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
