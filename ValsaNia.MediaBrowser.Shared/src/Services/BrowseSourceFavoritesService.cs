/*
 * Keeps a list of favorite browse containers as one JSON string in user settings, stored under a
 * fixed path and setting name. Nothing is cached, so every call reads the setting again. Each read
 * deserializes the whole list, drops entries that lack a component id, container id or name, and
 * removes case-insensitive duplicates of the component/container pair. Add and remove take that
 * cleaned list, change it, and write the whole list back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValsaNia.Contracts.Features.AudioComponents.Capabilities.Browse;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.MediaBrowser.Services;

internal sealed record BrowseSourceFavorite(
    string AudioComponentId,
    string ContainerId,
    string Name,
    BrowseItemType ItemType,
    string Ecosystem,
    string SourceDeviceName,
    string? ImageUrl);

internal sealed class BrowseSourceFavoritesService
{
    private readonly IUserSettings _userSettings;

    internal const string SettingsPath = "MediaBrowser/Favorites";
    internal const string FavoritesSetting = "SourceContainers";

    public BrowseSourceFavoritesService(IUserSettings userSettings)
    {
        _userSettings = userSettings;
    }

    public IReadOnlyList<BrowseSourceFavorite> GetFavorites()
    {
        var json = _userSettings.GetValue(SettingsPath, FavoritesSetting);
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<BrowseSourceFavorite>();
        }

        try
        {
            // The null-coalescing fallback covers a stored JSON literal `null`, which deserializes
            // to a null list rather than throwing.
            var favorites = JsonSerializer.Deserialize<List<BrowseSourceFavorite>>(json) ?? [];
            return favorites
                .Where(IsValid)
                .DistinctBy(GetKey, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<BrowseSourceFavorite>();
        }
    }

    public bool IsFavorite(string audioComponentId, string containerId)
    {
        return GetFavorites().Any(item => Matches(item, audioComponentId, containerId));
    }

    public bool AddFavorite(BrowseSourceFavorite favorite)
    {
        if (!IsValid(favorite))
        {
            return false;
        }

        var favorites = GetFavorites().ToList();
        // Duplicates are rejected without writing; matching ignores case, so ("Dev1", "X") already
        // counts as ("dev1", "x").
        if (favorites.Any(item => Matches(item, favorite.AudioComponentId, favorite.ContainerId)))
        {
            return false;
        }

        favorites.Add(favorite);
        Save(favorites);
        return true;
    }

    public bool RemoveFavorite(string audioComponentId, string containerId)
    {
        var favorites = GetFavorites().ToList();
        // RemoveAll drops every match, and the save happens only when at least one entry went, so
        // a miss never rewrites the setting.
        var removed = favorites.RemoveAll(item => Matches(item, audioComponentId, containerId)) > 0;
        if (removed)
        {
            Save(favorites);
        }
        return removed;
    }

    private void Save(IReadOnlyList<BrowseSourceFavorite> favorites)
    {
        _userSettings.SetValue(SettingsPath, FavoritesSetting, JsonSerializer.Serialize(favorites));
    }

    /// <summary>
    /// Only the two ids and the name are required; Ecosystem, SourceDeviceName and ImageUrl may be
    /// blank.
    /// </summary>
    private static bool IsValid(BrowseSourceFavorite favorite)
    {
        return !string.IsNullOrWhiteSpace(favorite.AudioComponentId)
            && !string.IsNullOrWhiteSpace(favorite.ContainerId)
            && !string.IsNullOrWhiteSpace(favorite.Name);
    }

    private static bool Matches(BrowseSourceFavorite favorite, string audioComponentId, string containerId)
    {
        return string.Equals(favorite.AudioComponentId, audioComponentId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(favorite.ContainerId, containerId, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetKey(BrowseSourceFavorite favorite)
    {
        // The separator character keeps pairs such as ("ab", "c") and ("a", "bc") from producing
        // the same key.
        return favorite.AudioComponentId + "\u001F" + favorite.ContainerId;
    }
}
