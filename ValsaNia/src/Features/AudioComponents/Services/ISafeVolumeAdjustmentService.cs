/*
 * Declares async volume changes for an audio component: relative by deltaDb, or absolute to db.
 */
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

interface ISafeVolumeAdjustmentService
{
    Task AdjustVolumeDb(IAudioComponent audioComponent, double deltaDb);
    Task SetVolumeDb(IAudioComponent audioComponent, double db);
}
