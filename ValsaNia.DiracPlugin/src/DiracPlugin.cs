/*
 * Sets up the Dirac plugin in the host. ConfigureServices fills the container.
 * CompoundEntitlements adjusts the license entitlement list. RegisterFeatures onboards the
 * DiracFeature singleton from the plugin's provider. InitializeAsync uses the application's
 * provider to add the A/B compare mode to the main window and to register the capabilities
 * provider with the resolver.
 */
using System;
using System.Threading.Tasks;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Controls.Presets;
using ValsaNia.DiracPlugin.Features.Dirac;
using ValsaNia.DiracPlugin.Features.Dirac.Commands;
using ValsaNia.DiracPlugin.Features.Dirac.Entitlements;
using ValsaNia.DiracPlugin.Features.Dirac.PresetActions;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using ValsaNia.DiracPlugin.Features.Dirac.NadAvr;
using ValsaNia.Contracts.Features.Licensing;
using ValsaNia.Contracts.Features.Entitlement;
using ValsaNia.Contracts.Features.Commands;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValsaNia.DiracPlugin
{
    public class DiracPlugin : IPlugin
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddTransient<IFeature, DiracFeature>();
            services.AddSingleton<DiracAudioComponentCapabilitiesProvider>();
            services.AddSingleton<DiracFeature>();
            // Forwards IProvidePresetActions to the DiracFeature singleton, so preset actions come
            // from the same instance that RegisterFeatures onboards.
            services.AddTransient<IProvidePresetActions>(provider => provider.GetRequiredService<DiracFeature>());
            services.AddTransient<SelectDiracPresetPresetActionSettingsViewModel>();
            services.AddTransient<SetDiracEnabledPresetActionSettingsViewModel>();
            services.AddTransient<ICommandHandler<SelectDiracPresetCommand>, SelectDiracPresetCommandHandler>();
            services.AddTransient<ICommand, ToggleDiracCommand>();
            services.AddTransient<ICommandHandler<ToggleDiracCommand>, ToggleDiracCommandHandler>();
            services.AddSingleton<DiracCompareSecondaryMode>();
            services.AddSingleton<SoundControlComparisonService>();
            services.AddSingleton<SoundComparisonStateService>();   
        }

        /// <summary>
        /// Other license types leave the list unchanged.
        /// </summary>
        public void CompoundEntitlements(LicenseTypes licenseType, System.Collections.Generic.List<Entitlement> entitlements)
        {
            switch (licenseType)
            {
                case LicenseTypes.TrialOrUnlicensed:
                    // For trial or unlicensed use, the hotkey entitlement and the Dirac
                    // entitlement are added with the value false.
                    entitlements.Add(new CommandHotkeyEntitlement("ToggleDirac", false));
                    entitlements.Add(new DiracEntitlement(false));
                    break;

                case LicenseTypes.Premium:
                    // Premium adds nothing. It looks up the existing hotkey entitlement by name
                    // and the Dirac entitlement by type and sets them to true, so both must
                    // already be in the list.
                    entitlements.GetCommandHotkeyEntitlement("ToggleDirac").Value = true;
                    entitlements.GetEntitlement<DiracEntitlement>().Value = true;
                    break;
            }
        }

        public async Task RegisterFeatures(IServiceProvider pluginServiceProvider, IFeatureManager featureManager)
        {
            var dirac = pluginServiceProvider.GetRequiredService<DiracFeature>();
            await featureManager.Onboard(dirac);
        }

        public async Task InitializeAsync(IServiceProvider applicationServiceProvider)
        {
            // The compare mode is a singleton, so the window gets the same instance, and the same
            // comparison services, that the container holds.
            applicationServiceProvider.GetRequiredService<IMainWindowStub>().AddSecondaryMode(applicationServiceProvider.GetRequiredService<DiracCompareSecondaryMode>());
            var provider = applicationServiceProvider.GetRequiredService<DiracAudioComponentCapabilitiesProvider>();
            var resolver = applicationServiceProvider.GetRequiredService<IAudioComponentCapabilitiesResolver>();
            // Once registered, the resolver can ask this provider for Dirac capabilities of each
            // audio component.
            resolver.Register(provider);
        }
    }
}
