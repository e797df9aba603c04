/*
 * Fills a generic item selector with the playlists a browse capability offers. LoadItemsAsync
 * finds every root category tagged for playlists, pages through each, turns playlist items into
 * selector items deduplicated by id, and returns them sorted by name; a failing category is
 * skipped while cancellation still propagates.
 */
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Mac.Controls.General.ItemSelector;

namespace ValsaNia.Mac.Controls.AudioComponents.PlaylistSelector;

public class PlaylistSelectorViewModel : ItemSelectorViewModel
{
  private readonly IBrowseCapability _browseCapability;

  public PlaylistSelectorViewModel(IBrowseCapability browseCapability, string? initialSelectedId = null)
  {
    _browseCapability = browseCapability;
    InitialSelectedId = initialSelectedId;
    StartLoadingAsync();
  }

  protected override async Task<List<SelectorItem>> LoadItemsAsync(CancellationToken cancellationToken)
  {
    // Walk every top-level playlist category the capability exposes — there can be more than one.
    // Merge their playlists (deduplicated by id) into one flat, name-sorted list.
    var rootCategories = await _browseCapability.GetRootCategoriesAsync(cancellationToken);
    var playlistCategories = new List<BrowseCategory>();
    foreach (var category in rootCategories)
    {
      if (category.Tag.HasFlag(BrowseCategoryTag.Playlists))
      {
        playlistCategories.Add(category);
      }
    }

    var seen = new HashSet<string>();
    var all = new List<SelectorItem>();

    foreach (var category in playlistCategories)
    {
      try
      {
        for (var page = 0; page < 10; page++) // cap at 500 playlists per category
        {
          cancellationToken.ThrowIfCancellationRequested();
          var result = await _browseCapability.BrowseAsync(category.Id, page, 50, cancellationToken);
          foreach (var item in result.Items)
          {
            // seen is shared across categories and compares ids case-sensitively, so a playlist
            // under two categories appears once, with its first category's data.
            if (item.Type == BrowseItemType.Playlist && seen.Add(item.Id))
            {
              all.Add(new SelectorItem
              {
                Id = item.Id,
                DisplayName = item.Name,
                Subtitle = string.IsNullOrEmpty(item.SourceDeviceName) ? null : item.SourceDeviceName,
                ImageUrl = item.ImageUrl
              });
            }
          }

          // Counts every item returned so far, playlists or not; e.g. a full page 1 against a
          // TotalCount of 100 gives 100 and stops before an empty third request.
          var loaded = page * 50 + result.Items.Count;
          if (result.Items.Count < 50 || loaded >= result.TotalCount)
          {
            break;
          }
        }
      }
      catch (OperationCanceledException)
      {
        // Rethrown so the bare catch below does not swallow cancellation; other failures drop the
        // rest of that category but keep playlists already added from it.
        throw;
      }
      catch
      {
        // One unreachable playlist category may not break the whole list — skip it.
      }
    }

    // Sorting once after merging orders by name regardless of category or page.
    all.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
    return all;
  }
}
