using ValsaNia.Contracts.Infrastructure.Notifications;

namespace ValsaNia.Contracts.Features.Settings.Notifications;

/// <summary>
/// Is send when a user setting changes.
/// </summary>
public class UserSettingChangedNotification(string name, string value) : INotification
{
    /// <summary>
    /// Gets the name of the user setting.
    /// </summary>
    public string Name => name;

    /// <summary>
    /// Gets the value of the user setting.
    /// </summary>
    public string Value => value;
}
