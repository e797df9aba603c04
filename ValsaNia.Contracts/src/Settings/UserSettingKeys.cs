using ValsaNia.Contracts.Features.AudioComponents;

namespace ValsaNia.Contracts.Features.Settings;

/// <summary>
/// Central registry for user setting names. Add new setting name constants here.
/// </summary>
public static class UserSettingKeys
{
    // ────────────────────────────────
    // General settings
    // ────────────────────────────────

    /// <summary>
    /// Indicates whether the setup wizard has been completed.
    /// </summary>
    public const string SetupWizardCompleted = "SetupWizardCompleted";

    // ────────────────────────────────
    // Favorite devices
    // ────────────────────────────────

    /// <summary>
    /// Represents the favorite devices setting key.
    /// </summary>
    public const string FavoriteDevices = "FavoriteDevices";

    /// <summary>
    /// Field names inside each stored favorite device entry under FavoriteDevices; renaming one
    /// orphans values already saved under the old name.
    /// </summary>
    public const string FavDev_Provider = "Provider";
    public const string FavDev_DisplayName = "DisplayName";
    public const string FavDev_DeviceCapabilities = "DeviceCapabilities";
    public const string FavDev_Brand = "Brand";
    public const string FavDev_Model = "Model";
    public const string FavDev_ProductImageData = "ProductImageData";
    public const string FavDev_Hostname = "Hostname";
    public const string FavDev_MacAddress = "MacAddress";
    public const string FavDev_VolumeStepDb = "VolumeStepDb";
    public const string FavDev_MaxVolume = "MaxVolume";

    /// <summary>
    /// Gets the selected audio component id for the given <see cref="AudioComponentType"/>.
    /// </summary>
    public static string SelectedAudioComponent(AudioComponentType role) =>
        $"{role}_Controller_AudioComponentId";

    // ────────────────────────────────
    // Preset settings
    // ────────────────────────────────

    /// <summary>
    /// Represents the presets setting key.
    /// </summary>
    public const string Presets = "Presets";

    /// <summary>
    /// Field names inside each stored preset under Presets. Action and trigger entries both use
    /// "Type", "Parameters" and "Value", so these keys are only unique within their own entry.
    /// </summary>
    public const string Preset_Name = "Name";
    public const string Preset_Actions = "Actions";
    public const string Preset_Action_Type = "Type";
    public const string Preset_Action_Order = "Order";
    public const string Preset_Action_Parameters = "Parameters";
    public const string Preset_Action_Parameter_Value = "Value";
    public const string Preset_Triggers = "Triggers";
    public const string Preset_Trigger_Type = "Type";
    public const string Preset_Trigger_Parameters = "Parameters";
    public const string Preset_Trigger_Parameter_Value = "Value";

    // ────────────────────────────────
    // Update Settings
    // ────────────────────────────────

    /// <summary>
    /// Represents the setting key for notifying about alpha release updates.
    /// </summary>
    public const string NotifyAlphaReleaseUpdateAvailable = "NotifyAlphaReleaseUpdateAvailable";

    /// <summary>
    /// Represents the setting key for notifying about beta release updates.
    /// </summary>
    public const string NotifyBetaReleaseUpdateAvailable = "NotifyBetaReleaseUpdateAvailable";

    /// <summary>
    /// Path of a downloaded installer awaiting installation after restart.
    /// </summary>
    public const string PendingUpdateInstallerPath = "PendingUpdateInstallerPath";

    // ────────────────────────────────
    // Dev Settings
    // ────────────────────────────────

    public const string ExtendedLogging = "ExtendedLogging";

    /// <summary>
    /// Overrides the backend URL.
    /// </summary>
    public const string BackendUrlOverride = "BackendUrlOverride";
}
