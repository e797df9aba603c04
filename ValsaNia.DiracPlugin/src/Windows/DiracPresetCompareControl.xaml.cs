using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.DiracPlugin.Features.Dirac.Services;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.DiracPlugin.Features.Dirac.Controls;

/// <summary>
/// The Sound A/B Test mode's content (DiracCompareSecondaryMode.CreateContent), as the desktop's DiracCompareView:
/// a comparison model from DiracComparisonFactory, a new one for each activation payload; ← → and Space while listening.
/// </summary>
public partial class DiracPresetCompareControl : UserControl, ISecondaryModeContentInitializer
{
    private readonly DiracComparisonFactory _factory;

    /// <param name="services">The program's services (the host's container, which the factory's other services come from).</param>
    public DiracPresetCompareControl(IServiceProvider services, SoundControlComparisonService soundControls, SoundComparisonStateService comparisonState)
    {
        _factory = ActivatorUtilities.CreateInstance<DiracComparisonFactory>(services, soundControls, comparisonState,
            ActivatorUtilities.CreateInstance<DiracDeviceActions>(services));
        InitializeComponent();
        // Shown without a payload (opened from the mode list): a comparison from the controlled devices.
        Loaded += (_, _) => { if (DataContext is null) OnActivated(null); };
        KeyDown += OnKeyDown;
    }

    /// <summary>A payload starts a new comparison; none only refreshes the devices of the current one.</summary>
    public async void OnActivated(object? payload)
    {
        if (payload is null && DataContext is DiracPresetCompareDialogViewModel current)
        {
            await current.RefreshDeviceContextAsync();
            return;
        }

        (DataContext as DiracPresetCompareDialogViewModel)?.Cleanup();
        var viewModel = _factory.Create(payload as DiracCompareActivationPayload);
        DataContext = viewModel;
        await viewModel.InitializeAsync();
        Focus();
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Only unmodified keys outside text boxes, lists, buttons and sliders, and only while listening.
        if (Keyboard.Modifiers != ModifierKeys.None || DataContext is not DiracPresetCompareDialogViewModel viewModel || !viewModel.IsComparisonActive ||
            args.OriginalSource is TextBox or Selector or ButtonBase or Slider)
            return;

        var command = args.Key switch
        {
            Key.Left => viewModel.PreviousPresetCommand,
            Key.Right => viewModel.NextPresetCommand,
            Key.Space => viewModel.RestartPresetCommand,
            _ => null
        };
        if (command?.CanExecute(null) != true)
            return;

        command.Execute(null);
        args.Handled = true;
    }
}
