/*
 * Passes relative dB deltas and absolute dB targets straight to the volume adjustment coordinator
 * and returns its result unchanged.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

internal sealed class SafeVolumeAdjustmentService(
    IVolumeAdjustmentCoordinator volumeAdjustmentCoordinator) : ISafeVolumeAdjustmentService
{
    public Task<VolumeAdjustmentResult> AdjustVolumeDb(IAudioComponent audioComponent, double deltaDb)
        => volumeAdjustmentCoordinator.AdjustVolumeDb(audioComponent, deltaDb);

    public Task<VolumeAdjustmentResult> SetVolumeDb(IAudioComponent audioComponent, double db)
        => volumeAdjustmentCoordinator.SetVolumeDb(audioComponent, db);
}
