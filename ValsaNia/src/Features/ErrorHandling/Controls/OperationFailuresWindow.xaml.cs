/*
 * Hosts the failure list and keeps at most one live instance in a static field. ShowOrActivate
 * either restores and focuses that instance, or builds a new one from services resolved through
 * the application's service provider and shows it. On close, the window disposes its view model to
 * drop the tracker subscription, then clears the static field so the next call creates a fresh
 * window.
 */
using System;
using System.Linq;
using System.Windows;
using ValsaNia.Contracts.Features.ApplicationFeatures;
using ValsaNia.Contracts.Features.ErrorHandling;
using ValsaNia.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace ValsaNia.Features.ErrorHandling.Controls;

/// <summary>
/// Singleton window listing recent issues captured by
/// <see cref="IOperationFailureTracker"/>.
///
/// Created from <see cref="OperationFailuresViewModel.OpenIssuesCommand"/>.
/// Repeat opens activate the existing window rather than opening a new one.
/// </summary>
public partial class OperationFailuresWindow : Window
{
    private static OperationFailuresWindow? _instance;

    private readonly OperationFailuresWindowViewModel _viewModel;

    public OperationFailuresWindow(IOperationFailureTracker tracker, IDispatcherService dispatcherService)
    {
        InitializeComponent();
        _viewModel = new OperationFailuresWindowViewModel(tracker, dispatcherService);
        DataContext = _viewModel;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The dark title bar is used only when the resource exists and is the boolean true; a
        // missing or non-bool resource gives a light title bar.
        var useDarkTitleBar = TryFindResource("UseDarkTitleBar") is bool b && b;
        this.SetTitleBarDarkMode(useDarkTitleBar);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _viewModel.Dispose();
        // The identity check stops a closing window from clearing the field if it holds some other
        // instance.
        if (ReferenceEquals(_instance, this))
            _instance = null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public static OperationFailuresWindow ShowOrActivate()
    {
        if (_instance != null)
        {
            // A minimized window is set back to Normal before Activate so it reappears on screen.
            if (_instance.WindowState == WindowState.Minimized)
                _instance.WindowState = WindowState.Normal;
            _instance.Activate();
            return _instance;
        }

        var serviceProvider = Application.Current.GetServiceProvider();
        var window = new OperationFailuresWindow(
            serviceProvider.GetRequiredService<IOperationFailureTracker>(),
            serviceProvider.GetRequiredService<IDispatcherService>())
        {
            Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow
        };
        _instance = window;
        window.Show();
        return window;
    }
}
