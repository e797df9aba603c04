/*
 * Decides which releases a user may be offered and in what order. IsEligibleRelease keeps or drops
 * a release by whether its version string holds "alpha" or "beta" and the caller's two flags. The
 * two Get methods apply that filter and then split releases at the current version using
 * VersionComparer.IsNewerVersion: one returns releases strictly newer than it, the other returns
 * the current version and older ones. Both return arrays sorted newest first by
 * VersionSortComparer, which builds an ordering from the same IsNewerVersion test.
 */
namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Pure release eligibility / selection logic.
/// </summary>
internal static class ReleaseFilter
{
    public static bool IsEligibleRelease(string version, bool allowAlpha, bool allowBeta)
    {
        var lowerVersion = version.ToLower();

        if (lowerVersion.Contains("alpha"))
        {
            return allowAlpha;
        }
        if (lowerVersion.Contains("beta"))
        {
            return allowBeta;
        }
        return true;
    }

    public static ReleaseJsonModel[] GetEligibleReleasesNewerThan(
        IEnumerable<ReleaseJsonModel> releases, string currentVersion, bool allowAlpha, bool allowBeta)
    {
        return [.. releases.Where(r => IsEligibleRelease(r.Version, allowAlpha, allowBeta))
                              .Where(r => VersionComparer.IsNewerVersion(r.Version, currentVersion))
                              .OrderByDescending(r => r.Version, new VersionSortComparer())];
    }

    public static ReleaseJsonModel[] GetEligibleReleasesNotNewerThan(
        IEnumerable<ReleaseJsonModel> releases, string currentVersion, bool allowAlpha, bool allowBeta)
    {
        // A release equal to the current version is kept here because it is not newer. This lets
        // the current release appear beside older ones.
        return [.. releases.Where(r => IsEligibleRelease(r.Version, allowAlpha, allowBeta))
                              .Where(r => !VersionComparer.IsNewerVersion(r.Version, currentVersion))
                              .OrderByDescending(r => r.Version, new VersionSortComparer())];
    }

    /// <summary>
    /// Nulls sort lowest. Two versions where neither is newer compare as equal, for example "1.2.3"
    /// and "1.2.3+5", because CleanVersion strips the "+5" before comparison.
    /// </summary>
    private class VersionSortComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            if (x == y)
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            if (VersionComparer.IsNewerVersion(x, y))
            {
                return 1;
            }

            if (VersionComparer.IsNewerVersion(y, x))
            {
                return -1;
            }

            return 0;
        }
    }
}
