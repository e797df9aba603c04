/*
 * Registers three settings services as singletons through AddSingletonWithPluginForwarding: user
 * settings, the settings tab registry and general user settings.
 */
using ValsaNia.Contracts.Features.Settings;
using ValsaNia.Features.Plugins.Services;
using ValsaNia.Features.Settings.Services;
using ValsaNia.Infrastructure;
using ValsaNia.Desktop.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.Settings.Infrastructure;

public class SettingsServicesRegistrations : IServiceRegistration
{
    /// <summary>
    /// The user settings object is built at registration time, reading settings.json in a ValsaNia
    /// folder under local application data; the other two are left for the container to construct.
    /// </summary>
    public void AddServices(ServiceCollection services)
    {
        // User settings - singleton
        services.AddSingletonWithPluginForwarding<IUserSettings>(new JsonUserSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaNia", "settings.json")));

        // Settings tab registry - singleton
        services.AddSingletonWithPluginForwarding<ISettingsTabRegistry, SettingsTabRegistry>();

        // General user settings - singleton
        services.AddSingletonWithPluginForwarding<IGeneralUserSettings, GeneralUserSettings>();
    }
}
