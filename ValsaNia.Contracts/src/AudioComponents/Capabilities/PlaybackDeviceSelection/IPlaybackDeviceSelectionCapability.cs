/*
 * Lists available playback devices and switches the active one by device id, returning an
 * OperationResult.
 */
namespace ValsaNia.Contracts.Features.AudioComponents.Capabilities.PlaybackDeviceSelection;

public interface IPlaybackDeviceSelectionCapability : ICapability
{
    Task<PlaybackDeviceInfo[]> GetAvailablePlaybackDevices();
    Task<OperationResult> SetActivePlaybackDevice(string deviceId);
}
