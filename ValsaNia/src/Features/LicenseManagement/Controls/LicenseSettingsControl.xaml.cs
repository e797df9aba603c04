using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Features.LicenseManagement.Controls;

/// <summary>
/// Interaction logic for LicenseSettingsControl.xaml
/// </summary>
public partial class LicenseSettingsControl : UserControl
{
    public LicenseSettingsControl()
    {
        InitializeComponent();
        // Subscribing in Loaded rather than here means the DataContext set after construction is
        // the one that gets wired.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LicenseSettingsControlViewModel viewModel)
        {
            // Loaded can fire again each time the control re-enters the visual tree, so removing
            // the handler before adding it keeps exactly one subscription and prevents duplicate
            // dialogs.
            viewModel.ConfirmReleaseLicenseRequested -= OnConfirmReleaseLicenseRequested;
            viewModel.ConfirmReleaseLicenseRequested += OnConfirmReleaseLicenseRequested;
            viewModel.LicenseReleasedSuccessfully -= OnLicenseReleasedSuccessfully;
            viewModel.LicenseReleasedSuccessfully += OnLicenseReleasedSuccessfully;
            // Runs on every load, so the display is refreshed whenever the control reappears.
            viewModel.RefreshLicenseDisplay();
        }
    }

    /// <summary>
    /// MessageBox.Show blocks until the user answers, so the result is returned as an already
    /// completed task; only Yes yields true.
    /// </summary>
    private System.Threading.Tasks.Task<bool> OnConfirmReleaseLicenseRequested()
    {
        var result = MessageBox.Show(
            "Are you sure you want to release this license? ValsaNia will restart and require a trial or license key before it can be used again.",
            "Release License",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return System.Threading.Tasks.Task.FromResult(result == MessageBoxResult.Yes);
    }

    private System.Threading.Tasks.Task OnLicenseReleasedSuccessfully()
    {
        MessageBox.Show(
            "The license was released successfully. ValsaNia will restart now.",
            "License Released",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        // Completes immediately once the user dismisses the notice.
        return System.Threading.Tasks.Task.CompletedTask;
    }
}
