/*
 * Exposes the BluOS player's music browser to the host's browse feature. Root categories are the
 * player's top-level browse entries. BrowseAsync fetches one container by key, flattens its
 * category entries and then its direct entries, drops unusable ones, maps each to a BrowseItem and
 * pages the list in memory. Each item carries a BluOSBrowsePlatformData in NativeReference, which
 * PlayItemAsync reads back to choose a URL. Each operation first asks the component for its
 * current player and returns an empty result or does nothing when none is connected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Blu4Net;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Search;
using Blu4Net.Channel;

namespace ValsaNia.BluOSPlugin.Features.BluOSSupport.AudioComponent;

internal class BluOSBrowseCapability : IBrowseCapability, IBluOSAudioComponentCapability
{
    private readonly BluOSAudioComponent _bluOSAudioComponent;
    private const string Ecosystem = "BluOS";

    public string AudioComponentId => _bluOSAudioComponent.Id;
    public AudioComponentType ComponentType => AudioComponentType.MusicPlayer;

    public BluOSBrowseCapability(BluOSAudioComponent bluOSAudioComponent)
    {
        _bluOSAudioComponent = bluOSAudioComponent;
    }

    /// <summary>
    /// Built synchronously from the browser's cached entries; entries that cannot be opened or lack
    /// a browse key are skipped, because the key becomes the category Id later passed to
    /// BrowseAsync.
    /// </summary>
    public Task<IReadOnlyList<BrowseCategory>> GetRootCategoriesAsync(CancellationToken cancellationToken)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
        {
            return Task.FromResult<IReadOnlyList<BrowseCategory>>(Array.Empty<BrowseCategory>());
        }

        var entries = bluPlayer.MusicBrowser.Entries;
        var categories = new List<BrowseCategory>();

        foreach (var entry in entries)
        {
            if (!entry.IsResolvable)
            {
                continue;
            }

            var browseKey = entry.BrowseKey;
            if (string.IsNullOrEmpty(browseKey))
            {
                continue;
            }

            // A null name falls back to "Unknown Service"; icon and tag are inferred from the
            // lowercased name.
            categories.Add(new BrowseCategory
            {
                Id = browseKey,
                Name = entry.Name ?? "Unknown Service",
                Icon = InferIconForService(entry.Name),
                AudioComponentId = AudioComponentId,
                Tag = InferTagsForService(entry.Name)
            });
        }

        return Task.FromResult<IReadOnlyList<BrowseCategory>>(categories);
    }

    /// <summary>
    /// page is zero-based: page 2 with pageSize 25 skips 50 items and takes 25, and TotalCount is
    /// the count before paging; the whole container is fetched again on every call.
    /// </summary>
    public async Task<BrowseResult> BrowseAsync(string containerId, int page, int pageSize, CancellationToken cancellationToken)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
        {
            return new BrowseResult();
        }

        global::Blu4Net.MusicContentNode rootNode;
        try
        {
            // Any error while fetching the container yields the same empty result as being
            // disconnected.
            rootNode = await bluPlayer.MusicBrowser.BrowseContent(containerId).ConfigureAwait(false);
        }
        catch
        {
            return new BrowseResult();
        }

        // Trim handles an empty brand or model, for example "" + " " + "Node" gives "Node".
        var deviceName = (_bluOSAudioComponent.Brand + " " + _bluOSAudioComponent.Model).Trim();
        var allItems = new List<BrowseItem>();

        // Category entries are added before direct entries, and this order fixes which items land
        // on which page.
        foreach (var category in rootNode.Categories)
        {
            foreach (var entry in category.Entries)
            {
                if (!IsValidEntry(entry))
                {
                    continue;
                }
                allItems.Add(MapEntry(entry, deviceName));
            }
        }

        foreach (var entry in rootNode.Entries)
        {
            if (!IsValidEntry(entry))
            {
                continue;
            }
            allItems.Add(MapEntry(entry, deviceName));
        }

        var skip = page * pageSize;
        var take = pageSize;
        var pagedItems = allItems.Skip(skip).Take(take).ToList();

        return new BrowseResult
        {
            Items = pagedItems,
            TotalCount = allItems.Count
        };
    }

    /// <summary>
    /// PlayURL takes precedence over AutoplayURL; items without BluOS platform data or without
    /// either URL are ignored without error.
    /// </summary>
    public async Task PlayItemAsync(BrowseItem item, PlaybackAction action, CancellationToken cancellationToken)
    {
        if (!_bluOSAudioComponent.TryGetBluPlayer(out var bluPlayer))
        {
            return;
        }

        if (item.NativeReference is not BluOSBrowsePlatformData browsePlatformData)
        {
            return;
        }

        if (!string.IsNullOrEmpty(browsePlatformData.PlayURL))
        {
            await bluPlayer.MusicBrowser.PlayURL(browsePlatformData.PlayURL).ConfigureAwait(false);
        }
        else if (!string.IsNullOrEmpty(browsePlatformData.AutoplayURL))
        {
            await bluPlayer.MusicBrowser.PlayURL(browsePlatformData.AutoplayURL).ConfigureAwait(false);
        }
    }

    public void Connect()
    {
    }

    public void Disconnect()
    {
    }

    /// <summary>
    /// Keeps an entry only if it has a visible name and either can be opened or has a play or
    /// autoplay URL.
    /// </summary>
    private static bool IsValidEntry(global::Blu4Net.MusicContentEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Name))
        {
            return false;
        }

        if (!entry.IsResolvable && string.IsNullOrEmpty(entry.PlayURL) && string.IsNullOrEmpty(entry.AutoplayURL))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Id falls back from the browse key to PlayURL to a new Guid, so an entry with neither
    /// gets a different Id on each browse. An entry is playable with a PlayURL, or with an
    /// AutoplayURL if it is not a container.
    /// </summary>
    private BrowseItem MapEntry(global::Blu4Net.MusicContentEntry entry, string deviceName)
    {
        var itemId = entry.BrowseKey;
        var hasPlayUrl = !string.IsNullOrEmpty(entry.PlayURL);

        var isContainer = entry.IsResolvable;

        return new BrowseItem
        {
            Id = itemId ?? entry.PlayURL ?? $"bluos:entry:{Guid.NewGuid():N}",
            Name = entry.Name ?? string.Empty,
            Type = InferItemType(entry),
            ImageUrl = entry.ImageUri?.ToString(),
            IsPlayable = hasPlayUrl || (!isContainer && !string.IsNullOrEmpty(entry.AutoplayURL)),
            IsContainer = isContainer,
            Ecosystem = Ecosystem,
            SourceDeviceName = deviceName,
            AudioComponentId = AudioComponentId,
            Artist = entry.Text2,
            NativeReference = new BluOSBrowsePlatformData
            {
                BrowseKey = itemId,
                PlayURL = entry.PlayURL,
                AutoplayURL = entry.AutoplayURL
            }
        };
    }

    /// <summary>
    /// Substring checks run in a fixed order and the first match wins, so a type containing both
    /// "album" and "artist" yields Album. Without a match, an openable entry with no PlayURL is a
    /// Folder, a non-openable entry with a PlayURL is a Track, and anything else falls back to
    /// Folder.
    /// </summary>
    private static BrowseItemType InferItemType(global::Blu4Net.MusicContentEntry entry)
    {
        var typeString = entry.Type?.ToLowerInvariant() ?? string.Empty;

        if (typeString.Contains("track") || typeString.Contains("song"))
        {
            return BrowseItemType.Track;
        }
        if (typeString.Contains("album"))
        {
            return BrowseItemType.Album;
        }
        if (typeString.Contains("artist"))
        {
            return BrowseItemType.Artist;
        }
        if (typeString.Contains("playlist"))
        {
            return BrowseItemType.Playlist;
        }
        if (typeString.Contains("station") || typeString.Contains("radio"))
        {
            return BrowseItemType.Station;
        }
        if (typeString.Contains("genre"))
        {
            return BrowseItemType.Genre;
        }
        if (typeString.Contains("preset"))
        {
            return BrowseItemType.Preset;
        }

        if (entry.IsResolvable && string.IsNullOrEmpty(entry.PlayURL))
        {
            return BrowseItemType.Folder;
        }

        if (!string.IsNullOrEmpty(entry.PlayURL) && !entry.IsResolvable)
        {
            return BrowseItemType.Track;
        }

        return BrowseItemType.Folder;
    }

    /// <summary>
    /// Names with "tunein", "radio" or "podcast" are tagged Radio; local-source words give Folders;
    /// everything else, presets included, gives None.
    /// </summary>
    private static BrowseCategoryTag InferTagsForService(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return BrowseCategoryTag.None;
        }

        var n = name.ToLowerInvariant();

        if (n.Contains("tunein") || n.Contains("radio"))
        {
            return BrowseCategoryTag.Radio;
        }
        if (n.Contains("podcast"))
        {
            return BrowseCategoryTag.Radio; 
        }
        if (n.Contains("local") || n.Contains("nas") || n.Contains("usb") || n.Contains("server") || n.Contains("library"))
        {
            return BrowseCategoryTag.Folders;
        }
        if (n.Contains("preset"))
        {
            return BrowseCategoryTag.None;
        }

        return BrowseCategoryTag.None;
    }

    /// <summary>
    /// Returns an icon glyph chosen by the same substrings, but local sources are checked before
    /// podcasts. So "Local Podcasts" gets the local icon while InferTagsForService tags it Radio.
    /// </summary>
    private static string InferIconForService(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "\uE8D6"; 
        }

        var n = name.ToLowerInvariant();

        if (n.Contains("tunein") || n.Contains("radio"))
        {
            return "\uEC05"; 
        }
        if (n.Contains("local") || n.Contains("nas") || n.Contains("usb") || n.Contains("server") || n.Contains("library"))
        {
            return "\uF12B"; 
        }
        if (n.Contains("podcast"))
        {
            return "\uE95A"; 
        }
        if (n.Contains("preset"))
        {
            return "\uE728"; 
        }

        return "\uE8D6"; 
    }
}
