/*
 * Hosts a preset comparison view. It registers templates for comparison groups and their
 * adjustment rows, and maps unmodified Left, Right and Space keys to the dialog view model's
 * preset commands while a comparison is active. Dispose cleans up that view model once and
 * detaches it.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ValsaNia.DiracPlugin.Avalonia;

using System;
using System.Linq;
using System.Windows.Input;

using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Interactivity;
using global::Avalonia.VisualTree;

using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

public partial class DiracCompareView : UserControl, ISecondaryModeContentInitializer, IDisposable
{
    /// <summary>
    /// Null when the view is built through the parameterless constructor.
    /// </summary>
    private readonly DiracComparisonFactory? _factory;
    private bool _disposed;

    public DiracCompareView()
    {
        this.InitializeComponent();
        // A sound-control group is edited in the group panel (DiracCompareView.2.axaml), each of
        // its controls in a row from BuildControlEditor.
        DataTemplates.Insert(0, new FuncDataTemplate<SoundControlComparisonGroupViewModel>((_, _) =>
            (Control)AvaloniaXamlLoader.Load(new Uri("avares://ValsaNia.DiracPlugin/src/Avalonia/DiracCompareView.2.axaml"))));
        // Appended rather than inserted at index 0, so an earlier template matching this type
        // would take precedence.
        DataTemplates.Add(new FuncDataTemplate<SoundControlComparisonAdjustmentViewModel>((_, _) => BuildControlEditor()));
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Chains to this() so templates and the key handler are registered before the factory is
    /// stored.
    /// </summary>
    public DiracCompareView(DiracComparisonFactory factory) : this() => _factory = factory;

    /// <summary>
    /// The host hands the activation payload here; InitializeAsync builds the comparison from it.
    /// </summary>
    public void OnActivated(object? payload) => InitializeAsync(payload);

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        // Any modifier, such as Shift+Left, leaves the key unhandled.
        if (args.KeyModifiers != KeyModifiers.None || DataContext is not DiracPresetCompareDialogViewModel viewModel || !viewModel.IsComparisonActive)
            return;

        // Keys from an input control or its descendants go to that control, so a slider still
        // moves and a button still takes Space.
        if (args.Source is Control source && source.GetSelfAndVisualAncestors().Any(control => control is TextBox or SelectingItemsControl or Button or Slider))
            return;

        var command = args.Key switch
        {
            Key.Left => viewModel.PreviousPresetCommand,
            Key.Right => viewModel.NextPresetCommand,
            Key.Space => viewModel.RestartPresetCommand,
            _ => null
        };

        // Other keys give null, and a disabled command leaves Handled false, so the key keeps
        // bubbling.
        if (command?.CanExecute(null) != true)
            return;

        command.Execute(null);
        args.Handled = true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before Cleanup so a nested Dispose call returns early.
        _disposed = true;

        if (DataContext is DiracPresetCompareDialogViewModel viewModel)
            viewModel.Cleanup();

        DataContext = null;
    }
}
