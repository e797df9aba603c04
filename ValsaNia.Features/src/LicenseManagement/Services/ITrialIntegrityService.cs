/*
 * Records a trial's UTC end, reports days remaining and end date, and validates the trial's state.
 */
namespace ValsaNia.Features.LicenseManagement.Services;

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
