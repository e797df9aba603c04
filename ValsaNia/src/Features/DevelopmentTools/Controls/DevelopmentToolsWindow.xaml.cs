/*
 * Code-behind for the development tools window. The constructor loads the XAML, builds the view
 * model from the control-card, license-management and capabilities services, and sets it as the
 * data context. The view model's Initialize call is deferred to the window's Loaded event, so it
 * runs after the window has loaded rather than during construction.
 */
using System.Windows;
using System.Windows.Controls;
using ValsaNia.Features.AudioComponents.Services;
using ValsaNia.Features.DevelopmentTools.ViewModels;
using ValsaNia.Features.LicenseManagement.Services;
using ValsaNia.Controls.AudioComponents.ControlCard;

namespace ValsaNia.Features.DevelopmentTools.Controls;

/// <summary>
/// Interaction logic for DevelopmentToolsWindow.xaml
/// </summary>
internal partial class DevelopmentToolsWindow : Window
{
    private readonly DevelopmentToolsWindowViewModel _viewModel;

    public DevelopmentToolsWindow(IAudioComponentControlCardService controlCardService, ILicenseManagementService licenseManagementService, ValsaNia.Contracts.Features.AudioComponents.IAudioComponentCapabilitiesResolver capabilitiesProvider)
    {
        InitializeComponent();

        _viewModel = new DevelopmentToolsWindowViewModel(controlCardService, licenseManagementService, capabilitiesProvider);
        DataContext = _viewModel;

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Initialize();
    }
}
