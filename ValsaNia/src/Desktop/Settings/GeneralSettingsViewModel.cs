/*
 * Backs the general settings page, where each property reads or writes a string through
 * IUserSettings; booleans are stored as "True" or "False" and the theme is stored by name. Theme
 * and animation choices are cached in fields and applied or announced through AppearanceChanged
 * only after a successful save. A failed save re-raises change notification so the bound control
 * shows the unchanged value. The open-at-login toggle uses a per-user login item helper and is
 * available only on macOS.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Styling;
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Desktop.Platform;

namespace ValsaNia.Desktop.Settings;

/// <summary>Login-item, playback and appearance general settings.</summary>
internal sealed class GeneralSettingsViewModel : SettingsViewModel
{
    private readonly MacLoginStartup startup = MacLoginStartup.ForCurrentUser();
    private readonly IUserSettings settings;
    private int themeIndex;
    private bool animationsEnabled;

    /// <summary>Raised after the chosen appearance is saved and applied.</summary>
    public event Action? AppearanceChanged;

    public string[] Themes { get; } = ["System", "Light", "Dark"];
    public GeneralSettingsViewModel(IUserSettings settings, Func<Task> openSetup)
    {
        this.settings = settings;
        OpenSetupWizard = Command(openSetup);
        // Unknown or missing names map to index 0, which is System; for example, a stored "Dark"
        // gives 2, which ApplyTheme turns into the Dark variant.
        themeIndex = settings.GetValue("Theme") switch
        {
            nameof(ThemeVariant.Light) => 1,
            nameof(ThemeVariant.Dark) => 2,
            _ => 0
        };
        // Animations default to on, and only the exact string "False" turns them off.
        animationsEnabled = settings.GetValue("ScreenAnimations") != "False";
        ApplyTheme();
    }

    public bool LoginStartupAvailable => OperatingSystem.IsMacOS();

    public bool OpenAtLogin
    {
        // Reports false on other platforms without querying the helper.
        get => LoginStartupAvailable && startup.Enabled;
        set
        {
            // On failure the error text becomes the message, and the change notification makes the
            // toggle read the real state again.
            try { startup.SetEnabled(value); Message = "Saved. This takes effect at your next login."; }
            catch (Exception error) { Message = error.Message; }
            Changed(nameof(OpenAtLogin));
        }
    }

    public bool StartMinimized
    {
        // Compared with "True", so a missing value reads as off.
        get => settings.GetValue("StartMinimized") == "True";
        set { Save("StartMinimized", value.ToString()); Changed(nameof(StartMinimized)); }
    }

    public bool StopPreviousPlayer
    {
        get => settings.GetValue("StopPlaybackOnPreviousPlayer") == "True";
        set { Save("StopPlaybackOnPreviousPlayer", value.ToString()); Changed(nameof(StopPreviousPlayer)); }
    }

    public bool ResumeNewPlayer
    {
        get => settings.GetValue("ResumePlaybackOnNewPlayer") == "True";
        set { Save("ResumePlaybackOnNewPlayer", value.ToString()); Changed(nameof(ResumeNewPlayer)); }
    }

    public int ThemeIndex
    {
        get => themeIndex;
        set
        {
            // Out-of-range or unchanged values are ignored. The index is also a position in
            // Themes, so the saved name is "System", "Light" or "Dark".
            if (value < 0 || value > 2 || value == themeIndex) return;
            // A failed save leaves themeIndex unchanged and notifies anyway, so the picker shows
            // the old choice again.
            if (!Save("Theme", Themes[value])) { Changed(nameof(ThemeIndex)); return; }
            themeIndex = value;
            ApplyTheme();
            Changed(nameof(ThemeIndex));
        }
    }

    public ICommand OpenSetupWizard { get; }
    public bool AnimationsEnabled
    {
        get => animationsEnabled;
        set
        {
            if (value == animationsEnabled) return;
            if (!Save("ScreenAnimations", value.ToString()))
            {
                Changed(nameof(AnimationsEnabled));
                return;
            }
            animationsEnabled = value;
            Changed(nameof(AnimationsEnabled));
            AppearanceChanged?.Invoke();
        }
    }

    /// <summary>
    /// Any exception from SetValue becomes a generic message, and false tells the caller not to
    /// change its cached state.
    /// </summary>
    private bool Save(string key, string value)
    {
        try
        {
            settings.SetValue(key, value);
            Message = "Saved";
            return true;
        }
        catch
        {
            Message = "The setting could not be saved. Check that your settings folder is writable.";
            return false;
        }
    }

    private void ApplyTheme()
    {
        // With no current Application nothing is applied, but AppearanceChanged is still raised.
        if (Application.Current is { } application)
        {
            application.RequestedThemeVariant = themeIndex switch
            {
                1 => Avalonia.Styling.ThemeVariant.Light,
                2 => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default
            };
        }
        AppearanceChanged?.Invoke();
    }
}
