/*
 * Notification naming an input device and the virtual key code pressed on it; every property must
 * be set when the object is created.
 */
namespace ValsaNia.Contracts.Infrastructure.Notifications;

public class SpecialInputDevicePressed: INotification
{
    public required string DeviceName { get; init; }

    public required uint VirtualKeyCode { get; init; }

    public required string DisplayName { get; init; }
}
