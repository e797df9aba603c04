using System.Windows;
using System.Windows.Controls;

namespace ValsaNia.Features.ErrorHandling.Controls;

/// <summary>
/// Tells the user that HiFi Control met an error it cannot recover from (the message of the exception) before
/// the program closes.
/// </summary>
internal sealed class ApplicationErrorDialog : Window
{
    public ApplicationErrorDialog(string message)
    {
        Title = "HiFi Control";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            MaxWidth = 420,
            Children =
            {
                new TextBlock { Text = "HiFi Control ran into an error and has to close.", FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) },
                close,
            },
        };
    }
}
