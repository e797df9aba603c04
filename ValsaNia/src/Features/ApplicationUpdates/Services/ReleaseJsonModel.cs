using System.Text.Json.Serialization;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents a single release in the Releases.json file.
/// </summary>
public class ReleaseJsonModel
{
    /// <summary>
    /// The version string (e.g. "10.2.0.2-beta3").
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// The direct download URL for the installer.
    /// </summary>
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// When the release was published (ISO 8601 date or datetime).
    /// </summary>
    [JsonPropertyName("releaseDate")]
    public string ReleaseDate { get; set; } = string.Empty;

    /// <summary>
    /// The type of release (e.g. "release", "beta", "alpha").
    /// </summary>
    [JsonPropertyName("releaseType")]
    public string ReleaseType { get; set; } = string.Empty;

    /// <summary>
    /// Optional short title for the release (e.g. "Skins update", "Performance enhancements").
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Optional markdown description of the release notes.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// The list of individual changes in this release.
    /// </summary>
    [JsonPropertyName("changes")]
    public ReleaseChangeJsonModel[]? Changes { get; set; }

    /// <summary>
    /// Optional URL to the release details page.
    /// </summary>
    [JsonPropertyName("releaseDetailsUrl")]
    public string? ReleaseDetailsUrl { get; set; }
}
