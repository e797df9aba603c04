/*
 * Backs the general settings page with a view model that reads its initial values from user
 * settings, the Windows startup service and the theme service. Each property setter persists or
 * applies its value only when SetField returns true, which keeps repeated assignments of the same
 * value from calling the services. Booleans are stored as "True" or "False" strings, and theme
 * changes are applied under a wait cursor.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Theming;

namespace ValsaNia.Features.ApplicationFeatures.Controls;

public partial class GeneralSettingsUserControl : UserControl
{
    public GeneralSettingsUserControl()
    {
        InitializeComponent();
    }
}

internal class GeneralSettingsUserControlViewModel : ValsaNia.Controls.BaseViewModel
{
    private readonly IUserSettings _userSettings;
    private readonly ValsaNia.Features.ApplicationFeatures.Services.IWindowsStartupService _windowsStartupService;
    private readonly IThemeService _themeService;
    private bool _startWithWindows;
    private bool _startMinimized;
    private bool _minimizeToTray;
    private bool _stopPlaybackOnPreviousPlayer;
    private bool _resumePlaybackOnNewPlayer;
    private ThemeMode _selectedTheme;

    public GeneralSettingsUserControlViewModel(IUserSettings userSettings,
        ValsaNia.Features.ApplicationFeatures.Services.IWindowsStartupService windowsStartupService,
        IThemeService themeService)
    {
        _userSettings = userSettings;
        _windowsStartupService = windowsStartupService;
        _themeService = themeService;

        // Startup state is read from the startup service rather than from user settings, and
        // changes are written back through that same service.
        _startWithWindows = _windowsStartupService.IsStartupEnabled;
        _startMinimized = GetSetting("StartMinimized") == "True";
        // MinimizeToTray is on unless the stored value is exactly "False", while the other flags
        // are off unless it is exactly "True". The comparisons are case-sensitive, so a stored
        // "true" reads as off for StartMinimized.
        _minimizeToTray = GetSetting("MinimizeToTray") != "False";
        _stopPlaybackOnPreviousPlayer = GetSetting("StopPlaybackOnPreviousPlayer") == "True";
        _resumePlaybackOnNewPlayer = GetSetting("ResumePlaybackOnNewPlayer") == "True";
        _selectedTheme = _themeService.CurrentTheme;

        // Parameters that are not a ThemeMode are ignored; a matching one goes through the
        // SelectedTheme setter so the theme is actually applied.
        this.SelectThemeCommand = new ValsaNia.Utilities.RelayCommand(parameter =>
        {
            if (parameter is ThemeMode mode)
            {
                SelectedTheme = mode;
            }
        });
    }

    /// <summary>
    /// Built once per instance, with one entry for each ThemeMode member in the order
    /// Enum.GetValues returns them.
    /// </summary>
    public IReadOnlyList<ThemeMode> AvailableThemes { get; } =
        Enum.GetValues(typeof(ThemeMode)).Cast<ThemeMode>().ToList();

    public ICommand SelectThemeCommand { get; }

    public ThemeMode SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            // When SetField returns false, the setter stops before reapplying the theme.
            if (!SetField(ref _selectedTheme, value))
            {
                return;
            }

            try
            {
                // The wait cursor covers the synchronous SetTheme call, and the finally block
                // clears the override even if SetTheme throws.
                Mouse.OverrideCursor = Cursors.Wait;
                _themeService.SetTheme(value);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // The startup service is called only when SetField returns true, so assigning the
            // current value again changes nothing.
            if (SetField(ref _startWithWindows, value))
            {
                _windowsStartupService.SetStartupEnabled(value);
            }
        }
    }

    public bool StartMinimized
    {
        get => _startMinimized;
        set
        {
            if (SetField(ref _startMinimized, value))
            {
                // These strings match the exact comparisons the constructor uses when it reads the
                // settings back.
                SaveSetting("StartMinimized", value ? "True" : "False");
            }
        }
    }

    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set
        {
            if (SetField(ref _minimizeToTray, value))
            {
                SaveSetting("MinimizeToTray", value ? "True" : "False");
            }
        }
    }

    public bool StopPlaybackOnPreviousPlayer
    {
        get => _stopPlaybackOnPreviousPlayer;
        set
        {
            if (SetField(ref _stopPlaybackOnPreviousPlayer, value))
            {
                SaveSetting("StopPlaybackOnPreviousPlayer", value ? "True" : "False");
            }
        }
    }

    public bool ResumePlaybackOnNewPlayer
    {
        get => _resumePlaybackOnNewPlayer;
        set
        {
            if (SetField(ref _resumePlaybackOnNewPlayer, value))
            {
                SaveSetting("ResumePlaybackOnNewPlayer", value ? "True" : "False");
            }
        }
    }

    private string? GetSetting(string key) => _userSettings.GetValue(key);

    private void SaveSetting(string key, string? value) => _userSettings.SetValue(key, value);
}
