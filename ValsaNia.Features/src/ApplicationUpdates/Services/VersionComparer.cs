namespace ValsaNia.Features.ApplicationUpdates.Services;

/// <summary>
/// Provides utility methods for comparing semantic version strings.
/// </summary>
/// <remarks>
/// This class is intended for use in application update scenarios where
/// semantic versioning is required. It supports the standard major.minor.patch
/// format and is not suitable for versions that do not follow semantic
/// versioning conventions. All methods are static and thread-safe.
/// </remarks>
public static class VersionComparer
{
	/// <summary>
	/// Returns true if the latest version is newer than the current version, 
	/// using semantic versioning (major.minor.buildNumber).
	/// </summary>
	/// <param name="latestVersion">The latest semantic version to compare.</param>
	/// <param name="currentVersion">The current version to compare against.</param>
	/// <returns>True if the latest version is newer; otherwise, false.</returns>
	public static bool IsNewerVersion(string latestVersion, string currentVersion)
	{
		// Remove any metadata tag such as "+CI1"
		string cleanedLatest = CleanVersion(latestVersion).ToLower();
		string cleanedCurrent = CleanVersion(currentVersion).ToLower();

		string[] latestParts = cleanedLatest.Split(['.', '-']);
		string[] currentParts = cleanedCurrent.Split(['.', '-']);

		// A three-part latest version counts as newer than a current version that begins with it
		// and has extra parts. For example, 1.2.0 is newer than 1.2.0-beta1. The prefix test compares
		// the first three cleaned parts.
		if (latestParts.Length == 3 && currentParts.Length > 3 && string.Join('.', currentParts[..3]) == string.Join('.', latestParts))
		{
			return true;
		}

		for (int i = 0; i < Math.Min(latestParts.Length, currentParts.Length); i++)
		{
			// Pairs that are not both numeric fall through to the alpha and beta checks below. Any
			// other pair is treated as equal and the loop moves on.
			if (int.TryParse(latestParts[i], out int latestNum) && int.TryParse(currentParts[i], out int currentNum))
			{
				if (latestNum > currentNum) return true;
				if (currentNum > latestNum) return false;
			}

			// Only beta over alpha is decided here. An alpha latest against a beta current ends up
			// returning false only through the final fallback.
			if (latestParts[i].StartsWith("beta") && currentParts[i].StartsWith("alpha"))
			{
				return true;
			}

			if (latestParts[i].StartsWith("beta") && currentParts[i].StartsWith("beta"))
			{
				int latestBeta = ParseSuffixNumber(latestParts[i], "beta");
				int currentBeta = ParseSuffixNumber(currentParts[i], "beta");

				if (latestBeta > currentBeta) return true;
				if (latestBeta < currentBeta) return false;
			}

			if (latestParts[i].StartsWith("alpha") && currentParts[i].StartsWith("alpha"))
			{
				int latestAlpha = ParseSuffixNumber(latestParts[i], "alpha");
				int currentAlpha = ParseSuffixNumber(currentParts[i], "alpha");

				if (latestAlpha > currentAlpha) return true;
				if (latestAlpha < currentAlpha) return false;
			}
		}

		// Equal versions, and versions that differ only in parts beyond the shorter list, are not
		// reported as newer.
		return false;
	}

	/// <summary>
	/// Cleans the specified version string by removing any metadata following a plus sign (+).
	/// </summary>
	/// <param name="version">The version string to clean.</param>
	/// <returns>The version string without any metadata suffix.</returns>
	public static string CleanVersion(string version)
	{
		int plusIndex = version.IndexOf('+');
		// A leading plus sign (index 0) is kept, so "+x" is returned unchanged.
		if (plusIndex > 0)
		{
			version = version[..plusIndex];
		}
		return version;
	}

	private static int ParseSuffixNumber(string part, string prefix)
	{
		// Removes every occurrence of the prefix, so beta2 gives 2, while a bare beta or an
		// unparsable rest gives 0.
		return int.TryParse(part.Replace(prefix, ""), out int num) ? num : 0;
	}
}
