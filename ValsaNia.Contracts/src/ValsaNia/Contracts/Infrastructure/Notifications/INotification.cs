/*
 * Empty base class that notification types such as SpecialInputDevicePressed derive from.
 */
namespace ValsaNia.Contracts.Infrastructure.Notifications;

public class INotification;
