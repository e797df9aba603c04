using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Features.AudioComponents.Services;

/// <summary>
/// Cycles which controller is active for a single component type.
/// </summary>
internal interface IAudioComponentControllerRotator
{
    /// <summary>
    /// Runs the rotation algorithm for a single device type asynchronously.
    /// This method contains all the rotation logic and error handling.
    /// </summary>
    /// <param name="componentType">The type of device to rotate</param>
    /// <param name="direction">Direction to rotate (Up or Down)</param>
    public Task RotateControllersAsync(AudioComponentType componentType, SelectionDirection direction);
}

/// <summary>
/// Specifies the direction of device rotation.
/// </summary>
public enum SelectionDirection
{
    /// <summary>
    /// Rotate to the next device.
    /// </summary>
    Up,

    /// <summary>
    /// Rotate to the previous device.
    /// </summary>
    Down
}
