/*
 * Adds the Dirac sound comparison feature to an Avalonia host, where one object serves as both the
 * feature and its tools-menu view. Activation and deactivation register and unregister that view
 * with the registry through the UI dispatcher. The base class gets the Avalonia controls for its
 * preset editors and selector card from this class. Services are resolved from the provider only
 * when a view or model is built, so they must be registered before then.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents.ControlCards;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.Commands;
using ValsaNia.Contracts.Features.DevelopmentTools;
using ValsaNia.Contracts.Infrastructure.Notifications;
using ValsaNia.DiracPlugin.Features.Dirac;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin.Avalonia;

public sealed class DiracFeature(
    System.IServiceProvider services,
    IFeatureViewRegistry<Control> views,
    IDispatcherService dispatcher)
    : DiracFeatureBase<Control>(services), IFeatureView<Control>
{
    private readonly IFeatureViewRegistry<Control> _views = views;
    private readonly IDispatcherService _dispatcher = dispatcher;

    /// <summary>
    /// DeactivateAsync unregisters by this same Id, so both steps use one key.
    /// </summary>
    public string Id => "dirac-compare";
    string IFeatureView<Control>.DisplayName => "Sound A/B Test";
    /// <summary>
    /// Avalonia path-geometry markup for the vector menu icon.
    /// </summary>
    public string IconPathData => "M2,13 L6,2 10,13 M3,10 L9,10 M12,2 L12,13 M12,2 C20,2 20,7 12,7 C21,7 21,13 12,13";
    public string IconUri => "avares://ValsaNia.DiracPlugin/Assets/sound-ab-test-logo.png";
    public int Order => 0;
    public bool ShowInToolsMenu => true;

    /// <summary>
    /// Registration is marshalled through the dispatcher, and the returned task completes when the
    /// dispatched call finishes.
    /// </summary>
    public override Task ActivateAsync() => _dispatcher.InvokeAsync(() => _views.Register(this));

    public override Task DeactivateAsync() => _dispatcher.InvokeAsync(() => _views.Unregister(Id));

    /// <summary>
    /// Each call builds a new view with the comparison factory from the container.
    /// </summary>
    public Control CreateView() => new DiracCompareView(Services.GetRequiredService<DiracComparisonFactory>());

    /// <summary>
    /// Any type other than the select-preset action, including an unknown string, falls through to
    /// the enabled-toggle editor.
    /// </summary>
    protected override Control CreatePresetEditor(string type) => type switch
    {
        "SelectDiracPresetPresetAction" => new SelectDiracPresetSettingsView(),
        _ => new SetDiracEnabledSettingsView()
    };

    protected override Control CreateSelectorView() => new DiracPresetSelectionView();

    /// <summary>
    /// Each call resolves its services again, and GetRequiredService throws if one of them is not
    /// registered.
    /// </summary>
    protected override IControlCardControlViewModel CreateSelectorModel()
    {
        return new DiracPresetSelectionModel(
            Services.GetRequiredService<INotificationService>(),
            _dispatcher,
            Services.GetRequiredService<IAudioComponentCapabilitiesResolver>(),
            Services.GetRequiredService<ICommandRegistry>(),
            Services.GetRequiredService<IBindableCommandService>(),
            CreatePresetCommand,
            Services.GetRequiredService<IControlledAudioComponentResolver>(),
            Services.GetRequiredService<IDevelopmentTools>(),
            Services.GetRequiredService<IExternalUrlService>(),
            Services.GetRequiredService<ISecondaryModeActivationService>(),
            Services.GetRequiredService<DiracDeviceActions>());
    }
}
