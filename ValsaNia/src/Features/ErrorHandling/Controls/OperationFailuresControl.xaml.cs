using System.Windows;
using System.Windows.Controls;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Features.ErrorHandling.Controls;
using ValsaNia.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.ErrorHandling.Controls;

/// <summary>
/// Lists recorded operation failures, most recent first.
/// </summary>
public partial class OperationFailuresControl : UserControl
{
    private readonly OperationFailuresViewModel _viewModel;

    public OperationFailuresControl()
    {
        InitializeComponent();

        // The control builds its own view model from the app's service provider instead of taking
        // it by constructor, so XAML can create it without arguments.
        var services = AppExtensions.GetServiceProvider(Application.Current);
        _viewModel = new OperationFailuresViewModel(
            services.GetRequiredService<IOperationFailureTracker>(),
            services.GetRequiredService<IDispatcherService>());
        // Bindings resolve against this view model; it owns the tracker subscription that Unloaded
        // releases.
        DataContext = _viewModel;

        // Detach the tracker subscription when the control is torn down.
        Unloaded += (_, _) => _viewModel.Dispose();
    }
}
