/*
 * Code-behind for a settings view whose two click handlers hand fixed URIs to the operating system
 * shell, which opens the Tidal app or the macOS Accessibility privacy pane. If launching fails,
 * the exception message goes to the view model when the DataContext is one.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings;

namespace ValsaNia.TidalPlugin.Avalonia;

public partial class TidalSettingsView : UserControl
{
    public TidalSettingsView()
    {
        InitializeComponent();
    }

    private void OpenTidal(object? sender, RoutedEventArgs args)
    {
        Open("tidal:");
    }

    private void OpenAccessibility(object? sender, RoutedEventArgs args)
    {
        Open("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility");
    }

    private void Open(string address)
    {
        try
        {
            // UseShellExecute makes the OS resolve the URI scheme to its registered handler
            // instead of treating the address as an executable path.
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (System.Exception exception)
        {
            // When the DataContext is any other type, the failure is swallowed without a report.
            if (DataContext is TidalSettingsCardViewModel browser)
            {
                browser.ReportError(exception.Message);
            }
        }
    }

}
