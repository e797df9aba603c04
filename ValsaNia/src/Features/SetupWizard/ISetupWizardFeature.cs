/*
 * Contracts for the setup wizard and its steps; each step is entered, must pass async validation
 * before leaving, then gets an async leave call.
 */
namespace ValsaNia.Features.SetupWizard;

public interface ISetupWizardFeature
{
    bool HasCompletedWizard();
    void ShowWizard();
    void ShowWizardWithoutOwner();
}

public interface IWizardStep
{
    string Title { get; }
    string Description { get; }
    string WelcomeStepDescription { get; }

    // Validation
    bool CanProceed { get; }

    // Step lifecycle
    void OnEnter();
    Task<bool> ValidateBeforeLeave();
    Task OnLeave();
}
