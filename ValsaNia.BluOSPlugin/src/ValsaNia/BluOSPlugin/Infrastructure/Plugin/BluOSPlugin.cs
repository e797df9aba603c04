/*
 * Plugin entry point. It registers the BluOS services, onboards BluOSSupport with the feature
 * manager, registers it with the capabilities resolver, and adds the BluOS ecosystem entry.
 * ConfigureServices must run before the other methods, because those methods resolve services from
 * the resulting provider.
 */
using ValsaNia.BluOSPlugin.Features.BluOSSupport;
using ValsaNia.BluOSPlugin.Features.BluOSSupport.Services;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Ecosystems;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Contracts.Presentation;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValsaNia.BluOSPlugin.Infrastructure.Plugin
{
   public class BluOSPlugin : IPlugin
   {
      public void ConfigureServices(IServiceCollection services)
      {
         // A singleton, so the instance onboarded in RegisterFeatures, the one registered in
         // InitializeAsync, and the provider set on discovered registrations are all the same
         // object.
         services.AddSingleton<BluOSSupport>();
         services.AddSingleton<IBluOSPlayerRegistrar, BluOSPlayerRegistrar>();
         services.AddSingleton<IBluOSEndpointResolver, BluOSEndpointResolver>();
         services.AddSingleton<IBluOSDeviceProbe, BluOSDeviceProbe>();
         // Transient, but BluOSSupport is a singleton and receives one instance of it through its
         // constructor.
         services.AddTransient<BluOSDiscoveryService>();
      }

      /// <summary>
      /// This plugin adds no entitlements for any license type.
      /// </summary>
      public void CompoundEntitlements(LicenseTypes licenseType, List<Entitlement> entitlements)
      {
      }

      public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
      {
         var bluOSSupport = pluginServiceProvider.GetRequiredService<BluOSSupport>();
         await featureManager.Onboard(bluOSSupport);
      }

      public Task InitializeAsync(IServiceProvider pluginServiceProvider)
      {
         var bluOSSupport = pluginServiceProvider.GetRequiredService<BluOSSupport>();
         var resolver = pluginServiceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
         resolver.Register(bluOSSupport);
         var registry = pluginServiceProvider.GetRequiredService<IEcosystemRegistry>();
         // Registers the ecosystem with id "bluos", display name "BluOS", a list of three related
         // names, and an RGB accent color.
         registry.Register(new EcosystemInfo(
             "bluos",
             "BluOS",
             new[] { "bluesound", "nad", "dali" },
             AccentColor.FromRgb(0x2C, 0x6B, 0xA0)));
         return Task.CompletedTask;
      }
   }
}
