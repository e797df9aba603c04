namespace ValsaNia.Features.ApplicationUpdates.Services;

public static class VersionComparer
{
    /// <summary>
    /// Determines if latestVersion is newer than the currentVersion.
    /// Handles the X.X.X.X-alphaN / 10.2.0-betaN / stable format.
    /// Beta releases are considered newer than alpha releases of the same numeric version.
    /// </summary>
    public static bool IsNewerVersion(string latestVersion, string currentVersion)
    {
        var latestParts = CleanVersion(latestVersion).ToLower().Split('.', '-');
        var currentParts = CleanVersion(currentVersion).ToLower().Split('.', '-');

        // When the current version is a build (which is normal for all releases), but the
        // latest version is not, then assume that the current version is newer (ie. installed over the downloaded version)
        if (latestParts.Length == 3 && currentParts.Length > 3 &&
            currentVersion.StartsWith(latestVersion) && int.TryParse(currentParts[3], out _))
            return false;

        for (var i = 0; i < Math.Min(latestParts.Length, currentParts.Length); i++)
        {
            if (int.TryParse(latestParts[i], out int latestNum) &&
                int.TryParse(currentParts[i], out int currentNum))
            {
                if (latestNum > currentNum) return true;
                if (currentNum > latestNum) return false;
            }

            if (latestParts[i].StartsWith("beta") && currentParts[i].StartsWith("alpha"))
                return true;

            if (latestParts[i].StartsWith("beta") && currentParts[i].StartsWith("beta"))
            {
                var latestBetaNum = ParseSuffixNumber(latestParts[i], "beta");
                var currentBetaNum = ParseSuffixNumber(currentParts[i], "beta");

                if (latestBetaNum > currentBetaNum) return true;
                if (latestBetaNum < currentBetaNum) return false;
            }

            if (latestParts[i].StartsWith("alpha") && currentParts[i].StartsWith("alpha"))
            {
                var latestAlphaNum = ParseSuffixNumber(latestParts[i], "alpha");
                var currentAlphaNum = ParseSuffixNumber(currentParts[i], "alpha");

                if (latestAlphaNum > currentAlphaNum) return true;
                if (latestAlphaNum < currentAlphaNum) return false;
            }
        }

        if (currentParts.Length > latestParts.Length &&
            (currentParts[latestParts.Length].StartsWith("alpha") || currentParts[latestParts.Length].StartsWith("beta")))
            return true;

        return false;
    }

    /// <summary>
    /// Strips build metadata (anything from a '+' onwards) from the version string, e.g. "1.2.3+304" becomes "1.2.3".
    /// </summary>
    public static string CleanVersion(string version)
    {
        var plusIndex = version.IndexOf('+');
        if (plusIndex > 0)
        {
            version = version.Substring(0, plusIndex);
        }

        return version;
    }

    /// <summary>
    /// Extracts a numeric suffix from a version part (e.g. beta14 → 14, alpha3 → 3) for comparison.
    /// </summary>
    private static int ParseSuffixNumber(string part, string prefix)
    {
        return int.TryParse(part.Replace(prefix, ""), out var result) ? result : 0;
    }
}
