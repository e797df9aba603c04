using ValsaNia.Features.ApplicationUpdates.Services;

namespace ValsaNia.Features.ApplicationFeatures.Services;

/// <summary>
/// Provides version expiration information based on the application's
/// semantic version and build date.
/// </summary>
internal sealed class VersionExpirationService : IVersionExpirationService
{
	/// <summary>
	/// Gets the expiration date in UTC.
	/// </summary>
	public DateTime? ExpirationDateUtc { get; }

	/// <summary>
	/// Initializes a new instance of the <see cref="VersionExpirationService"/>
	/// class.
	/// </summary>
	/// <param name="version">
	/// The application's semantic release version.
	/// </param>
	/// <param name="buildDate">
	/// The build date expected to use ISO-8601 date format, for example
	/// "2026-04-01".
	/// </param>
	/// <remarks>
	/// Stable releases expire twelve months after <paramref name="buildDate"/>.
	/// Prereleases expire three months after <paramref name="buildDate"/>.
	/// </remarks>
	public VersionExpirationService(string version, string buildDate)
	{
		// The exact format rejects any other layout with a FormatException. The two styles give a
		// UTC midnight value with no local offset.
		DateTime buildDateUtc = DateTime.ParseExact(
			buildDate,
			"yyyy-MM-dd",
			System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

		// An invalid version throws here, so construction fails before any date is stored.
		bool isPrerelease = SemanticReleaseVersion.Parse(version).IsPrerelease;
		// A prerelease built on 2026-04-01 expires on 2026-07-01, and a stable one on 2027-04-01.
		this.ExpirationDateUtc = buildDateUtc.AddMonths(isPrerelease ? 3 : 12);
	}
}
