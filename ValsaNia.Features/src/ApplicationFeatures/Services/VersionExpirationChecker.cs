namespace ValsaNia.Features.ApplicationFeatures.Services;

/// <summary>
/// Evaluates whether the application version has reached its calculated
/// expiration point.
/// </summary>
internal class VersionExpirationChecker : IVersionExpirationChecker
{
	private readonly IVersionExpirationService versionExpirationService;
	private readonly TimeProvider clock;

	/// <summary>
	/// Initializes a new instance of the <see cref="VersionExpirationChecker"/>
	/// class.
	/// </summary>
	/// <param name="versionExpirationService">Service exposing expiration data.</param>
	/// <param name="clock">Time source used to determine the current date.</param>
	public VersionExpirationChecker(
		IVersionExpirationService versionExpirationService,
		TimeProvider clock
	)
	{
		this.versionExpirationService = versionExpirationService;
		this.clock = clock;
	}

	/// <summary>
	/// Checks whether the application version has expired.
	/// </summary>
	/// <returns>
	/// The expiration check result. Versions without an expiration date are
	/// considered unexpired.
	/// </returns>
	public VersionExpirationResult Check()
	{
		if (!this.versionExpirationService.ExpirationDateUtc.HasValue)
		{
			return VersionExpirationResult.NotExpired;
		}

		// Expiry is inclusive: the version counts as expired from the exact expiration instant
		// onward.
		if (this.versionExpirationService.ExpirationDateUtc.Value >
			this.clock.GetUtcNow().UtcDateTime)
		{
			return VersionExpirationResult.NotExpired;
		}

		return VersionExpirationResult.Expired;
	}
}
