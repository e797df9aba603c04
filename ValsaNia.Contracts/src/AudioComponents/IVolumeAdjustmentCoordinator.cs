namespace ValsaNia.Contracts.Features.AudioComponents;

/// <summary>
/// Sets a relative or absolute volume target against one amplifier.
/// </summary>
public interface IVolumeAdjustmentCoordinator
{
    /// <summary>
    /// Relative change in decibels against one amplifier.
    /// </summary>
    Task<VolumeAdjustmentResult> AdjustVolumeDb(IAudioComponent audioComponent, double deltaDb);
    /// <summary>
    /// Absolute target in decibels; the outcome reports whether it was applied, clamped, merged or
    /// refused.
    /// </summary>
    Task<VolumeAdjustmentResult> SetVolumeDb(IAudioComponent audioComponent, double db);
}
