/*
 * Gathers the playlists a browse capability exposes into one sorted list for a selector and
 * reports the user's choice through SelectionChanged. Loading starts in the constructor without
 * being awaited. It reads the root categories, pages through each playlist category, drops
 * duplicate ids, sorts by name, fills Items and only then marks the stored selection. A failure
 * reading the root categories leaves the list empty.
 */
using System.Collections.ObjectModel;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Controls.General.ItemSelector;

namespace ValsaNia.Controls.General.ItemSelector
{
    /// <summary>
    /// One entry of a selector list (the WPF form of ValsaNia.Mac.Controls's SelectorItem, without the picture).
    /// </summary>
    public class SelectorItem
    {
        public required string Id { get; init; }

        public required string DisplayName { get; init; }

        public string? Subtitle { get; init; }
    }
}

namespace ValsaNia.Controls.AudioComponents.PlaylistSelector
{
    /// <summary>
    /// The playlists of a component's browse capability to pick one from (the WPF form of ValsaNia.Mac.Controls's
    /// PlaylistSelectorViewModel: every playlist category, at most 500 playlists each, merged by id and sorted by name).
    /// </summary>
    public class PlaylistSelectorViewModel : BaseViewModel
    {
        private readonly IBrowseCapability _browseCapability;
        private readonly string? _initialSelectedId;
        private SelectorItem? _selectedItem;

        public PlaylistSelectorViewModel(IBrowseCapability browseCapability, string? initialSelectedId = null)
        {
            _browseCapability = browseCapability;
            _initialSelectedId = initialSelectedId;
            _ = LoadAsync();
        }

        public ObservableCollection<SelectorItem> Items { get; } = [];

        public SelectorItem? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (SetField(ref _selectedItem, value))
                {
                    // SetField returns true only for a different value, so reassigning the current
                    // item raises nothing.
                    SelectionChanged?.Invoke(this, value);
                }
            }
        }

        public event EventHandler<SelectorItem?>? SelectionChanged;

        private async Task LoadAsync()
        {
            var seen = new HashSet<string>();
            var all = new List<SelectorItem>();
            IReadOnlyList<BrowseCategory> rootCategories;
            try
            {
                rootCategories = await _browseCapability.GetRootCategoriesAsync(CancellationToken.None);
            }
            catch
            {
                return;
            }

            foreach (var category in rootCategories.Where(c => c.Tag.HasFlag(BrowseCategoryTag.Playlists)))
            {
                try
                {
                    // At most 10 pages of 50 items are read, so one category adds up to 500
                    // playlists.
                    for (var page = 0; page < 10; page++)
                    {
                        var result = await _browseCapability.BrowseAsync(category.Id, page, 50, CancellationToken.None);
                        // seen.Add fails for an id already met in an earlier page or category, so
                        // the first occurrence's name and subtitle win.
                        foreach (var item in result.Items.Where(i => i.Type == BrowseItemType.Playlist && seen.Add(i.Id)))
                        {
                            all.Add(new SelectorItem
                            {
                                Id = item.Id,
                                DisplayName = item.Name,
                                Subtitle = string.IsNullOrEmpty(item.SourceDeviceName) ? null : item.SourceDeviceName
                            });
                        }

                        // A short page ends the category, as does reaching TotalCount: with 150 in
                        // total, page 2 ends at 2*50+50 = 150, and no fourth request is sent.
                        if (result.Items.Count < 50 || page * 50 + result.Items.Count >= result.TotalCount)
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    // One unreachable playlist category does not break the list.
                }
            }

            // Sorting happens once, after all categories are read, ignoring case in the current
            // culture.
            all.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
            foreach (var item in all)
            {
                Items.Add(item);
            }

            // The stored playlist is shown selected without raising SelectionChanged.
            _selectedItem = all.FirstOrDefault(i => i.Id == _initialSelectedId);
            // The field is set directly so SelectionChanged is skipped, and this notification only
            // refreshes bindings. With no stored id, or one that is no longer listed, the
            // selection stays null.
            OnPropertyChanged(nameof(SelectedItem));
        }
    }
}
