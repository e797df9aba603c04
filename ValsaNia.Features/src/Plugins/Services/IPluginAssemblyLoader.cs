using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Versioning;

namespace ValsaNia.Features.Plugins.Services;
/// <summary>
/// Plugin directories are added before assemblies are loaded. LoadAssembly returns null when an
/// assembly cannot be loaded.
/// </summary>
public interface IPluginAssemblyLoader
{
    // Add a new directory to search for plugins
    void AddPluginDirectory(string directory);

    // Load an assembly from a plugin path
    Assembly? LoadAssembly(string path);
}
