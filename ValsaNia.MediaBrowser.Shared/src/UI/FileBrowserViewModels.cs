/*
 * View-model types for the media browser's navigation list and its grouped search results.
 * Navigation and search items are init-only data holders. A search result group wraps its items in
 * an observable collection and raises change notifications for Count and CountLabel whenever that
 * collection changes, so bound count text follows adds and removes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using ValsaNia.Presentation;
using ValsaNia.Presentation.General;

namespace ValsaNia.Features.MediaBrowser.UI;

internal class NavigationItemViewModel : BaseViewModel, INavigationListItem
{
    public bool IsHeader { get; init; }
    public NavigationCategory Category { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
}

internal class SearchResultGroupViewModel : INotifyPropertyChanged
{
    public string Header { get; }
    public string Icon { get; }
    public ObservableCollection<SearchResultItemViewModel> Items { get; }

    public int Count => Items.Count;

    public string CountLabel
    {
        get
        {
            var name = Header.ToLowerInvariant();
            // The header is lowercased and a trailing "s" is dropped only when Count is exactly
            // one: "Tracks" gives "1 track" for one item, "3 tracks" for three items, and "0
            // tracks" for none.
            if (Count == 1 && name.EndsWith("s"))
            {
                name = name.Substring(0, name.Length - 1);
            }
            return $"{Count} {name}";
        }
    }

    public SearchResultGroupViewModel(string header, string icon, IList<SearchResultItemViewModel> items)
    {
        Header = header;
        Icon = icon;
        // The items are copied into a new collection, so later changes to the caller's list do not
        // reach the group.
        Items = new ObservableCollection<SearchResultItemViewModel>(items);
        Items.CollectionChanged += (_, _) => RaiseCountChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Both names are raised because CountLabel is derived from Count and has no notification of
    /// its own.
    /// </summary>
    public void RaiseCountChanged()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountLabel)));
    }
}

internal class SearchResultItemViewModel
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public string? ImageUrl { get; init; }
    public string SourceDeviceName { get; init; } = string.Empty;
    public string SourcePlatform { get; init; } = string.Empty;
    public string AudioComponentId { get; init; } = string.Empty;
    public SearchResultType Type { get; init; }
    public object? PlatformData { get; init; }

    public string SubtitleText
    {
        get
        {
            // Empty parts are left out: Artist "A" with Album "B" gives "A • B", Artist "A" with
            // no album gives "A", and neither gives an empty string.
            if (!string.IsNullOrEmpty(Artist) && !string.IsNullOrEmpty(Album))
                return Artist + " • " + Album;
            if (!string.IsNullOrEmpty(Artist))
                return Artist;
            if (!string.IsNullOrEmpty(Album))
                return Album;
            return string.Empty;
        }
    }

    public string PlatformBadge => SourcePlatform;
}
