/*
 * Reads dB bounds, the minimum step and the current Volume; adjusts by a dB delta under an
 * optional maximum, and toggles mute.
 */
using System.Threading.Tasks;

namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.VolumeControl;

public interface IVolumeControlCapability : ICapability
{
    double MinDecibel { get; }
    double MaxDecibel { get; }
    Task<double> GetMinimumVolumeStepDb();
    Task<Volume> GetVolume();
    Task<int?> AdjustVolumeDb(double deltaDb, double? maximumVolumeDb);
    Task ToggleMute();
}
