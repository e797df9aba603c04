/*
 * Builds a small fixed-size window in code that opens centred on the screen, tells the user that
 * the named licence type is now active, and closes on OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Features.LicenseManagement.Controls;

/// <summary>
/// Shown by LicenseManagementFeature when the licence changes from free to paid: names the new licence type.
/// </summary>
internal sealed class LicenseUpgradeDialog : Window
{
    public LicenseUpgradeDialog(string licenseTypeName)
    {
        Title = "License upgraded";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // IsDefault makes Enter press OK; the text's MaxWidth of 360 makes long wording wrap, so
        // SizeToContent keeps the window narrow.
        var okButton = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        okButton.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = $"Your license is now {licenseTypeName}. The features of this license are available now.", TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                okButton,
            },
        };
    }
}
