/*
 * Offers a Telnet tool for audio components that expose a hostname. GetUtilitiesFor yields one
 * TelnetDiagnosticUtility for networked components and none otherwise. Invoking that utility
 * resolves a TelnetWindow, points it at the host on port 23 and shows it over the active window.
 * The feature's own activation and deactivation do nothing.
 */
using ValsaNia.Contracts.Features;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Features.Diagnostics.Controls;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ValsaNia.Features.Diagnostics.Services;

internal class NetworkDiagnosticsFeature : IFeature, IProvideAudioComponentUtilities
{
    private IServiceProvider _serviceProvider;

    public NetworkDiagnosticsFeature(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public string DisplayName => "Network Diagnostics";

    public Task ActivateAsync()
    {
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        return Task.CompletedTask;
    }

    public IEnumerable<IAudioComponentUtility> GetUtilitiesFor(IAudioComponent audioComponent)
    {
        // The method is an iterator, so this check runs only when the result is enumerated, and a
        // component that is not networked gives an empty sequence.
        if (audioComponent is INetworkedAudioComponent networkedComponent)
        {
            yield return new TelnetDiagnosticUtility(networkedComponent.Hostname, _serviceProvider);
        }
    }
}

internal class TelnetDiagnosticUtility : IAudioComponentUtility
{
    private string _hostname;
    private IServiceProvider _serviceProvider;
    private const int DefaultPort = 23;

    public TelnetDiagnosticUtility(string hostname, IServiceProvider serviceProvider)
    {
        _hostname = hostname;
        _serviceProvider = serviceProvider;
    }

    public BitmapImage Icon => TelnetIconFactory.Icon;

    public string Title => "Telnet";

    public Action Invoke => () =>
    {
        var telnetWindow = _serviceProvider.GetRequiredService<TelnetWindow>();
        telnetWindow.Initialize(_hostname, DefaultPort);

        // Set owner to the active window
        var activeWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
        // When no window is active and MainWindow is null, the Telnet window opens without an
        // owner.
        if (activeWindow != null)
        {
            telnetWindow.Owner = activeWindow;
        }

        telnetWindow.Show();
    };
}
