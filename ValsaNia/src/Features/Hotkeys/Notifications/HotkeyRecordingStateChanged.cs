/*
 * Notification reporting whether hotkey recording started or stopped; IsRecording must be set at
 * creation.
 */
using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Features.Hotkeys.Notifications;

public class HotkeyRecordingStateChanged : INotification
{
	public required bool IsRecording { get; init; }
}
