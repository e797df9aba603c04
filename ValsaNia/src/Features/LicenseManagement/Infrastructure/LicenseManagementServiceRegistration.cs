/*
 * Registers the licensing services, the settings control with its view model, and every concrete
 * LicenseType in the running assembly. The two services, the control and the view model are
 * singletons; the client and all license types are transient.
 */
using Hardcodet.Wpf.TaskbarNotification;
using ValsaNia.Features.LicenseManagement.Controls;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using ValsaNia.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace ValsaNia.Features.LicenseManagement.Infrastructure;

internal class LicenseManagementServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        services.AddSingleton<ILicenseManagementService, LicenseManagementService>();
        services.AddSingleton<ITrialIntegrityService, TrialIntegrityService>();
       
        services.AddTransient<LemonSqueezy>();
        
        services.AddSingleton<LicenseSettingsControl>();
        services.AddSingleton<LicenseSettingsControlViewModel>();

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var types = assembly.GetTypes()
            .Where(t => t.IsAssignableTo(typeof(LicenseType)) && !t.IsAbstract)
            .ToArray();

        // Each license type is registered twice. Registering it under LicenseType lets all tiers
        // be resolved together as a collection. Registering it under its own type lets tiers that
        // take another tier in their constructor receive it.
        foreach (var type in types)
        {
            services.AddTransient(typeof(LicenseType), type);
            services.AddTransient(type);
        }
    }
}
