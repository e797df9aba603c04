using System.Text.Json.Serialization;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents a release change as returned by the release feed API.
/// </summary>
public class ReleaseChangeJsonModel
{
	/// <summary>
	/// Represents the change type as a string.
	/// </summary>
	[JsonPropertyName("type")]
	public string Type { get; set; } = string.Empty;

	/// <summary>
	/// Represents the change text as a string.
	/// </summary>
	[JsonPropertyName("text")]
	public string Text { get; set; } = string.Empty;

	/// <summary>
	/// Represents the optional link for details about the change.
	/// </summary>
	[JsonPropertyName("changeDetailsUrl")]
	public string? ChangeDetailsUrl { get; set; }
}
