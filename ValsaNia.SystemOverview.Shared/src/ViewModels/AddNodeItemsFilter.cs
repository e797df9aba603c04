/*
 * Filters node types and favorite devices by one search text into two observable lists that the
 * view binds to. Any change to the text, or to the favorites via SetFavoriteDevices, rebuilds both
 * lists. It then raises change notifications for the derived match flags, which read those lists.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

public sealed class AddNodeItemsFilter : OverviewViewModel
{
    private readonly IReadOnlyList<NodeTypeItemViewModel> _allNodeTypes;
    private IReadOnlyList<FavoriteDeviceItem> _allFavoriteDevices = Array.Empty<FavoriteDeviceItem>();
    private string _searchText = string.Empty;

    public ObservableCollection<NodeTypeItemViewModel> NodeTypeItems { get; } = new();

    public ObservableCollection<FavoriteDeviceItem> FavoriteDeviceItems { get; } = new();

    public AddNodeItemsFilter(IReadOnlyList<NodeTypeItemViewModel> nodeTypes)
    {
        _allNodeTypes = nodeTypes;
        // Clearing goes through the SearchText setter, so the lists are refiltered by the setter
        // itself.
        ClearCommand = CreateCommand(_ => SearchText = string.Empty);
        Apply();
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as an empty string, and Apply runs only when SetField reports an
            // actual change.
            if (SetField(ref _searchText, value ?? string.Empty))
                Apply();
        }
    }

    public bool IsFiltering => !string.IsNullOrWhiteSpace(SearchText);

    public bool HasNodeTypeMatches => NodeTypeItems.Count > 0;

    public bool HasFavoriteMatches => FavoriteDeviceItems.Count > 0;

    public bool HasMatches => HasNodeTypeMatches || HasFavoriteMatches;

    public ICommand ClearCommand { get; }

    public void SetFavoriteDevices(IEnumerable<FavoriteDeviceItem> favoriteDevices)
    {
        _allFavoriteDevices = favoriteDevices.ToList();
        Apply();
    }

    public void Reset()
    {
        // When the text is already empty, setting it again would not change the field, so Apply is
        // called directly. That way the lists pick up the current source items. Text containing
        // only whitespace is not empty here, so it gets cleared.
        if (string.IsNullOrEmpty(SearchText))
        {
            Apply();
            return;
        }

        SearchText = string.Empty;
    }

    private void Apply()
    {
        // Because the text is trimmed, a whitespace-only search becomes an empty query, and every
        // item matches.
        string query = SearchText.Trim();
        Replace(NodeTypeItems,
            _allNodeTypes.Where(item =>
                Matches(item.DisplayName, query) ||
                Matches(item.Description, query)));
        Replace(FavoriteDeviceItems,
            _allFavoriteDevices.Where(item =>
                Matches(item.DisplayName, query) ||
                Matches(item.Brand, query) ||
                Matches(item.ProductName, query)));

        OnPropertyChanged(nameof(IsFiltering));
        OnPropertyChanged(nameof(HasNodeTypeMatches));
        OnPropertyChanged(nameof(HasFavoriteMatches));
        OnPropertyChanged(nameof(HasMatches));
    }

    /// <summary>
    /// An empty query matches everything, including items with null fields. Otherwise the match is
    /// a case-insensitive substring test, so "amp" matches "Amplifier".
    /// </summary>
    private static bool Matches(string? value, string query) =>
        query.Length == 0 ||
        (!string.IsNullOrWhiteSpace(value) &&
         value.Contains(query, StringComparison.OrdinalIgnoreCase));

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items)
            target.Add(item);
    }
}
