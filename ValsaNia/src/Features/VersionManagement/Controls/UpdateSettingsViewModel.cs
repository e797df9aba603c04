/*
 * Exposes two flags, for alpha and beta release notifications, backed by user settings stored as
 * the strings "True" and "False". Both are read once in the constructor. Each setter writes back
 * to settings only when SetField reports that the value changed.
 */
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Controls;

namespace ValsaNia.Features.VersionManagement.Controls;

internal class UpdateSettingsViewModel : BaseViewModel
{
    private readonly IUserSettings _userSettings;
    private bool _notifyAlphaReleases;
    private bool _notifyBetaReleases;

    public UpdateSettingsViewModel(IUserSettings userSettings)
    {
        _userSettings = userSettings;

        // The comparison is exact, so a missing value, "true" or any other text reads as false.
        _notifyAlphaReleases = _userSettings.GetValue("NotifyAlphaReleaseUpdateAvailable") == "True";
        _notifyBetaReleases = _userSettings.GetValue("NotifyBetaReleaseUpdateAvailable") == "True";
    }

    public bool NotifyAlphaReleases
    {
        get => _notifyAlphaReleases;
        set
        {
            if (SetField(ref _notifyAlphaReleases, value))
            {
                // Writes the same "True"/"False" spelling the constructor compares against, so a
                // saved value reloads unchanged.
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
}
