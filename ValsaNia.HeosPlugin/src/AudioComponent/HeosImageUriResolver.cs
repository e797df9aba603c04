/*
 * Picks a primary image URI and an ordered list of fallbacks for a HEOS media item. TuneIn station
 * IDs produce two logo candidates. A valid http(s) image URL leads and the candidates follow it;
 * otherwise the first candidate is promoted to primary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaNia.HeosPlugin.Features.HeosSupport.AudioComponent;

internal static class HeosImageUriResolver
{
    private const string LegacyTuneInImageHost = "cdn-radiotime-logos.tunein.com";
    public static (Uri? Uri, IReadOnlyList<Uri> FallbackUris) Resolve(string? imageUrl, string mediaId)
    {
        // Candidates are built once so the empty, invalid and success paths all share them.
        var fallbackUris = IsTuneInStation(mediaId) ? BuildTuneInCandidates(mediaId) : Array.Empty<Uri>();
        if (string.IsNullOrWhiteSpace(imageUrl))
            return fallbackUris.Length > 0
                ? (fallbackUris[0], fallbackUris.Skip(1).ToArray())
                : (null, Array.Empty<Uri>());

        var text = imageUrl.Trim();
        if (text.StartsWith("//", StringComparison.Ordinal))
            text = "https:" + text;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return fallbackUris.Length > 0
                ? (fallbackUris[0], fallbackUris.Skip(1).ToArray())
                : (null, Array.Empty<Uri>());

        // A candidate equal to the primary is dropped, so no URI appears twice.
        return (uri, fallbackUris.Where(candidate => !candidate.Equals(uri)).ToArray());
    }

    /// <summary>
    /// True for "S" or "s" followed by at least one ASCII digit. For example, "s24862" is true,
    /// while "s" and "s12a" are false.
    /// </summary>
    public static bool IsTuneInStation(string? mediaId)
        => mediaId is not null
           && mediaId.Length > 1
           && mediaId[0] is 'S' or 's'
           && mediaId[1..].All(char.IsAsciiDigit);

    /// <summary>
    /// Order matters: the profiles CDN URI comes before the legacy host. guideId is interpolated as
    /// given.
    /// </summary>
    public static Uri[] BuildTuneInCandidates(string guideId) =>
    [
        new($"https://cdn-profiles.tunein.com/{guideId}/images/logoq.png"),
        new($"https://{LegacyTuneInImageHost}/{guideId}q.png")
    ];
}
