/*
 * Enumerates the sound comparison wizard's steps and the kinds of comparison.
 */
namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

public enum SoundComparisonWizardStep
{
    Mode, Settings, Options, Passage, Listen
}

public enum SoundComparisonMode
{
    DiracProfiles, Presets, SoundControls
}
