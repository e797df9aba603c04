/*
 * Looks for a newer macOS build in a JSON release feed and returns its download details.
 * FindUpdateAsync fetches the feed from FeedUri and hands it to SelectUpdate. SelectUpdate ranks
 * the final, beta and alpha candidates newest first and returns the first one that is newer than
 * the running version, suits this macOS and has a package for the runtime. Feed data that
 * contradicts itself, or that lacks a valid checksum or HTTPS link, raises InvalidDataException
 * instead of being skipped.
 */
using System.IO;
using System.Net.Http.Json;

namespace ValsaNia.Features.ApplicationUpdates.Services;

public sealed record PlatformUpdate(
    string Version,
    string Title,
    string Description,
    Uri DownloadUri,
    string Sha256,
    string MinimumMacOSVersion = "15.0",
    Uri? InstallerUri = null);

public sealed class PlatformUpdateCatalog(HttpClient http, Func<Version, bool>? supportsMacOS = null)
{
    /// <summary>
    /// The setting VALSANIA_UPDATE_FEED (an environment variable) points the check at another feed, e.g. one on this machine.
    /// </summary>
    public static readonly Uri FeedUri = new(Environment.GetEnvironmentVariable("VALSANIA_UPDATE_FEED") ?? "https://updates.example/releases.json");

    public async Task<PlatformUpdate?> FindUpdateAsync(
        string runtime,
        string currentVersion,
        bool alpha,
        bool beta,
        CancellationToken token)
    {
        // A JSON null body becomes InvalidDataException, while HTTP and JSON errors from
        // GetFromJsonAsync reach the caller.
        var feed = await http.GetFromJsonAsync<ReleasesJsonModel>(FeedUri, token)
            ?? throw new InvalidDataException("The update service returned an empty response.");
        // An injected check wins; otherwise the running OS is tested, so this path always applies
        // the macOS-version filter.
        return SelectUpdate(feed, runtime, currentVersion, alpha, beta, supportsMacOS ?? SupportsMacOS);
    }

    public static PlatformUpdate? SelectUpdate(
        ReleasesJsonModel feed,
        string runtime,
        string currentVersion,
        bool alpha,
        bool beta,
        Func<Version, bool>? supportsMacOS = null)
    {
        // Any other runtime identifier gets null, as only these two have Mac packages to select.
        if (runtime is not ("osx-arm64" or "osx-x64"))
        {
            return null;
        }

        var mac = feed.Mac;
        if (mac is null)
        {
            return null;
        }

        var current = SemanticReleaseVersion.Parse(currentVersion);
        (alpha, beta) = ReleaseFilter.GetAllowedChannels(currentVersion, alpha, beta);
        var channels = new List<(string Version, string Channel)>
        {
            (mac.LatestFinal, "final")
        };

        if (beta)
        {
            channels.Add((mac.LatestBeta, "beta"));
        }

        if (alpha)
        {
            channels.Add((mac.LatestAlpha, "alpha"));
        }

        // Blank latest entries are dropped. The order comes from SemanticReleaseVersion's
        // comparison, so the newest allowed channel is tried first and the older ones act as
        // fallbacks.
        var candidates = channels
            .Where(channel => !string.IsNullOrWhiteSpace(channel.Version))
            .Select(channel => (Version: channel.Version,
                Parsed: SemanticReleaseVersion.Parse(channel.Version),
                Channel: channel.Channel))
            .OrderByDescending(candidate => candidate.Parsed);

        foreach (var candidate in candidates)
        {
            // A latest-beta value that parses as another channel invalidates the whole feed, not
            // just that candidate.
            if (candidate.Parsed.Channel != candidate.Channel)
            {
                throw new InvalidDataException("The Mac release channel does not match its version.");
            }

            // Equal or older candidates are skipped rather than offered as updates.
            if (candidate.Parsed.CompareTo(current) <= 0)
            {
                continue;
            }

            var matchingReleases = (mac.Releases ?? [])
                .Where(release => release.Version == candidate.Version)
                .ToArray();
            // Zero or duplicate release entries for the version throw instead of guessing which
            // entry to use.
            if (matchingReleases.Length != 1)
            {
                throw new InvalidDataException("The Mac release information is incomplete.");
            }

            var release = matchingReleases[0];
            // The minimum is parsed before the OS check, so a malformed value throws even when no
            // check is supplied.
            var minimumVersion = ParseMacOSVersion(release.MinimumMacOSVersion);
            // An unsupported minimum moves on to the next, older candidate, so a user on an older
            // macOS can still get the newest build they can run.
            if (supportsMacOS is not null && !supportsMacOS(minimumVersion))
            {
                continue;
            }

            // When there is no asset for this runtime, the loop also falls through to the next
            // candidate.
            if (release.Assets?.TryGetValue(runtime, out var asset) is true && asset is not null)
            {
                var downloadUri = RequireHttps(asset.DownloadUrl);
                // InstallerUrl goes through the same check, so a missing installer link throws as
                // well.
                var installerUri = RequireHttps(asset.InstallerUrl);
                // The checksum must be exactly 64 hex digits, the length of a SHA-256 hex string;
                // upper and lower case both pass.
                if (asset.Sha256 is not { Length: 64 } sha256 || !sha256.All(Uri.IsHexDigit))
                {
                    throw new InvalidDataException("The update package checksum is missing or invalid.");
                }

                return new PlatformUpdate(
                    release.Version,
                    release.Title ?? release.Version,
                    release.Description ?? "",
                    downloadUri,
                    asset.Sha256,
                    release.MinimumMacOSVersion,
                    installerUri);
            }
        }

        return null;
    }

    public static Version ParseMacOSVersion(string? value)
    {
        if (!Version.TryParse(value, out var version) || version.Major < 11 || version.Minor < 0 || version.Revision >= 0)
        {
            throw new InvalidDataException("The minimum macOS version is missing or invalid.");
        }

        return version;
    }

    public static bool SupportsMacOS(Version minimum)
        => OperatingSystem.IsMacOSVersionAtLeast(minimum.Major, minimum.Minor, Math.Max(0, minimum.Build));

    private static Uri RequireHttps(string? value)
    {
        // Rejects null, relative and non-HTTPS values, and any URL carrying user info such as
        // user:pass@host.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException("The update package information requires a secure download URL.");
        }

        return uri;
    }
}
