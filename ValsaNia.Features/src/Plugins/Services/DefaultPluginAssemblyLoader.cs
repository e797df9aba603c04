/*
 * Loads plugin assemblies into the default load context and lets that context find their
 * dependencies in registered plugin directories. The constructor hooks the default context's
 * managed and native resolving events, and Dispose unhooks them. Resolution through the list built
 * by AddPluginDirectory therefore works from construction until disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace ValsaNia.Features.Plugins.Services;

public class DefaultPluginAssemblyLoader : IPluginAssemblyLoader, IDisposable
{
	private readonly List<string> _directories = new();

	public DefaultPluginAssemblyLoader()
	{
		AssemblyLoadContext.Default.Resolving += Resolve;
		AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolveNative;
	}

	/// <summary>
	/// Paths are stored fully qualified and once each, and ResolveAssembly probes them in the order
	/// they were added.
	/// </summary>
	public void AddPluginDirectory(string directory)
	{
		var fullPath = Path.GetFullPath(directory);
		if (!_directories.Contains(fullPath))
		{
			_directories.Add(fullPath);
		}
	}

	public Assembly LoadAssembly(string path)
	{
		return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
	}

	protected Assembly? ResolveAssembly(AssemblyName name)
	{
		if (name.Name == null)
		{
			return null;
		}

		// An assembly already in the default context that satisfies the reference wins over any
		// file on disk.
		var alreadyLoaded = AssemblyLoadContext.Default.Assemblies
			.FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(a.GetName(), name));
		if (alreadyLoaded != null)
		{
			return alreadyLoaded;
		}

		foreach (var directory in _directories)
		{
			var candidate = Path.Combine(directory, name.Name + ".dll");
			if (System.IO.File.Exists(candidate))
			{
				// A file that fails to load is skipped and the next directory is tried. Returning
				// null lets the runtime's normal load failure follow.
				try
				{
					return LoadAssembly(candidate);
				}
				catch (FileLoadException)
				{
				}
				catch (BadImageFormatException)
				{
				}
			}
		}

		return null;
	}

	private Assembly? Resolve(AssemblyLoadContext context, AssemblyName name) => ResolveAssembly(name);

	private IntPtr ResolveNative(Assembly assembly, string libraryName)
	{
		// Native lookup is limited to assemblies whose folder exactly matches a registered
		// directory string. Any other assembly gets zero, so the runtime keeps searching
		// elsewhere.
		if (string.IsNullOrEmpty(assembly.Location))
		{
			return IntPtr.Zero;
		}

		var directory = Path.GetDirectoryName(assembly.Location);
		if (directory == null || !_directories.Contains(directory))
		{
			return IntPtr.Zero;
		}

		// The resolver reads the assembly's dependency data to map the library name to a file
		// path.
		var dependencyResolver = new AssemblyDependencyResolver(assembly.Location);
		var unmanagedPath = dependencyResolver.ResolveUnmanagedDllToPath(libraryName);
		if (unmanagedPath != null)
		{
			return NativeLibrary.Load(unmanagedPath);
		}

		return IntPtr.Zero;
	}

	public virtual void Dispose()
	{
		AssemblyLoadContext.Default.Resolving -= Resolve;
		AssemblyLoadContext.Default.ResolvingUnmanagedDll -= ResolveNative;
		GC.SuppressFinalize(this);
	}
}
