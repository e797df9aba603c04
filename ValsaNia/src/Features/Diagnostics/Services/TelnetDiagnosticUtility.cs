/*
 * Opens a Telnet window for one hostname. Reading Invoke gives a delegate that resolves a
 * TelnetWindow from the service provider and initialises it with the hostname and DefaultPort. It
 * then attaches the window to the active window, or else the main window, and shows it without
 * blocking.
 */
namespace ValsaNia.Features.Diagnostics.Services;
using System;
using System.Linq;
using System.Windows;

using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.Diagnostics.Controls;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Diagnostic utility that provides Telnet access to network-enabled audio components.
/// </summary>
internal partial class TelnetDiagnosticUtility(string hostname, IServiceProvider serviceProvider) : IAudioComponentUtility, IAudioComponentUtility<System.Windows.Media.ImageSource>
{
    /// <summary>
    /// The same icon object is exposed twice: as BitmapImage here and as ImageSource through the
    /// explicit interface property below.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage Icon => TelnetIconFactory.Icon;
    System.Windows.Media.ImageSource IAudioComponentUtility<System.Windows.Media.ImageSource>.Icon => Icon;

    public string Title => "Telnet";

    /// <summary>
    /// Each read of this property returns a new delegate, and each invocation resolves a window
    /// from the container.
    /// </summary>
    public Action Invoke => () =>
    {
        var telnetWindow = serviceProvider.GetRequiredService<TelnetWindow>();
        telnetWindow.Initialize(hostname, DefaultPort);

        // Set owner to the active window or main window
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        // When no window is active and MainWindow is null, Owner is left unset and the window
        // still opens.
        if (owner != null)
        {
            telnetWindow.Owner = owner;
        }

        telnetWindow.Show();
    };
}
