/*
 * Lists the connection states a device selector can show.
 */
namespace ValsaNia.Presentation.ControlCards;

public enum DeviceSelectorStatus {
	Disconnected,
	Connecting,
	Connected,
	Standby,
	Unavailable,
}
