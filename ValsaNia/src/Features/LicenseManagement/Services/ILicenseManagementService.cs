/*
 * Reads, sets and clears the current license, creates free and trial licenses, reports trial state
 * and days left, resets or expires a trial for testing, and verifies an activated license with a
 * result that may be null.
 */
using System.Threading.Tasks;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

namespace ValsaNia.Features.LicenseManagement.Services;

internal interface ILicenseManagementService
{
    string GetLicenseStatusText();

    License GetCurrentLicense();
    
    Task SetCurrentLicense(License license);
    
    void ClearCurrentLicense();
    
    License CreateLegacyFreeLicense();
    
    License CreateEssentialsTrialLicense();
    
    bool HasTrialEverBeenStarted();
    
    int GetTrialDaysRemaining();
    
    void ResetTrialStateForTesting();
    
    Task<bool> ExpireTrialForTesting();

    Task<LemonSqueezyLicenseVerificationResult?> VerifyActivatedLicenseAsync();
}
