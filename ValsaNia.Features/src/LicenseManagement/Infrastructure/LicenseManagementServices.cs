/*
 * Registers the license management services in a dependency injection container. Every concrete
 * LicenseType in the assembly is added both as its own type and as a LicenseType entry resolving
 * to that same singleton, so collections of license types and direct lookups share instances. The
 * beta evaluation type is built by hand because it needs a keyed trial shadow and the configured
 * version. Time provider and the LemonSqueezy client use TryAdd, so earlier registrations of them
 * are kept.
 */
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Secrets;
using ValsaNia.Features.LicenseManagement.LicensesTypes;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Features.LicenseManagement.Services.LemonSqueezy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;
using System.Linq;

namespace ValsaNia.Features.LicenseManagement.Infrastructure;

internal static class LicenseManagementServices
{
    public static void AddLicenseManagement(this IServiceCollection services,
                                            Func<IServiceProvider, LicenseManagementOptions> options,
                                            Func<IServiceProvider, ITrialShadow> trialShadow,
                                            Func<IServiceProvider, ITrialShadow> evaluationShadow)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton(options);
        services.AddSingleton(trialShadow);
        // Keyed so it does not compete with the unkeyed ITrialShadow registered above.
        services.AddKeyedSingleton("BetaEvaluation", (provider, _) => evaluationShadow(provider));
        services.AddSingleton<ITrialIntegrityService, TrialIntegrityService>();

        foreach (var type in typeof(LicenseType).Assembly.GetTypes().Where(type => type.IsAssignableTo(typeof(LicenseType)) && !type.IsAbstract))
        {
            // Skipped here because its factory is added below; its LicenseType entry is still
            // added in this loop.
            if (type != typeof(BetaEvaluationLicenseType))
            {
                services.AddSingleton(type);
            }
            // Forwards to the concrete registration, so GetServices<LicenseType>() returns the
            // same objects as resolving each type directly.
            services.AddSingleton(typeof(LicenseType), provider => (LicenseType)provider.GetRequiredService(type));
        }

        services.AddSingleton(provider => new BetaEvaluationLicenseType(
            provider.GetRequiredService<ISecretService>(),
            provider.GetRequiredKeyedService<ITrialShadow>("BetaEvaluation"),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<AdvancedLicenseType>(),
            provider.GetRequiredService<LicenseManagementOptions>().Version));

        services.AddSingleton<LicenseStore>();
        services.TryAddSingleton(provider => new ValsaNia.Features.LicenseManagement.Services.LemonSqueezy.LemonSqueezy(
                        provider.GetRequiredService<ISecretService>(),
                        provider.GetServices<LicenseType>()));

        services.AddSingleton<ILicenseManagementService, LicenseManagementService>();

        // Resolves to the same license management singleton instead of creating a second instance.
        services.AddSingleton<ICurrentLicenseProvider>(provider => provider.GetRequiredService<ILicenseManagementService>());
        services.AddSingleton<IAudioComponentControlGuard, BetaEvaluationControlGuard>();
    }
}
