/*
 * Names the keys under which internal user settings are stored: window behaviour, theme, playback
 * handover between players, hotkeys, favourite devices and missing product information.
 */
namespace ValsaNia.Features.Settings
{
    internal static class InternalUserSettingKeys
    {
        internal const string StartMinimized = "StartMinimized";
        /// <summary>
        /// The tray feature hides the window instead of minimizing unless this value is exactly
        /// "False".
        /// </summary>
        internal const string MinimizeToTray = "MinimizeToTray";
        internal const string Theme = "Theme";
        internal const string StopPlaybackOnPreviousPlayer = "StopPlaybackOnPreviousPlayer";
        internal const string ResumePlaybackOnNewPlayer = "ResumePlaybackOnNewPlayer";
        internal const string LegacyFreeAcknowledgementShown = "LegacyFreeAcknowledgementShown";
        internal const string HotkeysPath = "Hotkeys";
        internal const string EnableHotkeys = "EnableHotkeys";
        internal const string HotkeyPrefix = "Hotkey_";
        internal const string FavoriteDevices = "FavoriteDevices";
        internal const string FavDev_ProductImageData = "ProductImageData";
        internal const string MissingProductInformationPath = "MissingProductInformation";
    }
}
