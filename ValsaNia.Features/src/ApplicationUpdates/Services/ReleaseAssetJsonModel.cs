using System.Text.Json.Serialization;

namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Represents the download and installer information for one release
/// asset.
/// </summary>
public sealed class ReleaseAssetJsonModel
{
	/// <summary>
	/// Represents the download URL. This member is represented as a string
	/// and is not required to be non-empty.
	/// </summary>
	[JsonPropertyName("downloadUrl")]
	public string DownloadUrl { get; set; } = "";

	/// <summary>
	/// Represents the checksum. This member is represented as a string and
	/// is not required to be a 256-bit hexadecimal value.
	/// </summary>
	[JsonPropertyName("sha256")]
	public string Sha256 { get; set; } = "";

	/// <summary>
	/// Represents the installer URL. It may be null when the release does not
	/// provide an installer for the asset.
	/// </summary>
	[JsonPropertyName("installerUrl")]
	public string? InstallerUrl { get; set; }
}
