/*
 * Backs the general settings panel with bindable properties whose setters save each change at
 * once. Starting with Windows and the theme go through their own services, while the other four
 * flags are stored as "True" or "False" strings in user settings. The constructor reads the
 * current state once. Each setter acts only when SetField reports a change, so assigning the same
 * value again writes nothing.
 */
using System.Windows.Input;

using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Contracts.Features.Theming;
using ValsaNia.Controls;
using ValsaNia.Features.ApplicationFeatures.Services;

namespace ValsaNia.Features.ApplicationFeatures.UI
{
	internal class GeneralSettingsUserControlViewModel : BaseViewModel
	{
		private readonly IUserSettings _userSettings;
		private readonly IWindowsStartupService _windowsStartupService;
		private readonly IThemeService _themeService;
		private bool _startWithWindows;
		private bool _startMinimized;
		private bool _minimizeToTray;
		private bool _stopPlaybackOnPreviousPlayer;
		private bool _resumePlaybackOnNewPlayer;
		private ThemeMode _selectedTheme;

		public GeneralSettingsUserControlViewModel(
			IUserSettings userSettings,
			IWindowsStartupService windowsStartupService,
			IThemeService themeService)
		{
			_userSettings = userSettings;
			_windowsStartupService = windowsStartupService;
			_themeService = themeService;

			_startWithWindows = _windowsStartupService.IsStartupEnabled;
			// StartMinimized is off unless stored as exactly "True", while MinimizeToTray is on
			// unless stored as exactly "False", so a missing or null value turns tray minimizing
			// on.
			_startMinimized = GetSetting("StartMinimized") == "True";
			_minimizeToTray = GetSetting("MinimizeToTray") != "False";
			_stopPlaybackOnPreviousPlayer = GetSetting("StopPlaybackOnPreviousPlayer") == "True";
			_resumePlaybackOnNewPlayer = GetSetting("ResumePlaybackOnNewPlayer") == "True";
			_selectedTheme = _themeService.CurrentTheme;
		}

		public ThemeMode SelectedTheme
		{
			get => _selectedTheme;
			set
			{
				if (SetField(ref _selectedTheme, value))
				{
					try
					{
						// Shows a wait cursor while the theme is applied, and the finally block
						// restores the default cursor even if SetTheme throws.
						Mouse.OverrideCursor = Cursors.Wait;
						_themeService.SetTheme(value);
					}
					finally
					{
						Mouse.OverrideCursor = null;
					}
				}
			}
		}

		public bool StartWithWindows
		{
			get => _startWithWindows;
			set
			{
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
					// Stored as literal text to match the exact string comparisons the constructor
					// uses when it reads the value back.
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

		/// <summary>
		/// Returns the raw stored string, which callers compare case-sensitively against "True" or
		/// "False".
		/// </summary>
		private string GetSetting(string key)
		{
			return _userSettings.GetValue(key);
		}

		private void SaveSetting(string key, string value)
		{
			_userSettings.SetValue(key, value);
		}
	}
}
