/*
 * Turns launch at logon on or off for the current user through a value named after the application
 * under the per-user Run registry key.
 */
using Microsoft.Win32;
using System;

namespace ValsaNia.Features.ApplicationFeatures.Services;

internal class WindowsStartupService : IWindowsStartupService
{
	private const string RegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
	private const string ApplicationName = "ValsaNia";

	public bool IsStartupEnabled
	{
		get
		{
			using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, false);
			return key?.GetValue(ApplicationName) != null;
		}
	}

	public void SetStartupEnabled(bool enable)
	{
		// The key is opened writable; when it does not exist, the call changes nothing.
		using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, true);
		if (key == null)
		{
			return;
		}

		if (enable)
		{
			var exePath = Environment.ProcessPath;
			if (!string.IsNullOrEmpty(exePath))
			{
				// The path is quoted so that a path containing spaces is read as a single command.
				key.SetValue(ApplicationName, $"\"{exePath}\"");
			}
		}
		else
		{
			// Passing false suppresses the exception for a missing value, so disabling when
			// already disabled does not throw.
			key.DeleteValue(ApplicationName, false);
		}
	}
}
