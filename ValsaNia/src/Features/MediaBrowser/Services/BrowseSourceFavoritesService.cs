using System.Text.Json;
using ValsaNia.Contracts.Features.Settings;

namespace ValsaNia.Features.MediaBrowser.Services;

/// <summary>
/// Stores Browse Sources' favorite Devices and containers.
/// </summary>
/// <remarks>
/// Values are keyed by device ID and container ID because each Device owns its Browse tree.
/// </remarks>
internal sealed class BrowseSourceFavoritesService
{
    internal const string SettingsPath = "MediaBrowser/Favorites";
    internal const string FavoritesSetting = "SourceContainers";

    private readonly IUserSettings _userSettings;

    /// <summary>
    /// Create with the user-settings service.
    /// </summary>
    /// <param name="userSettings">Persistence service.</param>
    public BrowseSourceFavoritesService(IUserSettings userSettings)
    {
        _userSettings = userSettings;
    }

    /// <summary>Gets every valid favorited Device/container pair in insertion order.</summary>
    public IReadOnlyList<BrowseSourceFavorite> GetFavorites()
    {
        // An empty or whitespace-only setting means nothing has been saved yet, so it yields an
        // empty list rather than a parse error.
        string serialized = _userSettings.GetValue(SettingsPath, FavoritesSetting);
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return [];
        }

        try
        {
            // A JSON literal "null" deserializes to null, which is treated the same as an empty
            // list.
            List<BrowseSourceFavorite> favorites = JsonSerializer.Deserialize<List<BrowseSourceFavorite>>(serialized) ??
                                                   [];
            // Rows missing any of id, container or name are dropped, and case-insensitive
            // duplicates keep only their first occurrence, so insertion order survives.
            return
                favorites
                    .Where(IsValid)
                    .DistinctBy(GetKey, StringComparer.OrdinalIgnoreCase)
                    .ToList();
        }
        catch (JsonException)
        {
            // A corrupt stored value reads as no favorites instead of throwing; the bad value
            // stays in settings until the next Save overwrites it.
            return [];
        }
    }

    /// <summary>Returns whether the specified Device/container pair is favorited.</summary>
    /// <param name="audioComponentId">Device identifier.</param>
    /// <param name="containerId">Container identifier.</param>
    public bool IsFavorite(string audioComponentId, string containerId)
    {
        // This re-reads and re-parses the stored setting on every call, so the answer always
        // reflects the current persisted value.
        return GetFavorites().Any(item => Matches(item, audioComponentId, containerId));
    }

    /// <summary>Adds a favorite unless the same Device/container pair already exists.</summary>
    /// <param name="favorite">Favorite value to add.</param>
    /// <returns><c>true</c> when the user-settings value changed.</returns>
    public bool AddFavorite(BrowseSourceFavorite favorite)
    {
        if (!IsValid(favorite))
        {
            return false;
        }

        List<BrowseSourceFavorite> favorites = GetFavorites().ToList();
        // Matching ignores case, so "ABC"/"x" and "abc"/"X" count as the same pair and the second
        // add returns false.
        if (favorites.Any(item => Matches(item, favorite.AudioComponentId, favorite.ContainerId)))
        {
            return false;
        }

        // Appending keeps insertion order, which GetFavorites preserves on the next read.
        favorites.Add(favorite);
        Save(favorites);
        return true;
    }

    /// <summary>Removes the specified Device/container pair.</summary>
    /// <param name="audioComponentId">Device identifier.</param>
    /// <param name="containerId">Container identifier.</param>
    /// <returns><c>true</c> when the user-settings value changed.</returns>
    public bool RemoveFavorite(string audioComponentId, string containerId)
    {
        List<BrowseSourceFavorite> favorites = GetFavorites().ToList();
        bool removed = favorites.RemoveAll(item => Matches(item, audioComponentId, containerId)) > 0;
        if (removed)
        {
            // Writes only when something was removed, so a miss leaves the stored setting
            // untouched.
            Save(favorites);
        }

        return removed;
    }

    private void Save(IReadOnlyList<BrowseSourceFavorite> favorites)
    {
        // The list written back has already been filtered and de-duplicated, so saving also
        // discards any invalid or duplicate rows read earlier.
        string json = JsonSerializer.Serialize(favorites);
        _userSettings.SetValue(SettingsPath, FavoritesSetting, json);
    }

    private static bool IsValid(BrowseSourceFavorite favorite)
    {
        return !string.IsNullOrWhiteSpace(favorite.AudioComponentId) &&
               !string.IsNullOrWhiteSpace(favorite.ContainerId) &&
               !string.IsNullOrWhiteSpace(favorite.Name);
    }

    private static bool Matches(BrowseSourceFavorite favorite, string audioComponentId, string containerId)
    {
        return string.Equals(favorite.AudioComponentId, audioComponentId, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(favorite.ContainerId, containerId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The unit-separator character joins the two ids so that pairs such as "ab"+"c" and "a"+"bc"
    /// produce different keys.
    /// </summary>
    private static string GetKey(BrowseSourceFavorite favorite) =>
        favorite.AudioComponentId + "\u001F" + favorite.ContainerId;
}
