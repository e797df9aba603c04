/*
 * Shapes the release feed for System.Text.Json, mapping each camelCase JSON key to a property.
 * Every property is nullable, so missing keys deserialize as null and the consuming code decides
 * what is required. PlatformUpdateCatalog reads only the mac section.
 */
using System.Text.Json.Serialization;

namespace ValsaNia.Features.ApplicationUpdates.Services
{
    public class ReleasesJsonModel
    {
        [JsonPropertyName("mac")]
        public MacReleasesJsonModel? Mac { get; set; }

        [JsonPropertyName("latestFinal")]
        public string? LatestFinal { get; set; }

        [JsonPropertyName("latestBeta")]
        public string? LatestBeta { get; set; }

        [JsonPropertyName("latestAlpha")]
        public string? LatestAlpha { get; set; }

        [JsonPropertyName("releases")]
        public ReleaseJsonModel[]? Releases { get; set; }

        [JsonPropertyName("streamDeck")]
        public StreamDeckVersionsJsonModel? StreamDeck { get; set; }
    }

    /// <summary>
    /// The latest values here must name entries in Releases: SelectUpdate throws when a newer
    /// latest version lacks exactly one matching release, or when its parsed channel differs from
    /// the field it came from.
    /// </summary>
    public sealed class MacReleasesJsonModel
    {
        [JsonPropertyName("latestFinal")]
        public string? LatestFinal { get; set; }

        [JsonPropertyName("latestBeta")]
        public string? LatestBeta { get; set; }

        [JsonPropertyName("latestAlpha")]
        public string? LatestAlpha { get; set; }

        [JsonPropertyName("releases")]
        public ReleaseJsonModel[]? Releases { get; set; }
    }

    /// <summary>
    /// Pairs each channel's latest version string with its own download link, all optional.
    /// </summary>
    public class StreamDeckVersionsJsonModel
    {
        [JsonPropertyName("latestFinal")]
        public string? LatestFinal { get; set; }

        [JsonPropertyName("latestFinalDownloadUrl")]
        public string? LatestFinalDownloadUrl { get; set; }

        [JsonPropertyName("latestBeta")]
        public string? LatestBeta { get; set; }

        [JsonPropertyName("latestBetaDownloadUrl")]
        public string? LatestBetaDownloadUrl { get; set; }

        [JsonPropertyName("latestAlpha")]
        public string? LatestAlpha { get; set; }

        [JsonPropertyName("latestAlphaDownloadUrl")]
        public string? LatestAlphaDownloadUrl { get; set; }
    }
}
