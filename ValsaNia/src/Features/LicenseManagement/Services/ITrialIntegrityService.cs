/*
 * Contract for a trial period: recording its start with an end time, judging it valid, not
 * started, expired or tampered, reporting remaining days, and resetting or preparing test state.
 */
namespace ValsaNia.Features.LicenseManagement.Services
{
    internal enum TrialValidationResult
    {
        Valid,
        NotStarted,
        Expired,
        Tampered
    }

    internal interface ITrialIntegrityService
    {
        bool HasTrialEverBeenStarted();
        void RecordTrialStarted(DateTime endUtc);
        TrialValidationResult Validate();
        int GetDaysRemaining();
        DateTime? GetTrialEndUtc();
        void ResetTrialState();
        void SetExpiredTrialForTesting(DateTime startUtc, DateTime endUtc);
    }
}
