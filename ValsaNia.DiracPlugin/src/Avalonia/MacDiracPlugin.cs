/*
 * Registers the Mac edition of the Dirac plug-in, which claims only the Mac platform and puts its
 * Avalonia-typed feature into the host's services.
 */
using Avalonia.Controls;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.DiracPlugin.Avalonia;
using ValsaNia.DiracPlugin.Features.Dirac;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin;

/// <summary>
/// The Mac (Avalonia) edition of the Dirac plug-in.
/// </summary>
public sealed class MacDiracPlugin : DiracPluginBase<Control>
{
    public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Mac;

    protected override ApplicationPlatform Platform => ApplicationPlatform.Mac;

    protected override void ConfigurePresentation(IServiceCollection services)
    {
        services.AddSingleton<DiracFeature>();
        // The base-typed registration resolves the DiracFeature singleton already registered
        // above, so both types return one shared instance instead of two separate features.
        services.AddSingleton<DiracFeatureBase<Control>>(provider => provider.GetRequiredService<DiracFeature>());
    }
}
