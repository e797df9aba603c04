using System.Windows;

namespace ValsaNia.Features.LicenseManagement.Controls;

/// <summary>
/// Interaction logic for LegacyFreeAcknowledgementDialog.xaml
/// </summary>
public partial class LegacyFreeAcknowledgementDialog
{
    /// <summary>
    /// Initializes a new instance of the LegacyFreeAcknowledgementDialog class.
    /// </summary>
    public LegacyFreeAcknowledgementDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Setting DialogResult to true tells the caller of ShowDialog that the user acknowledged;
    /// Close follows so the window always returns.
    /// </summary>
    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
