/*
 * Formats a dotted version string as a label starting with "v". It keeps the major, minor and
 * patch parts and any suffix after a dash, and drops anything after "+".
 */
using System.Text;

namespace ValsaNia.Features.ApplicationUpdates.Services;

internal static class VersionPrinter
{
	public static string PrintVersion(string version)
	{
		var splitted = version.Split('.');

		if (splitted.Length < 2)
		{
			return $"v{version}";
		}

		var stringBuilder = new StringBuilder($"v{splitted[0]}.{splitted[1]}");

		if (splitted.Length < 3)
		{
			return stringBuilder.ToString();
		}

		var patch = splitted[2];

		if (patch.Contains('-'))
		{
			// For example, "1.2.3-beta+5" gives the patch "3-beta+5", which splits into "3",
			// "beta" and "5", so the result is "v1.2.3 beta".
			var splittedOnDash = patch.Split('-', '+');

            _ = stringBuilder.Append($".{splittedOnDash[0]} {splittedOnDash[1]}");
		}
		else
		{
			var splittedOnPlus = patch.Split('+');

            _ = stringBuilder.Append($".{splittedOnPlus[0]}");
		}

		return stringBuilder.ToString();
	}
}
