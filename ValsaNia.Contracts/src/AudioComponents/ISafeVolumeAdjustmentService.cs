/*
 * Adjusts volume by a dB delta or sets an absolute dB level, reporting a VolumeAdjustmentResult.
 */
namespace ValsaNia.Contracts.Features.AudioComponents;

public interface ISafeVolumeAdjustmentService
{
    Task<VolumeAdjustmentResult> AdjustVolumeDb(IAudioComponent audioComponent, double deltaDb);
    Task<VolumeAdjustmentResult> SetVolumeDb(IAudioComponent audioComponent, double db);
}
