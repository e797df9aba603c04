/*
 * Loads plugins from subfolders of a configured folder in two passes: first it checks each
 * folder's manifest and registers qualifying folders with the assembly loader, then it loads
 * candidate DLLs and creates every concrete IPlugin type in them. Each plugin gets its own service
 * provider, which can forward singletons from the application provider, and then runs
 * entitlements, feature registration and async initialization in that order. Disposable plugins
 * are kept and disposed in reverse order. Failures are logged and skipped.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.Features.Plugins.Services;

internal class PluginManager(
    IServiceProvider serviceProvider,
	PluginLoadOptions options,
	IPluginAssemblyLoader assemblyLoader) : IPluginManager, IDisposable
{
    /// <summary>
    /// Disposable plugins that passed the platform check, in load order, so that Dispose can walk
    /// them backwards.
    /// </summary>
    private readonly List<IDisposable> _pluginLifetimes = [];
    private readonly ILogger _logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("PluginLoader");
    /// <summary>
    /// Property names match regardless of case, and platforms are read as enum names, so
    /// "supportedPlatforms": ["Windows"] becomes an ApplicationPlatform value.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter<ApplicationPlatform>() },
    };

    public void Dispose()
    {
        // Plugins loaded later are disposed first; if one Dispose throws, it is logged and the
        // rest still run.
        foreach (var lifetime in _pluginLifetimes.AsEnumerable().Reverse())
        {
            try
            {
                lifetime.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to dispose plugin {Plugin}", lifetime.GetType().FullName);
            }
        }

        // Clearing the list stops a second Dispose call from disposing the same plugins again.
        _pluginLifetimes.Clear();
    }

    public async Task LoadPlugins(Func<string, Task> statusUpdateCallback)
	{
		var logger = _logger;
		var pluginsDir = options.PluginsDirectory;

		// A missing folder is not an error: nothing is loaded and the method returns.
		if (!Directory.Exists(pluginsDir))
		{
			logger.LogInformation("No Plugins directory found at {Path}", AnonymizePath(pluginsDir));
			return;
		}

		// Pass 1: discover the enabled, platform-compatible plugin directories and register each
		// one's directory with the assembly loader BEFORE any assembly load in pass 2.
		var discovered = new List<(string PluginDir, PluginManifest Manifest)>();
		foreach (var pluginDir in Directory.GetDirectories(pluginsDir))
		{
			// options.Supports judges each folder by its name alone, before any file in it is
			// read.
			if (!options.Supports(Path.GetFileName(pluginDir)))
				continue;

			var manifest = TryReadManifest(pluginDir, logger);
			if (manifest is null)
			{
				logger.LogWarning("Skipping plugin directory '{Dir}' — missing or invalid plugin.manifest.json", AnonymizePath(pluginDir));
				continue;
			}
			if (!manifest.Enabled)
			{
				logger.LogInformation("Skipping {Plugin}: it is disabled in its manifest.", manifest.Name);
				continue;
			}
			if (!manifest.SupportedPlatforms.Contains(options.Platform))
			{
				logger.LogInformation("Skipping {Plugin}: its manifest does not support {Platform}.", manifest.Name, options.Platform);
				continue;
			}

			assemblyLoader.AddPluginDirectory(pluginDir);
			discovered.Add((pluginDir, manifest));
		}

		// Pass 2: load and instantiate each discovered plugin.
		foreach (var (pluginDir, manifest) in discovered)
		{
			// Folders load one after another, each fully awaited before the next starts.
			await LoadPluginsFromDirectory(pluginDir, manifest, logger, statusUpdateCallback);
		}
	}

	private async Task LoadPluginsFromDirectory(string pluginDir, PluginManifest manifest, ILogger logger, Func<string, Task> statusUpdateCallback)
	{
		try
		{
			// Strong convention first: only load ValsaNia.<DirName>.dll.
			// If that file doesn't exist fall back to <DirName>.dll or any dll in the directory.
			var dirName = Path.GetFileName(pluginDir);
			var candidateDlls = new List<string>();
			// Example: folder "Amp" gives "ValsaNia.Amp.dll", then "Amp.dll", then every dll in
			// the folder.
			var strong = Path.Combine(pluginDir, "ValsaNia." + dirName + ".dll");
			var legacy = Path.Combine(pluginDir, dirName + ".dll");
			if (File.Exists(strong))
				candidateDlls.Add(strong);
			else if (File.Exists(legacy))
				candidateDlls.Add(legacy);
			else
				candidateDlls.AddRange(Directory.GetFiles(pluginDir, "*.dll"));

			// Each candidate, including every DLL in the fallback case, is loaded and scanned; the
			// status callback fires once per DLL.
			foreach (var pluginDll in candidateDlls)
			{
				await statusUpdateCallback($"Loading plugin {manifest.Name}...");

				// Load without activating any types.
				Assembly assembly;
				try
				{
					assembly = assemblyLoader.LoadAssembly(pluginDll);
				}
				catch (FileLoadException)
				{
					// Assembly with this name is already loaded (e.g. another path or instance loaded it).
					// Fall back to the one already in the AppDomain.
					var loadedName = AssemblyName.GetAssemblyName(pluginDll).Name;
					assembly = AppDomain.CurrentDomain.GetAssemblies()
						.FirstOrDefault(a => string.Equals(a.GetName().Name, loadedName, StringComparison.OrdinalIgnoreCase));
					if (assembly == null)
					{
						logger.LogWarning("Assembly already loaded but not found in AppDomain: {Dll}", AnonymizePath(pluginDll));
						continue;
					}
				}
				catch (Exception ex)
				{
					logger.LogWarning(ex, "Failed to load assembly {Dll}", AnonymizePath(pluginDll));
					continue;
				}

				Type[] types;
				try
				{
					types = assembly.GetTypes();
				}
				catch (ReflectionTypeLoadException rtle)
				{
					// When only part of the assembly loads, the types that did load are kept and
					// the null entries are dropped.
					types = rtle.Types.Where(t => t is not null).ToArray()!;
				}

				// Only concrete types that implement IPlugin qualify; one DLL may hold several,
				// and each is created separately.
				var pluginTypes = types.Where(t => typeof(IPlugin).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false }).ToArray();

				foreach (var pluginType in pluginTypes)
				{
					try
					{
						logger.LogInformation("Loading plugin {Plugin} from {Dll}...", manifest.Name, AnonymizePath(pluginDll));

						// Needs a public parameterless constructor; if this throws, the catch
						// below skips only this type.
						var plugin = (IPlugin)Activator.CreateInstance(pluginType)!;

						// A second platform check, made by the plugin instance after the manifest
						// check; a rejected plugin is disposed at once and never tracked.
						if (!plugin.SupportsPlatform(options.Platform))
						{
							logger.LogWarning("Skipping {Plugin}: it does not support {Platform}.", manifest.Name, options.Platform);
							if (plugin is IDisposable disposablePlugin)
								disposablePlugin.Dispose();

							continue;
						}

						// Tracked before LoadPlugin runs, so a plugin whose setup throws is still
						// disposed along with the manager.
						if (plugin is IDisposable pluginLifetime)
							_pluginLifetimes.Add(pluginLifetime);

						await LoadPlugin(plugin);
					}
					catch (Exception tx)
					{
						logger.LogError(tx, "Failed to instantiate plugin {Plugin} from {Dll}", pluginType.FullName, AnonymizePath(pluginDll));
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Catches errors outside the per-DLL and per-type handlers, such as a failed file
			// listing or a throwing status callback, so the remaining folders still load.
			logger.LogError(ex, "Failed to load plugins from {Dir}", AnonymizePath(pluginDir));
		}
	}

	async Task LoadPlugin(IPlugin plugin)
    {
		var pluginServices = new ServiceCollection();
		plugin.ConfigureServices(pluginServices, options.Platform);
		// Throws unless PluginForwardServiceCollection is registered in the application provider.
		var pluginServiceProvider = pluginServices.BuildPluginServiceProvider(serviceProvider);
		var internalEntitlementService = serviceProvider.GetRequiredService<IInternalEntitlementService>();
		await internalEntitlementService.AddPluginEntitlements(plugin);

		// IFeatureManager must resolve from the plugin provider, either configured by the plugin
		// or forwarded from the application provider.
		IFeatureManager featureManagerService = pluginServiceProvider.GetRequiredService<IFeatureManager>();
		await plugin.RegisterFeatures(pluginServiceProvider, featureManagerService);

        // Perform asynchronous initialization with plugin-scoped services
        await plugin.InitializeAsync(pluginServiceProvider);
    }

    /// <summary>Parses and validates <c>plugin.manifest.json</c>, or returns null if absent/invalid.</summary>
    private static PluginManifest? TryReadManifest(string pluginDir, ILogger logger)
    {
        var manifestPath = Path.Combine(pluginDir, "plugin.manifest.json");
        if (!File.Exists(manifestPath))
            return null;

        try
        {
            var manifest = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(manifestPath), ManifestJsonOptions);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Name))
            {
                logger.LogWarning("plugin.manifest.json in '{Dir}' is missing a required 'name' field", AnonymizePath(pluginDir));
                return null;
            }

            // An empty list or any undefined value, such as a number outside the enum, rejects the
            // whole manifest.
            if (manifest.SupportedPlatforms is null ||
                manifest.SupportedPlatforms.Length == 0 ||
                manifest.SupportedPlatforms.Any(platform => !Enum.IsDefined(platform)))
            {
                logger.LogWarning("plugin.manifest.json in '{Dir}' requires supportedPlatforms containing Windows and/or Mac.", AnonymizePath(pluginDir));
                return null;
            }

            return manifest;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to parse plugin.manifest.json in '{Dir}'", AnonymizePath(pluginDir));
            return null;
        }
    }

    private static string AnonymizePath(string path)
    {
		// Replaces the current user name wherever it appears in the path, ignoring case, so logged
		// paths show [USERNAME] in its place.
		return path.Replace(Environment.UserName, "[USERNAME]", StringComparison.OrdinalIgnoreCase);
	}
}
