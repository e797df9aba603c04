namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels;

/// <summary>Steps of the device auto-detection wizard.</summary>
public enum AutoDetectWizardStep
{
    /// <summary>
    /// Declared in the order the wizard runs: detect devices, let the user select, then add them.
    /// </summary>
    Detecting,
    Selecting,
    Adding
}
