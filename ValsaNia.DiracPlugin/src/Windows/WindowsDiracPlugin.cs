using System.Windows.Controls;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.Contracts.Infrastructure.Plugins;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.Controls.Presets;
using ValsaNia.DiracPlugin.Features.Dirac;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.PresetActions;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using ValsaNia.DiracPlugin.Windows;
using Microsoft.Extensions.DependencyInjection;
using CardEntry = ValsaNia.Controls.AudioComponents.ControlCard.AudioComponentCardControlEntry;

namespace ValsaNia.DiracPlugin
{
    /// <summary>
    /// The Windows (WPF) edition of the Dirac plug-in: the shared core with ValsaNia.DiracPlugin's WPF preset action editors, the Dirac
    /// section of the music player card and the Sound A/B Test secondary mode (DiracCompareSecondaryMode).
    /// </summary>
    public sealed class WindowsDiracPlugin : DiracPluginBase<UserControl>
    {
        public override bool SupportsPlatform(ApplicationPlatform platform) => platform == ApplicationPlatform.Windows;

        protected override ApplicationPlatform Platform => ApplicationPlatform.Windows;

        protected override void ConfigurePresentation(IServiceCollection services)
        {
            services.AddSingleton<WpfDiracFeature>();
            services.AddSingleton<DiracFeatureBase<UserControl>>(provider => provider.GetRequiredService<WpfDiracFeature>());
            services.AddSingleton<DiracCompareSecondaryMode>();
        }

        /// <summary>As the WPF DiracPlugin did: the Sound A/B Test is added to the main window's secondary modes.</summary>
        public override async Task InitializeAsync(IServiceProvider services)
        {
            await base.InitializeAsync(services);
            services.GetRequiredService<IMainWindowStub>().AddSecondaryMode(services.GetRequiredService<DiracCompareSecondaryMode>());
        }
    }
}

namespace ValsaNia.DiracPlugin.Windows
{
    /// <summary>
    /// The feature with WPF views; it offers its preset actions and card section to the Windows program through
    /// ValsaNia.Controls' IProvidePresetActions and IProvideControlCardControls (the base's methods, typed for WPF).
    /// </summary>
    public sealed class WpfDiracFeature(IServiceProvider services, IDispatcherService dispatcher)
        : DiracFeatureBase<UserControl>(services), IProvidePresetActions, IProvideControlCardControls
    {
        protected override UserControl CreatePresetEditor(string actionType) => actionType switch
        {
            nameof(SelectDiracPresetPresetAction) => new SelectDiracPresetPresetActionSettingsControl(),
            _ => new SetDiracEnabledPresetActionSettingsControl()
        };

        protected override UserControl CreateSelectorView() => new DiracPresetSelectionControl();

        protected override ValsaNia.Contracts.Features.AudioComponents.ControlCards.IControlCardControlViewModel CreateSelectorModel() => new CardModel(
            Services.GetRequiredService<INotificationService>(),
            dispatcher,
            Services.GetRequiredService<IAudioComponentCapabilitiesResolver>(),
            Services.GetRequiredService<ICommandRegistry>(),
            Services.GetRequiredService<IBindableCommandService>(),
            CreatePresetCommand,
            Services.GetRequiredService<IControlledAudioComponentResolver>(),
            Services.GetRequiredService<IDevelopmentTools>(),
            Services.GetRequiredService<IExternalUrlService>(),
            Services.GetRequiredService<ISecondaryModeActivationService>(),
            Services.GetRequiredService<DiracDeviceActions>());

        CardEntry[] IProvideControlCardControls.CreateControlsForAudioComponent(IAudioComponent audioComponent) =>
            CreateControlsForAudioComponent(audioComponent)
                .Select(entry => new CardEntry(entry.Component, entry.ControlKey, entry.ComponentType,
                    () => (CardModel)entry.ViewModelFactory(), entry.ControlFactory, entry.Weight))
                .ToArray();

        /// <summary>The card section's model, also the Windows program's card model type.</summary>
        private sealed class CardModel(
            INotificationService notifications, IDispatcherService dispatcher, IAudioComponentCapabilitiesResolver capabilities,
            ICommandRegistry commandRegistry, IBindableCommandService bindableCommands, Func<string, string, ICommand> commandFactory,
            IControlledAudioComponentResolver controlled, IDevelopmentTools developmentTools, IExternalUrlService urls,
            ISecondaryModeActivationService modes, DiracDeviceActions actions)
            : DiracPresetSelectionModel(notifications, dispatcher, capabilities, commandRegistry, bindableCommands, commandFactory,
                controlled, developmentTools, urls, modes, actions), IControlCardControlViewModel;
    }
}
