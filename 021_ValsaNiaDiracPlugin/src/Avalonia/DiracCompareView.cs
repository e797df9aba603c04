using Avalonia.Controls;
using Avalonia.Input;

namespace ValsaNia.DiracPlugin.Avalonia;

using System;
using System.Linq;
using System.Windows.Input;

using global::Avalonia.Controls.Primitives;
using global::Avalonia.Interactivity;
using global::Avalonia.VisualTree;

using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.DiracPlugin.Features.Dirac.Controls;
using ValsaNia.DiracPlugin.Features.Dirac.Services;

public partial class DiracCompareView : UserControl, ISecondaryModeContentInitializer, IDisposable
{
    private readonly DiracComparisonFactory? _factory;
    private bool _disposed;

    public DiracCompareView()
    {
        this.InitializeComponent();
        KeyDown += OnKeyDown;
    }

    public DiracCompareView(DiracComparisonFactory factory) : this() => _factory = factory;

    /// <summary>
    /// async void because this is an event-style callback; failures are caught and logged here
    /// since nothing awaits it.
    /// </summary>
    public async void OnActivated(object? payload)
    {
        try
        {
            // Without a setup payload or a factory, an empty view model is used so the view still
            // has a DataContext; no comparison is started then.
            var viewModel = payload is DiracComparisonSetup setup && _factory != null
                ? _factory.Create(setup, showWindowCommand: null)
                : new DiracPresetCompareDialogViewModel { CloseDirection = CloseDirection.Left };

            DataContext = viewModel;

            if (payload is DiracComparisonSetup { IsCompareMode: true })
                await viewModel.StartAsync();

            // Focus is taken so arrow and space keys reach OnKeyDown.
            Focus();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[DiracComparePlugin] Failed to initialize comparison: {ex.Message}");
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        // Only unmodified keys act, and only while a comparison is active, so shortcuts such as
        // Ctrl+Arrow pass through untouched.
        if (args.KeyModifiers != KeyModifiers.None || DataContext is not DiracPresetCompareDialogViewModel viewModel || !viewModel.IsComparisonActive)
            return;

        // Keys typed into text boxes, lists, buttons or sliders (or anything inside them) belong
        // to that control, so a preset is never switched while the user is typing or operating
        // another control.
        if (args.Source is Control source && source.GetSelfAndVisualAncestors().Any(control => control is TextBox or SelectingItemsControl or Button or Slider))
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
        // Marked handled only when a command ran, so unmatched keys keep bubbling.
        args.Handled = true;
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing, so Cleanup runs at most once.
        if (_disposed)
            return;

        _disposed = true;

        if (DataContext is DiracPresetCompareDialogViewModel viewModel)
            viewModel.Cleanup();

        DataContext = null;
    }
}
