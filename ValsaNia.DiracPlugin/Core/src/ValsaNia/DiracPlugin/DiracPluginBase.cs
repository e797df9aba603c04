/*
 * Base plugin entry point that wires the Dirac services, sets entitlements by license type,
 * onboards the feature and, at startup, registers the capability provider and the toggle command.
 * ConfigureServices must run before the provider exists; RegisterFeatures and InitializeAsync
 * resolve from the built provider. Subclasses choose the platform and add presentation services.
 * RegisterFeatures resolves DiracFeatureBase<TControl>, which ConfigureServices here does not
 * register itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.DiracPlugin.Features.Dirac;
using ValsaNia.DiracPlugin.Features.Dirac.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Entitlements;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using ValsaNia.Contracts.Features;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin;

public abstract class DiracPluginBase<TControl> : IPlugin where TControl : class
{
    public abstract bool SupportsPlatform(ApplicationPlatform platform);

    protected abstract ApplicationPlatform Platform { get; }
    protected abstract void ConfigurePresentation(IServiceCollection services);

    public void ConfigureServices(IServiceCollection services)
    {
        // Uses the subclass's own Platform value for the check in the overload below.
        ConfigureServices(services, Platform);
    }

    public void ConfigureServices(IServiceCollection services, ApplicationPlatform platform)
    {
        // The check runs before any registration, so an unsupported platform adds no services at
        // all.
        if (!SupportsPlatform(platform))
            throw new PlatformNotSupportedException($"This Dirac edition does not support {platform}.");

        ConfigurePresentation(services);

        // Registered as its concrete type, not as the provider interface; InitializeAsync hands
        // this single instance, with its per-component cache, to the resolver.
        services.AddSingleton<DiracAudioComponentCapabilitiesProvider>();
        services.AddTransient<ICommandHandler<SelectDiracPresetCommand>, SelectDiracPresetCommandHandler>();

        // Registered as ICommand so it appears among all ICommand services; a transient lifetime
        // yields a new instance per resolution.
        services.AddTransient<ICommand, ToggleDiracCommand>();
        services.AddTransient<ICommandHandler<ToggleDiracCommand>, ToggleDiracCommandHandler>();

        services.AddSingleton<SoundControlComparisonService>();
        services.AddSingleton<SoundComparisonStateService>();
        services.AddSingleton<DiracDeviceActions>();
        services.AddSingleton<DiracComparisonFactory>();
    }

    public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
    {
        // Free adds both entitlements set to false, while Paid only sets Value on entitlements it
        // looks up in the list; other license types leave the list unchanged.
        if (licenseType == LicenseTypes.Free)
        {
            entitlements.Add(new CommandHotkeyEntitlement("ToggleDirac", false));
            entitlements.Add(new DiracEntitlement(false));
        }
        else if (licenseType == LicenseTypes.Paid)
        {
            entitlements.GetCommandHotkeyEntitlement("ToggleDirac").Value = true;
            entitlements.GetEntitlement<DiracEntitlement>().Value = true;
        }
    }

    public Task RegisterFeatures(IServiceProvider services, IFeatureManager features)
    {
        // GetRequiredService throws if no DiracFeatureBase<TControl> has been registered.
        return features.Onboard(services.GetRequiredService<DiracFeatureBase<TControl>>());
    }

    public virtual Task InitializeAsync(IServiceProvider services)
    {
        services.GetRequiredService<IAudioComponentCapabilitiesResolver>()
            .Register(services.GetRequiredService<DiracAudioComponentCapabilitiesProvider>());

        // The handler is resolved on each request, and the command is added to the registry only
        // after its handler is registered.
        var command = new ToggleDiracCommand();
        services.GetRequiredService<ICommandHandlerRegistrar>().RegisterHandler(
            command.Id,
            request => services.GetRequiredService<ICommandHandler<ToggleDiracCommand>>().Handle((ToggleDiracCommand)request));
        services.GetRequiredService<ICommandRegistry>().Register(command);

        return Task.CompletedTask;
    }
}
