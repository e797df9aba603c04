/*
 * Blocks both control and selection of every audio component while the license service reports an
 * unavailable beta evaluation, and asks for neither a known playback state nor a minimum volume
 * step.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.LicenseManagement.Services;

internal sealed class BetaEvaluationControlGuard(ILicenseManagementService licenses) : IAudioComponentControlGuard
{
    public bool CanControl(string componentId) => !licenses.HasUnavailableBetaEvaluation;

    public bool CanSelect(AudioComponentRegistration registration) => !licenses.HasUnavailableBetaEvaluation;

    public bool RequiresKnownPlaybackState => false;

    public bool EnforceMinimumVolumeStep => false;
}
