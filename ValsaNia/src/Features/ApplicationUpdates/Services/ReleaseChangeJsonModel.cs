using System.Text.Json.Serialization;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents a single change within a release.
/// </summary>
public class ReleaseChangeJsonModel
{
    /// <summary>
    /// The type of change (Feature, Improvement, Bugfix, Note).
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// The text describing the change.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Optional URL to more details about this specific change.
    /// </summary>
    [JsonPropertyName("changeDetailsUrl")]
    public string? ChangeDetailsUrl { get; set; }
}
