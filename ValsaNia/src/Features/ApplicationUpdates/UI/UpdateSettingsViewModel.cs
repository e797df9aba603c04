/*
 * Binds the alpha and beta update-notification checkboxes to two user settings stored as the
 * strings "True" and "False". The constructor reads both settings and registers for setting-change
 * notifications. The property setters write back only when the value changes. Incoming
 * notifications update the fields through SetField without calling the setters, so a change made
 * elsewhere refreshes the bindings without being written back again.
 */
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Settings.Notifications;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Controls;

namespace ValsaNia.Features.ApplicationUpdates.UI;

internal class UpdateSettingsViewModel : BaseViewModel, INotificationListner<UserSettingChangedNotification>
{
    private readonly IUserSettings _userSettings;
    private bool _notifyAlphaReleases;
    private bool _notifyBetaReleases;

    public UpdateSettingsViewModel(IUserSettings userSettings, INotificationService notificationService)
    {
        _userSettings = userSettings;
        // Only the exact string "True" counts as on; null, missing or "true" all read as false.
        _notifyAlphaReleases = userSettings.GetValue("NotifyAlphaReleaseUpdateAvailable") == "True";
        _notifyBetaReleases = userSettings.GetValue("NotifyBetaReleaseUpdateAvailable") == "True";

        notificationService.RegisterListener(this, true);
    }

    public bool NotifyAlphaReleases
    {
        get => _notifyAlphaReleases;
        set
        {
            // The setting is written only when SetField reports a change, which avoids redundant
            // writes and notifications.
            if (SetField(ref _notifyAlphaReleases, value))
            {
                _userSettings.SetValue("NotifyAlphaReleaseUpdateAvailable", value ? "True" : "False");
            }
        }
    }

    public bool NotifyBetaReleases
    {
        get => _notifyBetaReleases;
        set
        {
            if (SetField(ref _notifyBetaReleases, value))
            {
                _userSettings.SetValue("NotifyBetaReleaseUpdateAvailable", value ? "True" : "False");
            }
        }
    }

    public Task HandleNotification(UserSettingChangedNotification notification)
    {
        switch (notification.Name)
        {
            case "NotifyAlphaReleaseUpdateAvailable":
                // The field is updated directly with the property's name, so the bindings refresh
                // but the setter, and with it SetValue, is not re-entered.
                SetField(ref _notifyAlphaReleases, notification.Value == "True", nameof(NotifyAlphaReleases));
                break;
            case "NotifyBetaReleaseUpdateAvailable":
                SetField(ref _notifyBetaReleases, notification.Value == "True", nameof(NotifyBetaReleases));
                break;
        }

        return Task.CompletedTask;
    }
}
