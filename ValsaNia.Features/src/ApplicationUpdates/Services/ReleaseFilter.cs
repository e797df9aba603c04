/*
 * Decides which release channels a user may see and filters release lists by them.
 * GetAllowedChannels widens the caller's alpha and beta flags from the prerelease label of the
 * running version. Both list methods apply that widening first, then filter by name and order the
 * releases newest first using VersionComparer.
 */
namespace ValsaNia.Features.ApplicationUpdates.Services
{
    internal static class ReleaseFilter
    {
        public static (bool allowAlpha, bool allowBeta) GetAllowedChannels(
            string currentVersion,
            bool allowAlpha,
            bool allowBeta)
        {
            // The label is the text after the first hyphen, up to the next dot; a cleaned
            // "3.2.0-beta4.1" gives "beta4".
            var version = VersionComparer.CleanVersion(currentVersion);
            var hyphenIndex = version.IndexOf('-');
            string? prerelease = hyphenIndex >= 0
                ? version[(hyphenIndex + 1)..].Split('.')[0]
                : null;

            // A label matches only when the channel name is followed by digits or by nothing, so
            // "beta" and "Beta12" match but "betax" does not.
            bool promotesFromAlpha = IsPrereleaseChannel(prerelease, "alpha");
            bool promotesFromBeta = IsPrereleaseChannel(prerelease, "beta");

            // Flags are only ever turned on: an alpha build also sees betas, a beta build sees
            // betas, and a final build keeps the caller's choices.
            return (allowAlpha || promotesFromAlpha,
                    allowBeta || promotesFromAlpha || promotesFromBeta);
        }

        private static bool IsPrereleaseChannel(string? prerelease, string channel) =>
            prerelease?.StartsWith(channel, StringComparison.OrdinalIgnoreCase) == true
            && prerelease[channel.Length..].All(char.IsAsciiDigit);

        public static bool IsEligibleRelease(string version, bool allowAlpha, bool allowBeta)
        {
            // These are substring tests on the lowered text, with alpha checked first, so a
            // version naming both channels follows the alpha flag. A version naming neither counts
            // as final and is always eligible.
            var lower = version.ToLower();

            if (lower.Contains("alpha"))
            {
                return allowAlpha;
            }

            if (lower.Contains("beta"))
            {
                return allowBeta;
            }

            return true;
        }

        public static ReleaseJsonModel[] GetEligibleReleasesNewerThan(
            IEnumerable<ReleaseJsonModel> releases,
            string currentVersion,
            bool allowAlpha,
            bool allowBeta)
        {
            (allowAlpha, allowBeta) = GetAllowedChannels(currentVersion, allowAlpha, allowBeta);

            return releases
                .Where(r => IsEligibleRelease(r.Version, allowAlpha, allowBeta))
                .Where(r => VersionComparer.IsNewerVersion(r.Version, currentVersion))
                .OrderByDescending(r => r.Version, new VersionSortComparer())
                .ToArray();
        }

        public static ReleaseJsonModel[] GetEligibleReleasesNotNewerThan(
            IEnumerable<ReleaseJsonModel> releases,
            string currentVersion,
            bool allowAlpha,
            bool allowBeta)
        {
            (allowAlpha, allowBeta) = GetAllowedChannels(currentVersion, allowAlpha, allowBeta);

            return releases
                .Where(r => IsEligibleRelease(r.Version, allowAlpha, allowBeta))
                .Where(r => !VersionComparer.IsNewerVersion(r.Version, currentVersion))
                .OrderByDescending(r => r.Version, new VersionSortComparer())
                .ToArray();
        }

        private class VersionSortComparer : IComparer<string>
        {
            public int Compare(string? x, string? y)
            {
                // Null sorts lowest. When neither version is newer they compare equal, and the
                // stable LINQ sort keeps their input order.
                if (x == y) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                if (VersionComparer.IsNewerVersion(x, y)) return 1;
                if (VersionComparer.IsNewerVersion(y, x)) return -1;

                return 0;
            }
        }
    }
}
