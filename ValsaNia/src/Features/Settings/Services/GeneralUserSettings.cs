/*
 * Exposes two user settings, the extended-logging flag and the theme, read from a lazily resolved
 * settings store and cached in nullable fields. Each getter parses the stored string once and
 * keeps the result until a setting-change notification clears both caches. Setting the theme
 * writes its name to the store and updates the cache directly.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Settings.Notifications;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Contracts.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Settings.Services;

internal class GeneralUserSettings : IGeneralUserSettings, INotificationListner<UserSettingChangedNotification>
{
    /// <summary>
    /// Resolved on first access rather than during construction.
    /// </summary>
    private readonly Lazy<IUserSettings> _userSettings;
    private bool? _extendedLoggingEnabled;
    private ThemeMode? _theme;

    public GeneralUserSettings(IServiceProvider serviceProvider)
    {
        _userSettings = new Lazy<IUserSettings>(
            () => serviceProvider.GetRequiredService<IUserSettings>());

        serviceProvider.GetRequiredService<INotificationService>()
            .RegisterListener(this, false);
    }

    public bool ExtendedLoggingEnabled => GetExtendedLoggingEnabled();

    public ThemeMode Theme
    {
        get => GetTheme();
        set
        {
            _userSettings.Value.SetValue("Theme", value.ToString());
            _theme = value;
        }
    }

    public Task HandleNotification(UserSettingChangedNotification notification)
    {
        // Any setting change clears both caches, so the next read goes back to the store.
        _extendedLoggingEnabled = null;
        _theme = null;
        return Task.CompletedTask;
    }

    private bool GetExtendedLoggingEnabled()
    {
        // Only a case-insensitive "True" counts as enabled; a missing value or any other text
        // gives false.
        _extendedLoggingEnabled ??= string.Equals(
            _userSettings.Value.GetValue("ExtendedLogging"),
            "True",
            StringComparison.OrdinalIgnoreCase);

        return _extendedLoggingEnabled.Value;
    }

    private ThemeMode GetTheme()
    {
        // Unparsable or missing text, or a number naming no defined member, falls back to Light;
        // for example "42" parses but fails IsDefined, while "light" matches case-insensitively.
        _theme ??= Enum.TryParse<ThemeMode>(_userSettings.Value.GetValue("Theme"), true, out var theme)
                   && Enum.IsDefined(theme)
            ? theme
            : ThemeMode.Light;

        return _theme.Value;
    }
}
