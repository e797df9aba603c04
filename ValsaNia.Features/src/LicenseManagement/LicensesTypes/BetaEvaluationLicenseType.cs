/*
 * Manages a local one-month evaluation that grants the same entitlements as the Advanced type,
 * offered only when the version parses to an alpha or beta channel. Refresh rebuilds the cached
 * license from the trial integrity store and reports whether a trial may start. GetCurrentLicense
 * serves that cache and calls Refresh again when it is first used, a minute old, expired, or when
 * the clock appears to have moved back more than a day. Start records a trial only after Refresh
 * allows it, then re-reads it. All three share the cached state under stateLock.
 */
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Features.LicenseManagement.Services;

namespace ValsaNia.Features.LicenseManagement.LicensesTypes;

/// <summary>
/// A strictly local, one-month Advanced-equivalent trial for Alpha and Beta builds only.
/// No credential or identity is supplied to any endpoint by this type.
/// </summary>
internal sealed class BetaEvaluationLicenseType : LicenseType
{
    public const string ShadowName = "BetaEvaluation";
    private readonly ISecretService secrets;
    private readonly TrialIntegrityService integrity;
    private readonly TimeProvider clock;
    private readonly AdvancedLicenseType advanced;
    /// <summary>
    /// Guards current, restored and both timestamps. Start and GetCurrentLicense call Refresh while
    /// holding it, which works because Monitor locks are re-entrant.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// lastObservedUtc is the latest UTC time seen so far and only moves forward, so a clock set
    /// back shows up as lastObservedUtc being ahead of now.
    /// </summary>
    private License? current; private bool restored; private DateTime lastCheckUtc; private DateTime lastObservedUtc;

    /// <summary>
    /// IsOffered is fixed here from the version string. The integrity service is given the secret
    /// and shadow stores and the name "beta-evaluation".
    /// </summary>
    public BetaEvaluationLicenseType(ISecretService secrets, ITrialShadow shadow, TimeProvider clock, AdvancedLicenseType advanced, string version)
    { this.secrets = secrets; this.clock = clock; this.advanced = advanced; integrity = new(secrets, shadow, clock, "beta-evaluation"); IsOffered = IsAlphaOrBeta(version); }

    public override Contracts.Features.Licensing.LicenseTypes Type => Contracts.Features.Licensing.LicenseTypes.BetaEvaluation;

    public override string DisplayName => "Advanced beta evaluation";

    public override bool RequiresRegularOnlineValidation => false;

    public bool IsOffered { get; }

    /// <summary>
    /// Delegates wholly to the Advanced type, so plugins see the Free and Standard types rather
    /// than BetaEvaluation.
    /// </summary>
    public override void ProvideEntitlements(List<Contracts.Features.Entitlement.Entitlement> entitlements, IPlugin[] plugins) => advanced.ProvideEntitlements(entitlements, plugins);

    /// <summary>
    /// Requires an end date. Example: one remaining day gives "day", and any other count, zero
    /// included, gives "days".
    /// </summary>
    public string GetStatusText(License license)
    { var days = TrialIntegrityService.CalculateDaysRemaining(license.EndDateUtc!.Value, clock.GetUtcNow().UtcDateTime); return $"Advanced beta evaluation, {days} {(days == 1 ? "day" : "days")} remaining"; }

    /// <summary>
    /// A FormatException from parsing yields false, so such builds never offer the evaluation.
    /// </summary>
    internal static bool IsAlphaOrBeta(string version)
    { try { var channel = SemanticReleaseVersion.Parse(version).Channel; return channel is "alpha" or "beta"; } catch (FormatException) { return false; } }

    /// <summary> Returns only a still-verified saved evaluation; nothing is started implicitly. </summary>
    public License? GetCurrentLicense()
    {
        lock (stateLock)
        {
            var now = clock.GetUtcNow().UtcDateTime;
            // Example: a check at 10:00 and now 10:00:30 with a future end skips Refresh. A clock
            // reading more than a day behind lastObservedUtc forces Refresh at once.
            if (!restored || now - lastCheckUtc >= TimeSpan.FromMinutes(1) || lastObservedUtc - now > TimeSpan.FromDays(1) || current?.EndDateUtc <= now) Refresh();
            if (now > lastObservedUtc) lastObservedUtc = now;
            // An end date equal to now counts as expired.
            return current?.EndDateUtc > now ? current : null;
        }
    }

    /// <summary> Revalidates local state and never performs network I/O. </summary>
    public BetaEvaluationAvailability Refresh()
    {
        lock (stateLock)
        {
        // The cache is cleared before any check, so every early return or caught exception leaves
        // no current license.
        restored = true; current = null; lastCheckUtc = clock.GetUtcNow().UtcDateTime; if (lastCheckUtc > lastObservedUtc) lastObservedUtc = lastCheckUtc;
        // Builds that do not offer the evaluation return an empty reason, and Start substitutes
        // its own message.
        if (!IsOffered) return new(false, "", null);
        try
        {
            // A previously activated paid license blocks the evaluation regardless of the trial
            // state.
            if (LicenseActivationHistory.HasActivatedLicense(secrets)) return new(false, "A paid licence has already been activated on this computer. The beta evaluation is for users who have not activated a paid licence.", null);
            var validation = integrity.Validate();
            // NotStarted is the only result that allows a start.
            if (validation == TrialValidationResult.NotStarted) return new(true, "", null);
            // A saved trial is accepted only if its end is exactly one calendar month after its
            // start. Example: a start of 31 Jan gives an end of 28 or 29 Feb through AddMonths.
            if (validation == TrialValidationResult.Valid && integrity.GetTrialStartUtc() is { } start && integrity.GetTrialEndUtc() is { } end && end == start.AddMonths(1))
            { current = new License(this, LicenseSource.BetaEvaluation, start, end, Environment.UserName); return new(false, $"Your Advanced beta evaluation is already active until {end.ToLocalTime():d}.", current); }
            // A Valid trial with mismatched dates, and any result other than Expired, gets the
            // unverifiable message.
            return validation == TrialValidationResult.Expired ? new(false, "The one-month beta evaluation has already been used on this computer and has expired.", null) : new(false, "The saved beta evaluation could not be verified. Check your computer’s date and time, or activate a licence key.", null);
        }
        catch (Exception) { return new(false, "The saved licence and evaluation history could not be checked. Check access to your local settings and try again.", null); }
        }
    }

    /// <summary> Starts the only beta evaluation allowed by this device and version after revalidation. </summary>
    public License Start()
    {
        lock (stateLock)
        {
        // Holding the lock keeps other threads from changing the trial between this check and the
        // record below.
        var availability = Refresh();
        if (!availability.CanStart) throw new InvalidOperationException(string.IsNullOrEmpty(availability.DisabledReason) ? "An Alpha or Beta build is required." : availability.DisabledReason);
        var start = clock.GetUtcNow().UtcDateTime;
        // The end is computed the same way Refresh checks it, so a correctly saved record
        // validates.
        integrity.RecordTrialStarted(start, start.AddMonths(1));
        // Re-reading through Refresh confirms that the record was saved and passes validation.
        // Otherwise the caller gets an exception instead of an unverified license.
        return Refresh().ActiveLicense ?? throw new InvalidOperationException("The beta evaluation could not be saved and verified.");
        }
    }
}
