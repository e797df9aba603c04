/*
 * Central license service: reports status, message, key hint and busy state, says whether a trial
 * or beta evaluation can start and why not, and runs restore, trial start, activation,
 * deactivation and verification of license keys. It also builds the free, trial and beta licenses
 * and reports trial history and days remaining.
 */
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;

namespace ValsaNia.Features.LicenseManagement.Services;

/// <summary>
/// Inherits GetCurrentLicense, so one implementation also serves code that only needs the current
/// license.
/// </summary>
internal interface ILicenseManagementService : ICurrentLicenseProvider
{
    /// <summary>
    /// The event carries no payload, so subscribers must re-read properties such as Status, Message
    /// and Busy after it fires.
    /// </summary>
    event Action Changed;
    string Status { get; }
    string Message { get; }
    string KeyHint { get; }
    bool Busy { get; }
    bool HasActivation { get; }
    bool CanStartTrial { get; }
    bool CanStartBetaEvaluation { get; }
    string TrialDisabledReason { get; }
    string BetaEvaluationDisabledReason { get; }
    Task RestoreAsync();
    Task StartTrialAsync();
    Task StartBetaEvaluationAsync();
    Task ActivateAsync(string key);
    Task DeactivateAsync();
    void StartMonitoring();
    string? GetStoredLicenseKey();
    Task<LemonSqueezyLicenseKeyValidationResult> ValidateLicenseKeyAsync(string key);
    Task<License> ActivateLicenseKeyAsync(string key);
    Task DeactivateLicenseAsync();
    string GetLicenseStatusText();
    Task SetCurrentLicense(License license);
    void ClearCurrentLicense();
    License CreateLegacyFreeLicense();
    License CreateEssentialsTrialLicense();
    bool OffersBetaEvaluation { get; }
    bool HasUnavailableBetaEvaluation { get; }
    BetaEvaluationAvailability GetBetaEvaluationAvailability();
    License CreateBetaEvaluationLicense();
    string? GetTrialUnavailableReason();
    bool HasTrialEverBeenStarted();
    int GetTrialDaysRemaining();

    void ResetTrialStateForTesting();
    Task<bool> ExpireTrialForTesting();

    Task<LemonSqueezyLicenseVerificationResult> VerifyActivatedLicenseAsync();
}
