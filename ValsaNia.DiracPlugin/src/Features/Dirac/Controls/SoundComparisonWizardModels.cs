/*
 * Names what a sound comparison can compare and the steps of its wizard.
 */
namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public enum SoundComparisonMode
{
    DiracProfiles,
    Presets,
    SoundControls
}

public enum SoundComparisonWizardStep
{
    Mode,
    Settings,
    Options,
    Passage,
    Listen
}
