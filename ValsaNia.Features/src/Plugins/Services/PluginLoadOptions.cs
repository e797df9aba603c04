/*
 * Holds where plugins live, which subdirectory names are allowed, and the target platform. The
 * plugins path is made absolute when the options are constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValsaNia.Contracts.Infrastructure.Plugins;

namespace ValsaNia.Features.Plugins.Services;

public sealed class PluginLoadOptions
{
	private readonly HashSet<string>? _supportedDirectories;

	public string PluginsDirectory { get; }

	/// <summary>
	/// Defaults to Mac on macOS and to Windows on every other system.
	/// </summary>
	public ApplicationPlatform Platform { get; init; } =
		OperatingSystem.IsMacOS() ? ApplicationPlatform.Mac : ApplicationPlatform.Windows;

	public PluginLoadOptions(string pluginsDirectory,
		IEnumerable<string>? supportedDirectories = null)
	{
		PluginsDirectory = Path.GetFullPath(pluginsDirectory);
		_supportedDirectories = supportedDirectories == null
			? null
			: new HashSet<string>(supportedDirectories, StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A null list accepts every name, and matching ignores case, so "Audio" and "audio" both pass.
	/// </summary>
	public bool Supports(string directoryName)
	{
		return _supportedDirectories == null || _supportedDirectories.Contains(directoryName);
	}
}
