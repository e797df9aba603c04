using Microsoft.Extensions.DependencyInjection;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.Presets;
using ValsaNia.Controls.Presets;
using ValsaNia.Features.Presets.Commands;
using ValsaNia.Features.Presets.Controls.Settings;
using ValsaNia.Features.Presets.Services;
using ValsaNia.Features.Presets.StandardPresetActions;
using ValsaNia.Features.Presets.StandardPresetTriggers;
using ValsaNia.Infrastructure;

namespace ValsaNia.Features.Presets.Infrastructure;

/// <summary>
/// Wires the presets into the Windows program's container (as ScenesServiceRegistration does for scenes and the
/// desktop's DesktopServices for its presets): the standard actions and triggers, PresetsFeature as their provider
/// for PresetsService and the settings, the trigger monitor, the settings view models and the ActivatePreset handler.
/// </summary>
internal class PresetsServiceRegistration : IServiceRegistration
{
    public void AddServices(ServiceCollection services)
    {
        // The standard actions and triggers: every concrete type in their namespaces (ValsaNia.Features builds them;
        // ActiveDeviceChangedPresetTrigger is built here).
        foreach (var type in typeof(DelayPresetAction).Assembly.GetTypes().Concat(typeof(PresetsFeature).Assembly.GetTypes()))
        {
            if (type.IsAbstract || type.IsInterface)
                continue;
            if (type.Namespace == typeof(DelayPresetAction).Namespace && typeof(IPresetAction).IsAssignableFrom(type))
                services.AddTransient(typeof(IPresetAction), type);
            if (type.Namespace == typeof(ScheduledTimePresetTrigger).Namespace && typeof(IPresetTrigger).IsAssignableFrom(type))
                services.AddTransient(typeof(IPresetTrigger), type);
        }

        // The feature (one of the IFeatures) supplies the actions and triggers and their settings controls.
        services.AddTransient(provider => provider.GetRequiredService<IEnumerable<IFeature>>().OfType<PresetsFeature>().Single());
        services.AddTransient<IProvidePresetActions>(provider => provider.GetRequiredService<PresetsFeature>());
        services.AddTransient<IProvidePresetTriggers>(provider => provider.GetRequiredService<PresetsFeature>());

        services.AddSingleton<PresetExecutionActivity>();
        services.AddSingleton<IPresetSystemEvents, PresetSystemEvents>();
        services.AddSingleton<PresetTriggerMonitorService>();

        services.AddTransient<PresetsSettingsCardViewModel>();
        services.AddTransient<PresetSettingsViewModel>();

        services.AddTransient<ICommandHandler<ActivatePresetCommand>, ActivatePresetCommandHandler>();
    }
}
