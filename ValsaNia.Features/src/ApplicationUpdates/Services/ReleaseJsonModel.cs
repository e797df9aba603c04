using System.Text.Json.Serialization;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents a release as returned by the release feed API.
/// </summary>
public class ReleaseJsonModel
{
	/// <summary>
	/// Represents the semantic release version. The release-information
	/// format represents it as a string.
	/// </summary>
	[JsonPropertyName("version")]
	public string Version { get; set; } = string.Empty;

	/// <summary>
	/// Represents the root download URL. This optional member is
	/// represented as a string.
	/// </summary>
	[JsonPropertyName("downloadUrl")]
	public string DownloadUrl { get; set; } = string.Empty;

	/// <summary>
	/// Represents the release date. The release-information format
	/// represents the date as a string.
	/// </summary>
	[JsonPropertyName("releaseDate")]
	public string ReleaseDate { get; set; } = string.Empty;

	/// <summary>
	/// Represents platform-specific release assets. The release-information
	/// format uses a dictionary keyed by platform.
	/// </summary>
	[JsonPropertyName("assets")]
	public Dictionary<string, ReleaseAssetJsonModel>? Assets { get; set; }

	/// <summary>
	/// Represents the release type. The release-information format
	/// represents it as a string.
	/// </summary>
	[JsonPropertyName("releaseType")]
	public string ReleaseType { get; set; } = string.Empty;

	/// <summary>
	/// Represents the optional release title.
	/// </summary>
	[JsonPropertyName("title")]
	public string? Title { get; set; }

	/// <summary>
	/// Represents the optional release description.
	/// </summary>
	[JsonPropertyName("description")]
	public string? Description { get; set; }

	/// <summary>
	/// Represents release changes. The format distinguishes an absent value
	/// from a present list.
	/// </summary>
	[JsonPropertyName("changes")]
	public ReleaseChangeJsonModel[]? Changes { get; set; }

	/// <summary>
	/// Represents the optional release-details link.
	/// </summary>
	[JsonPropertyName("releaseDetailsUrl")]
	public string? ReleaseDetailsUrl { get; set; }

	/// <summary>
	/// Represents the optional minimum macOS version.
	/// </summary>
	[JsonPropertyName("minimumMacOSVersion")]
	public string? MinimumMacOSVersion { get; set; }
}
