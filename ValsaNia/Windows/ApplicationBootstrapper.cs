using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Features.Entitlement.Services;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.Plugins.Services;

namespace ValsaNia.Infrastructure;

/// <summary>
/// Starts the Windows program's parts in phases (announced to the splash window): loads the plug-ins for the
/// Windows platform from &lt;program folder&gt;/Plugins (after the licence is restored), then onboards every feature.
/// </summary>
internal static class ApplicationBootstrapper
{
    public static event Action<string>? OnBootstrapPhaseStarted;

    public static async Task BootstrapAsync(IServiceProvider services, Action<string>? showLicenseStatus = null)
    {
        // The licence is restored before entitlements are rebuilt and plug-ins load, so plug-in features see it.
        OnBootstrapPhaseStarted?.Invoke("Checking licence");
        await services.GetRequiredService<ILicenseManagementService>().RestoreAsync();
        await services.GetRequiredService<IInternalEntitlementService>().RebuildEntitlementsListForCurrentUser();
        showLicenseStatus?.Invoke(services.GetRequiredService<ILicenseManagementService>().GetLicenseStatusText());

        OnBootstrapPhaseStarted?.Invoke("Loading plug-ins");
        await services.GetRequiredService<IPluginManager>().LoadPlugins(phase =>
        {
            OnBootstrapPhaseStarted?.Invoke(phase);
            return Task.CompletedTask;
        });

        OnBootstrapPhaseStarted?.Invoke("Starting features");
        var mainWindowStub = services.GetRequiredService<IMainWindowStub>();
        foreach (var secondaryMode in services.GetServices<ISecondaryApplicationMode>())
            mainWindowStub.AddSecondaryMode(secondaryMode);

        // Features a plug-in already activated are skipped, so none is onboarded twice (as on the desktop).
        var featureManager = services.GetRequiredService<IFeatureManager>();
        foreach (var feature in services.GetServices<IFeature>())
            if (!featureManager.GetAllActiveFeatures().Contains(feature))
                await featureManager.Onboard(feature);

        services.GetRequiredService<ILicenseManagementService>().StartMonitoring();
    }
}
