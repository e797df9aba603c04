/*
 * Passes license state, change notifications and license actions straight through to the license
 * management service, so the desktop UI has one object to bind to. This wrapper keeps no state of
 * its own.
 */
using ValsaNia.Features.LicenseManagement.Services;

namespace ValsaNia.Desktop.Platform;

internal sealed class DesktopLicenseProvider(ILicenseManagementService licenses)
{
    public string Status => licenses.Status;
    public string Message => licenses.Message;
    public string? KeyHint => licenses.KeyHint;
    public bool Busy => licenses.Busy;
    public bool HasActivation => licenses.HasActivation;
    public bool CanStartTrial => licenses.CanStartTrial;
    public bool OffersBetaEvaluation => licenses.OffersBetaEvaluation;
    public bool CanStartBetaEvaluation => licenses.CanStartBetaEvaluation;
    public string? TrialDisabledReason => licenses.TrialDisabledReason;
    public string? BetaEvaluationDisabledReason => licenses.BetaEvaluationDisabledReason;
    /// <summary>
    /// Handlers attach directly to the service's Changed event. They stay attached to the service
    /// until they are removed through this property.
    /// </summary>
    public event Action? Changed { add => licenses.Changed += value; remove => licenses.Changed -= value; }
    /// <summary>
    /// The cast requires the service to also implement ICurrentLicenseProvider; if it does not,
    /// this throws InvalidCastException.
    /// </summary>
    public ValsaNia.Features.LicenseManagement.License? GetCurrentLicense() => ((ICurrentLicenseProvider)licenses).GetCurrentLicense();
    public Task RestoreAsync() => licenses.RestoreAsync();
    public Task StartTrialAsync() => licenses.StartTrialAsync();
    public Task StartBetaEvaluationAsync() => licenses.StartBetaEvaluationAsync();
    public Task ActivateAsync(string key) => licenses.ActivateAsync(key);
    public Task DeactivateAsync() => licenses.DeactivateAsync();
    public void StartMonitoring() => licenses.StartMonitoring();
}
